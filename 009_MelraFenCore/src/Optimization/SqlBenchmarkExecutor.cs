using System.Collections.Generic;

namespace MelraFen.Core.Optimization;

/// <summary>
/// 두 SQL을 실제로 실행해 비교할 때의 옵션.
/// </summary>
public sealed class BenchmarkOptions
{
    /// <summary>
    /// MERGE 등 DML이 실제 데이터를 바꾸는 실행을 허용할지(기본 false).
    /// </summary>
    public bool AllowDml { get; init; }

    /// <summary>측정 실행의 대기 상한.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// 측정 전후로 읽은 통계 값 하나. 한쪽 값이 없으면 Before/After 가 null 이고 Delta 도 null.
/// </summary>
public sealed record StatDelta(
    string Name,
    long?  Before,
    long?  After)
{
    /// <summary>
    /// Computed as After minus Before and null if either is missing. Before 100 and After 130 give
    /// 30.
    /// </summary>
    public long? Delta => Before is { } b && After is { } a ? a - b : null;
}

/// <summary>v$ 대기 행 하나의 짝 비교.</summary>
public sealed record WaitDelta(
    string Event,
    string WaitClass,
    long?  WaitsBefore,
    long?  WaitsAfter,
    long?  TimeWaitedBefore,
    long?  TimeWaitedAfter)
{
    /// <summary>
    /// Same direction as StatDelta, After minus Before, with each pair nulled on its own.
    /// </summary>
    public long? WaitsDelta => WaitsBefore is { } b && WaitsAfter is { } a ? a - b : null;
    public long? TimeWaitedDelta => TimeWaitedBefore is { } b && TimeWaitedAfter is { } a ? a - b : null;
}

public sealed class SqlBenchmarkRun
{
    public string Sql { get; init; } = string.Empty;

    /// <summary>실제로 실행했는지(DML 차단이면 false).</summary>
    public bool Executed { get; init; }

    /// <summary>비실행(차단) 이유.</summary>
    public string? BlockedReason { get; init; }

    /// <summary>실행 성공 여부.</summary>
    public bool Succeeded { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Defaults to 0, so it has meaning only when Executed is true.
    /// </summary>
    public long ElapsedMs { get; init; }
    public int RowCount { get; init; }

    /// <summary>실행 계획 텍스트.</summary>
    public string? PlanText { get; init; }

    /// <summary>통계 짝 비교.</summary>
    public IReadOnlyList<StatDelta> Stats { get; init; } = [];

    /// <summary>대기 짝 비교.</summary>
    public IReadOnlyList<WaitDelta>? Waits { get; init; } = [];

    /// <summary>통계를 못 모았을 때 사유.</summary>
    public string? StatsNote { get; init; }

    public string? WaitsNote { get; init; }
}

public sealed class SqlBenchmarkComparison
{
    /// <summary>
    /// Both default to a run with Executed false, so ElapsedDelta is null until both are set. A
    /// positive delta means Improved was faster: 1200 − 300 = 900 ms. Only Executed is checked, so
    /// a run that executed and failed still yields a delta.
    /// </summary>
    public SqlBenchmarkRun Original { get; init; } = new();
    public SqlBenchmarkRun Improved { get; init; } = new();

    /// <summary>Original 경과 − Improved 경과. 어느 한쪽 미실행이면 null.</summary>
    public long? ElapsedDelta =>
        Original.Executed && Improved.Executed ? Original.ElapsedMs - Improved.ElapsedMs : null;
}
