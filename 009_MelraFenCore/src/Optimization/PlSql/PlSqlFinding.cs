namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 규칙 하나가 찾아낸 것 하나. <see cref="PlSqlOptimizer"/> 가 화면용 <see cref="PlSqlRecommendation"/> 으로 바꾼다.
/// </summary>
public sealed class PlSqlFinding
{
    /// <summary>"PLS001" 같은 규칙 번호.</summary>
    public string RuleId { get; init; } = string.Empty;

    /// <summary>찾은 멤버 이름. 멤버를 모르면 오브젝트 이름.</summary>
    public string MemberName { get; init; } = string.Empty;

    /// <summary>행 번호(1부터). 0 이면 행 정보가 없다.</summary>
    public int Line { get; init; }

    /// <summary>
    /// 문장 번호. 정규식으로 소스 전체에서 찾은 것처럼 문장이 없으면 -1 이고, 그때는 슬라이스를 만들지 않는다.
    /// </summary>
    public int StatementIndex { get; init; } = -1;

    /// <summary>제목 뒤에 괄호로 붙는 구별 내용(커서 이름, 변수 이름 …). 중복 제거 키에도 들어간다.</summary>
    public string? Detail { get; init; }

    /// <summary>감싼 루프마다 반복 횟수 추정 하나씩(바깥부터). 루프 밖이면 비어 있다.</summary>
    public IReadOnlyList<PlSqlIterationEstimate> Iterations { get; init; } = Array.Empty<PlSqlIterationEstimate>();

    /// <summary>규칙 템플릿 대신 쓸 권장 코드. 비어 있으면 규칙의 템플릿을 쓴다.</summary>
    public string? SuggestedOverride { get; init; }

    /// <summary>SQL 규칙에 넘겨 받은 힌트(PLS008). 있으면 설명·심각도를 이 힌트가 대신한다.</summary>
    public OptimizationHint? DelegatedHint { get; init; }

    /// <summary>감싼 루프의 중첩 깊이. 루프 밖이면 0.</summary>
    public int LoopDepth { get; init; }
}
