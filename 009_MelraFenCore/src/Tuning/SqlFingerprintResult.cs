namespace MelraFen.Core.Tuning;

/// <summary>
/// SQL 하나에 대한 결과 검증 실행 결과 — 행 수와 결과 해시를 담아 기준 SQL 과 후보 SQL 을 비교하는 데 쓴다.
/// 순서 포함 해시(OrderedHash)와 달리 순서 무시 해시(UnorderedHash)는 계산할 수 있을 때만 채워지며,
/// 계산할 수 없으면 <see cref="UnorderedAvailable"/>=false 와 <see cref="UnorderedSkippedReason"/> 로 표현한다.
/// </summary>
public sealed class SqlFingerprintResult
{
    /// <summary>
    /// SQL 실행 자체가 시도됐는지.
    /// </summary>
    public bool Executed { get; init; }

    /// <summary>
    /// 실행/해시 계산이 예외 없이 끝났는가.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// 실패 시 원인 문자열.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 순서 포함(ordered) 행 해시 문자열.
    /// </summary>
    public string OrderedHash { get; init; } = string.Empty;

    /// <summary>
    /// 순서 무시(unordered) 행 해시를 계산할 수 있었는지.
    /// </summary>
    public bool UnorderedAvailable { get; init; }

    /// <summary>
    /// 순서 무시(unordered) 행 해시 문자열 — 계산할 수 없으면 채우지 않고 <see cref="UnorderedSkippedReason"/> 에 원인을 채운다.
    /// </summary>
    public string? UnorderedHash { get; init; }

    /// <summary>
    /// UnorderedAvailable=false 의 원인 — false 일 때만 의미 있다.
    /// </summary>
    public string? UnorderedSkippedReason { get; init; }

    /// <summary>
    /// 쿼리가 반환한 행 개수.
    /// </summary>
    public int RowCount { get; init; }

    /// <summary>
    /// 불일치 분석용으로 보관한 행 샘플.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> SampleRows { get; init; } = Array.Empty<IReadOnlyDictionary<string, object?>>();
}
