using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.Informix;

/// <summary>
/// Informix 가 들어줄 수 있는 메뉴를 코드로 박아 둔 표예요.
/// </summary>
public sealed class InformixProviderCapabilities : ProviderCapabilitiesBase
{
    public static InformixProviderCapabilities Instance { get; } = new();

    /// <summary>
    /// SET EXPLAIN, the sysviews/sysprocbody/systrigbody sources, synonyms, sequences, sysmaster session and
    /// profile tables, UPDATE STATISTICS, FRAGMENT BY and the sysadmin scheduler. Informix has no
    /// packages and no named database links (it reaches other servers with db@server:table).
    /// </summary>
    private const DbFeature InformixFeatures =
        DbFeature.ExecutionPlan
        | DbFeature.DdlExtraction
        | DbFeature.Synonyms
        | DbFeature.Sequences
        | DbFeature.SessionKill
        | DbFeature.WaitEventStats
        | DbFeature.StatsGather
        | DbFeature.Partitioning
        | DbFeature.Scheduler;

    /// <summary>
    /// The feature set is fixed here. The private constructor makes Instance the only object that
    /// carries it.
    /// </summary>
    private InformixProviderCapabilities() : base(InformixFeatures) { }
}
