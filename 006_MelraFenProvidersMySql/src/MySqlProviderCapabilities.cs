using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.MySql;

/// <summary>
/// MySQL(및 MariaDB)의 능력표.
/// </summary>
public sealed class MySqlProviderCapabilities : ProviderCapabilitiesBase
{
    /// <summary>
    /// Packages, synonyms, sequences and database links are deliberately absent: MySQL has none
    /// of them, and GetObjectSourceAsync answers NotSupported with these flags.
    /// </summary>
    private const DbFeature MySqlFeatures =
        DbFeature.ExecutionPlan
        | DbFeature.DdlExtraction
        | DbFeature.IndexDdl
        | DbFeature.Partitioning
        | DbFeature.PartitionScript
        | DbFeature.Role;

    /// <summary>
    /// Private so every session shares the one Instance; the feature set is fixed at construction
    /// and cannot differ between callers.
    /// </summary>
    private MySqlProviderCapabilities()
        : base(MySqlFeatures)
    {
    }

    public static MySqlProviderCapabilities Instance { get; } = new();
}
