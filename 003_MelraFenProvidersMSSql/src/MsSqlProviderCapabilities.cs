using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.MSSql;

/// <summary>
/// SQL Server 의 능력표.
/// </summary>
public sealed class MsSqlProviderCapabilities : ProviderCapabilitiesBase
{
    /// <summary>
    /// Package is deliberately absent: GetObjectSourceAsync answers NotSupported with
    /// DbFeature.Packages, and these flags are what the base class reports.
    /// </summary>
    private const DbFeature MsSqlFeatures =
        DbFeature.IndexDdl
        | DbFeature.IndexStorageLocation
        | DbFeature.PartitionScript
        | DbFeature.Sequences
        | DbFeature.ForeignDataWrapper
        | DbFeature.Synonyms
        | DbFeature.TypeAlter
        | DbFeature.DdlAudit
        | DbFeature.Role
        | DbFeature.Rule;

    /// <summary>
    /// Private so every session shares the one Instance; the feature set is fixed at construction
    /// and cannot differ between callers.
    /// </summary>
    private MsSqlProviderCapabilities()
        : base(MsSqlFeatures)
    {
    }

    public static MsSqlProviderCapabilities Instance { get; } = new();
}
