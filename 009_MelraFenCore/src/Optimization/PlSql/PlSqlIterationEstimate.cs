namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 루프 하나의 반복 횟수 추정.
/// </summary>
/// <param name="Count">반복 횟수. 구문에서 읽지 못하면 <see cref="PlSqlCostModel"/> 의 기본값.</param>
/// <param name="IsKnown">구문(FOR 범위·LIMIT)에서 읽은 값이면 true, 기본값을 쓴 추정이면 false.</param>
/// <param name="Source">값을 어디서 얻었는지 ("LIMIT", "FOR 범위", "커서 FOR" …).</param>
public sealed record PlSqlIterationEstimate(int Count, bool IsKnown, string Source);
