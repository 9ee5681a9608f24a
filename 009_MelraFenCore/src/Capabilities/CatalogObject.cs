using MelraFen.Core.Capabilities.Oracle;

namespace MelraFen.Core.Capabilities;

/// <summary>
/// One object inside a feature's dictionary surface.
/// </summary>
/// <param name="Kind">The catalog object type a dictionary row of this name must report.</param>
/// <param name="Name">The semantic name by which the object is known.</param>
/// <param name="PhysicalName">The name the object actually has in the dictionary, when it differs from
/// <paramref name="Name"/>.</param>
public sealed record CatalogObject(
    CatalogObjectKind Kind,
    string Name,
    string? PhysicalName = null)
{
    /// <summary>The name a dictionary probe binds: <see cref="PhysicalName"/> when set, else <see cref="Name"/>.</summary>
    public string ProbeName => PhysicalName ?? Name;
}
