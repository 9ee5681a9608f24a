namespace MelraFen.Abstractions;

/// <summary>
/// Provider capability matrix, expressed through <see cref="DbFeature"/> flags.
/// </summary>
public interface IProviderCapabilities
{
    /// <summary>Determines whether the given features are supported using a single call.</summary>
    bool Supports(DbFeature feature);
}
