namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 멤버 하나의 분석 묶음 — 문장 단위, 제어 흐름 그래프(지배자·자연 루프 포함), 도달정의 데이터 흐름.
/// </summary>
public sealed class PlSqlMemberAnalysis
{
    public required PlSqlMemberUnit Unit { get; init; }
    public required PlSqlCfg Cfg { get; init; }
    public required ReachingDefinitions DataFlow { get; init; }

    /// <summary>멤버 이름 (<see cref="PlSqlMemberUnit.Name"/>).</summary>
    public string Name => Unit.Name;

    /// <summary>루프 몸체 블록에 든 문장들, 원본 순서대로. 헤더 문장도 들어간다.</summary>
    public IReadOnlyList<PlSqlStatement> StatementsIn(PlSqlNaturalLoop loop)
        => loop.Blocks
            .Where(id => id >= 0 && id < Cfg.Blocks.Count)
            .SelectMany(id => Cfg.Blocks[id].Statements)
            .OrderBy(s => s.Index)
            .ToList();

    /// <summary>
    /// 문장을 감싸는 루프들, 바깥에서 안쪽 순서. 같은 헤더로 돌아오는 back edge 가 여럿이라
    /// 헤더가 같은 자연 루프가 여럿이면(CONTINUE 등) 소스의 루프 하나로 보고 가장 큰 것만 센다.
    /// 그래프에 자리가 없는 문장은 빈 목록.
    /// </summary>
    public IReadOnlyList<PlSqlNaturalLoop> EnclosingLoops(int statementIndex)
    {
        var block = Cfg.BlockOf(statementIndex);
        if (block < 0) return Array.Empty<PlSqlNaturalLoop>();
        return Cfg.Loops
            .Where(l => l.Blocks.Contains(block))
            .GroupBy(l => l.Header)
            .Select(g => g.OrderByDescending(l => l.Blocks.Count).First())
            .OrderBy(l => l.Depth).ThenBy(l => l.Header)
            .ToList();
    }
}
