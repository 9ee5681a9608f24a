namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 오브젝트 하나를 분석하는 동안 모든 규칙이 함께 보는 입력. <see cref="PlSqlOptimizer.BuildContext"/> 가 한 번 만든다.
/// 세 단계(CFG · 데이터흐름 · 호출그래프)의 성공 여부가 함께 붙어, 실패한 단계가 필요한 규칙은 건너뛴다.
/// </summary>
public sealed class PlSqlAnalysisContext
{
    public string ObjectName { get; init; } = string.Empty;
    public string Owner { get; init; } = string.Empty;
    public string ObjectType { get; init; } = string.Empty;

    /// <summary>원본 소스 전체 — 어휘 규칙이 직접 훑는다.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>멤버별 분석. 패키지 선언부 스텁(Kind "BODY")도 들어 있다.</summary>
    public IReadOnlyList<PlSqlMemberAnalysis> Members { get; init; } = Array.Empty<PlSqlMemberAnalysis>();

    /// <summary>첫 멤버 앞(패키지 수준)의 선언 문장들.</summary>
    public IReadOnlyList<PlSqlStatement> PackageDeclarations { get; init; } = Array.Empty<PlSqlStatement>();

    public required PlSqlCallGraph CallGraph { get; init; }

    /// <summary>PL/SQL 안의 SQL 문을 넘겨 점검할 SQL 규칙 엔진 (PLS008).</summary>
    public required SqlOptimizer SqlRules { get; init; }

    public bool CfgOk { get; init; }
    public bool DataFlowOk { get; init; }
    public bool CallGraphOk { get; init; }
}
