namespace MelraFen.Core.Connection;

/// <summary>
/// SELECT 결과 열 하나의 출처 — 결과 표의 몇 번째 열이고, 그 열이 어떤 테이블·열에서
/// 왔는지. 식·상수를 감싼 열처럼 단일 출처 열이 아닌 것은 BaseTableName 과
/// BaseColumnName 이 빈다.
/// </summary>
/// <param name="Ordinal">결과 표의 열 순번(0부터).</param>
/// <param name="ResultName">결과 표에서의 열 이름 — 보정 행에서 쓰는 이름.</param>
/// <param name="BaseTableName">단일 출처 테이블 이름. 단일 출처 열이 아니면 null 또는 빈 값.</param>
/// <param name="BaseColumnName">단일 출처 열 이름. 단일 출처 열이 아니면 null 또는 빈 값.</param>
/// <param name="IsExpression">단일 출처를 특정할 수 없는 식·상수를 감싼 열.</param>
/// <param name="IsAliased">SELECT 에서 별칭을 붙인 열.</param>
public sealed record ResultColumnOrigin(
    int Ordinal,
    string? ResultName,
    string? BaseTableName,
    string? BaseColumnName,
    bool IsExpression,
    bool IsAliased)
{
    /// <summary>
    /// 단일 출처는 테이블 이름과 열 이름이 둘 다 채워진 경우에만 성립한다 — 한쪽만
    /// 채워진 상태는 불완전한 출처이므로 출처 없음으로 본다.
    /// </summary>
    public bool HasOrigin =>
        !string.IsNullOrEmpty(BaseTableName) && !string.IsNullOrEmpty(BaseColumnName);
}
