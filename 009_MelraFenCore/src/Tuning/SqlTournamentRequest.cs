namespace MelraFen.Core.Tuning;

/// <summary>대교전 토너먼트 실행 옵션.</summary>
public sealed class SqlTournamentOptions
{
    /// <summary>본측정 라운드 수 (기본 3).</summary>
    public int MeasureRuns { get; init; } = 3;
    /// <summary>워밍업 라운드 수 (기본 1). 캐시 채움용, 버림.</summary>
    public int WarmupRuns { get; init; } = 1;
    /// <summary>각 SQL 한 번의 타임아웃 (기본 30초).</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>구조적 동일성 검증(핑거프린트) 옵션.</summary>
    public FingerprintOptions Fingerprint { get; init; } = new();
}

/// <summary>토너먼트 진행 상황 (단계 이름, 완료 수, 전체 수).</summary>
public sealed record SqlTournamentProgress(
    string Phase,
    int Done,
    int Total);

/// <summary>라운드 측정 1건 (성공/타임아웃 모두 기록).</summary>
public sealed record TournamentRoundMeasurement(
    int Round,
    long ElapsedMs,
    bool TimedOut);

/// <summary>후보 1건의 최종 성적. 시간 측정에 들어간 안(<see cref="Alive"/> = true)만 <see cref="Rounds"/> 를 채우고
/// <see cref="MedianMs"/> / <see cref="ImprovementPct"/> 도 채워져요. 실행 실패 안은
/// <see cref="Verification"/> + <see cref="FailureReason"/> + <see cref="Rank"/> 만 채우고 나머지는 비어 있어요.</summary>
public sealed record CandidateTournamentEntry(
    SqlCandidate Candidate,
    FingerprintComparison Verification,
    bool Alive,
    string? FailureReason,
    IReadOnlyList<TournamentRoundMeasurement> Rounds,
    long MedianMs,
    double? ImprovementPct,
    int Rank);

/// <summary>
/// The convenience properties read Candidates[0], which is the first candidate in input order, not
/// the top-ranked one, because entries keep their original index. RunAsync rejects an empty
/// candidate list, so its results always have at least one entry. The null, 0 and empty fallbacks
/// apply only to a default-constructed result. When no candidate could run, BaselineRounds is empty
/// and BaselineMedianMs is 0.
/// </summary>
public sealed class SqlTournamentResult
{
    /// <summary>기준(baseline) SQL 의 라운드별 측정값이에요 — 본측정 라운드만, 워밍업 제외.</summary>
    public IReadOnlyList<TournamentRoundMeasurement> BaselineRounds { get; init; } = Array.Empty<TournamentRoundMeasurement>();

    /// <summary>기준(baseline) SQL 의 라운드별 중앙값이에요.</summary>
    public long BaselineMedianMs { get; init; }

    /// <summary>각 대안 SQL 의 검증·성적이에요.</summary>
    public IReadOnlyList<CandidateTournamentEntry> Candidates { get; init; } = Array.Empty<CandidateTournamentEntry>();

    // 1안(첫 후보) 편의 프로퍼티.

    /// <summary>1안(첫 후보) 의 검증이에요. <c>null</c> 이면 대안이 없어요.</summary>
    public FingerprintComparison? Verification => Candidates.Count > 0 ? Candidates[0].Verification : null;

    /// <summary>1안(첫 후보)이 시간 측정에 들어갔는지예요.</summary>
    public bool CandidateAlive => Candidates.Count > 0 && Candidates[0].Alive;

    /// <summary>1안(첫 후보)이 실행에 실패했을 때의 이유예요. 통과했으면 <c>null</c>.</summary>
    public string? CandidateFailureReason => Candidates.Count > 0 ? Candidates[0].FailureReason : null;

    /// <summary>1안(첫 후보)의 라운드별 측정값이에요.</summary>
    public IReadOnlyList<TournamentRoundMeasurement> CandidateRounds => Candidates.Count > 0 ? Candidates[0].Rounds : Array.Empty<TournamentRoundMeasurement>();

    /// <summary>1안(첫 후보) 중앙값 (대안이 없으면 0).</summary>
    public long CandidateMedianMs => Candidates.Count > 0 ? Candidates[0].MedianMs : 0;

    /// <summary>1안(첫 후보) 향상률 (%), 기준보다 느리면 음수.</summary>
    public double? ImprovementPct => Candidates.Count > 0 ? Candidates[0].ImprovementPct : null;
}
