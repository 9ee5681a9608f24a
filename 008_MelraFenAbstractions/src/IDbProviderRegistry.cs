using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MelraFen.Abstractions;

/// <summary>
/// Holds known <see cref="IDbProvider"/>s keyed by <see cref="DbProviderId"/>.
/// Populated once at startup (DI containers etc.), then looked up read-only.
/// </summary>
public interface IDbProviderRegistry
{
    /// <summary>
    /// Registers a provider under the specified <see cref="DbProviderId"/>.
    /// </summary>
    void Register(IDbProvider provider);

    /// <summary>Returns the specified provider.</summary>
    IDbProvider Get(DbProviderId id);

    /// <summary>Returns false if not found instead of throwing.</summary>
    bool TryGet(DbProviderId id, [NotNullWhen(true)] out IDbProvider? provider);

    /// <summary>All registered providers.</summary>
    IReadOnlyList<IDbProvider> All { get; }
}
