/*
 * Stores a provider's supported feature flags at construction and checks requested features
 * against them.
 */
using MelraFen.Abstractions;

namespace MelraFen.Core.Providers;

public abstract class ProviderCapabilitiesBase : IProviderCapabilities
{
    protected ProviderCapabilitiesBase(DbFeature supported)
    {
        Supported = supported;
    }

    public DbFeature Supported { get; }

    /// <summary>
    /// True only when every requested flag is set, so a zero request always passes.
    /// </summary>
    public bool Supports(DbFeature feature) => (Supported & feature) == feature;
}
