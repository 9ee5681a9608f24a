using MelraFen.Core.Connection;

namespace MelraFen.Core.Tuning;

/// <summary>딕셔너리 뷰 접근 수준.</summary>
public enum DictionaryCapabilityTier { None, User, All, Dba }

/// <summary>결과 지문 비교 판정.</summary>
public enum FingerprintVerdict { Identical, SameSet, Different, Inconclusive, Skipped }

/// <summary>기준 SQL 에서 후보 SQL 을 만든다.</summary>
public interface ICandidateGenerationService
{
    /// <summary>
    /// Makes candidate rewrites without touching a database; ISqlTournamentService is what compares
    /// them against the baseline.
    /// </summary>
    IReadOnlyList<SqlCandidate> Generate(string baselineSql, CandidateGenerationOptions options);
}

/// <summary>세션에서 쓸 수 있는 튜닝 기능을 살핀다.</summary>
public interface IOracleTuningCapabilityService
{
    /// <summary>
    /// Finds out which dictionary, plan and runtime levels this session can use, so later steps can
    /// work within the tiers it reports.
    /// </summary>
    Task<OracleTuningCapabilities> ProbeAsync(IOracleSession session, CancellationToken ct = default);
}

/// <summary>SQL 결과의 지문을 계산한다.</summary>
public interface ISqlResultFingerprintService
{
    /// <summary>
    /// The fingerprint lets a candidate's result be compared with the baseline's;
    /// FingerprintVerdict records the outcome, including Inconclusive and Skipped.
    /// </summary>
    Task<SqlFingerprintResult> ComputeAsync(IOracleSession session, string sql, FingerprintOptions options, CancellationToken ct = default);
}

/// <summary>기준 SQL 과 후보들을 겨룬다.</summary>
public interface ISqlTournamentService
{
    /// <summary>
    /// Progress reporting is optional; a null progress value means the run does not report
    /// progress.
    /// </summary>
    Task<SqlTournamentResult> RunAsync(
        IOracleSession session,
        string baselineSql,
        IReadOnlyList<SqlCandidate> candidates,
        SqlTournamentOptions options,
        IProgress<SqlTournamentProgress>? progress = null,
        CancellationToken ct = default);
}

/// <summary>실행계획 조회 수준.</summary>
public enum PlanCapabilityTier { None, PlanTable, DbmsXplan }

/// <summary>실행 측정 수준.</summary>
public enum RuntimeCapabilityTier { TimingOnly, SessionStats, RowsourceStats }
