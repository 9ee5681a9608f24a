namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// 간단히 쓸 SQL 을 대수식(식 트리)으로 풀어낸 모습이에요.
/// </summary>
public abstract class RaExpr
{
    /// <summary>
    /// Binary nodes yield Left before Right; NodeCount and the tree walks rely on this set of
    /// children.
    /// </summary>
    public abstract IEnumerable<RaExpr> Children();

    /// <summary>이 조각 밑에 있는 조각 수(이 조각 포함) — 줄였는지 견줄 때 써요.</summary>
    public int NodeCount() => 1 + Children().Sum(c => c.NodeCount());
}

/// <summary>기본 테이블 INST_PORT_LHR 또는 INST_PORT_LHR TIR (별칭이 있으면 이 이름으로 열에 걸려요).</summary>
public sealed class RaRelation : RaExpr
{
    public RaRelation(string name, string? alias = null)
    {
        Name  = name;
        // A blank or whitespace-only alias counts as none, so RefName falls back to Name.
        Alias = string.IsNullOrWhiteSpace(alias) ? null : alias;
    }

    public string Name { get; }
    public string? Alias { get; }
    /// <summary>열이 이 이름을 쓸 수 있으면(별칭이 있으면) 그것, 없으면 원래 이름.</summary>
    public string RefName => Alias ?? Name;

    public override IEnumerable<RaExpr> Children() => Array.Empty<RaExpr>();
}

/// <summary>(안쪽) TIR — 괄호로 묶은 작은 덩어리로, 별칭이 있으면 열 이름이 쓰여요.</summary>
public sealed class RaSubquery : RaExpr
{
    public RaSubquery(RaExpr inner, string? alias)
    {
        Inner = inner;
        Alias = string.IsNullOrWhiteSpace(alias) ? null : alias;
    }

    public RaExpr Inner { get; }
    public string? Alias { get; }
    /// <summary>
    /// Without an alias, every subquery has the same fixed RefName "(...)", so two unaliased
    /// subqueries cannot be told apart by it.
    /// </summary>
    public string RefName => Alias ?? "(...)";

    public override IEnumerable<RaExpr> Children() { yield return Inner; }
}

/// <summary>σ(SQL "R" 부분) — 조건으로 뽑기: 뽑은 필드는 그대로고 안 맞는 줄만 빠짐.</summary>
public sealed class RaSelect : RaExpr
{
    public RaSelect(RaCondition condition, RaExpr child)
    {
        Condition = condition;
        Child     = child;
    }

    public RaCondition Condition { get; }
    public RaExpr Child { get; }

    public override IEnumerable<RaExpr> Children() { yield return Child; }
}

/// <summary>π(SQL "S" 부분) — 열 뽑기; ["*"] 은 모든 열.</summary>
public sealed class RaProject : RaExpr
{
    public RaProject(IReadOnlyList<string> columns, RaExpr child)
    {
        Columns = columns;
        Child   = child;
    }

    public IReadOnlyList<string> Columns { get; }
    public RaExpr Child { get; }
    /// <summary>
    /// Only a lone "*" counts. "t.*", or "*" alongside other columns, is treated as a normal column
    /// list.
    /// </summary>
    public bool IsStar => Columns.Count == 1 && Columns[0].Trim() == "*";

    public override IEnumerable<RaExpr> Children() { yield return Child; }
}

/// <summary>
/// a JOIN b. Condition 은 ON 조건이고 UsingColumns 은 USING 열이에요(나중에 SQL 로 되돌릴 때
/// 이 값을 그대로 둬요). 바깥조인(LEFT/RIGHT/FULL)은 IsOuter 로 알아봐요.
/// </summary>
public sealed class RaJoin : RaExpr
{
    public RaJoin(RaJoinKind kind, RaExpr left, RaExpr right,
                  RaCondition? condition = null, IReadOnlyList<string>? usingColumns = null)
    {
        Kind          = kind;
        Left          = left;
        Right         = right;
        Condition     = condition;
        UsingColumns  = usingColumns;
    }

    public RaJoinKind Kind { get; }
    public RaExpr Left { get; }
    public RaExpr Right { get; }
    public RaCondition? Condition { get; }
    public IReadOnlyList<string>? UsingColumns { get; }
    /// <summary>
    /// Any other kind counts as inner here. Conditions are not pushed below outer joins, because
    /// that changes the result.
    /// </summary>
    public bool IsOuter => Kind is RaJoinKind.LeftOuter or RaJoinKind.RightOuter or RaJoinKind.FullOuter;

    /// <summary>
    /// Kind and UsingColumns are kept as they are. Only the two sides and the ON condition are
    /// replaced.
    /// </summary>
    public RaJoin With(RaExpr left, RaExpr right, RaCondition? condition) =>
        new(Kind, left, right, condition, UsingColumns);

    public override IEnumerable<RaExpr> Children() { yield return Left; yield return Right; }
}

/// <summary>교차곱(A , B — JOIN 키워드 없이 나왔을 때).</summary>
public sealed class RaProduct : RaExpr
{
    public RaProduct(RaExpr left, RaExpr right)
    {
        Left = left;
        Right = right;
    }

    public RaExpr Left { get; }
    public RaExpr Right { get; }

    public override IEnumerable<RaExpr> Children() { yield return Left; yield return Right; }
}

/// <summary>γ — GROUP BY: 묶을 키와 집계.</summary>
public sealed class RaGroup : RaExpr
{
    public RaGroup(IReadOnlyList<string> keys, IReadOnlyList<string> aggregates, RaExpr child)
    {
        Keys = keys;
        Aggregates = aggregates;
        Child = child;
    }

    public IReadOnlyList<string> Keys { get; }
    public IReadOnlyList<string> Aggregates { get; }
    public RaExpr Child { get; }

    public override IEnumerable<RaExpr> Children() { yield return Child; }
}

/// <summary>δ — 중복 없애기.</summary>
public sealed class RaDistinct : RaExpr
{
    public RaDistinct(RaExpr child) => Child = child;
    public RaExpr Child { get; }
    public override IEnumerable<RaExpr> Children() { yield return Child; }
}

/// <summary>τ(SQL "O" 부분) — 줄 세우기.</summary>
public sealed class RaOrder : RaExpr
{
    public RaOrder(IReadOnlyList<string> items, RaExpr child)
    {
        Items = items;
        Child = child;
    }

    public IReadOnlyList<string> Items { get; }
    public RaExpr Child { get; }

    public override IEnumerable<RaExpr> Children() { yield return Child; }
}

/// <summary>∪ / ∪all / ∩ / - — 두 덩이 짜맞추기(수는 같고 셈할 열은 순서대로 맞춰져야 맞아요).</summary>
public sealed class RaSetOp : RaExpr
{
    public RaSetOp(RaSetOpKind kind, RaExpr left, RaExpr right)
    {
        Kind = kind;
        Left = left;
        Right = right;
    }

    public RaSetOpKind Kind { get; }
    public RaExpr Left { get; }
    public RaExpr Right { get; }

    public override IEnumerable<RaExpr> Children() { yield return Left; yield return Right; }
}

/// <summary>
/// 식 트리로 풀어내지 못한 조각 — 왜 못 했는지(ReasonKey/Reason)를 들고 있어요.
/// </summary>
public sealed class RaUnsupported : RaExpr
{
    /// <summary>
    /// This is a leaf with no children, so its NodeCount is 1. Only a root-level one makes Analyze
    /// show the original alone.
    /// </summary>
    public RaUnsupported(string reasonKey, string reason)
    {
        ReasonKey = reasonKey;
        Reason    = reason;
    }

    public string ReasonKey { get; }
    public string Reason { get; }

    public override IEnumerable<RaExpr> Children() => Array.Empty<RaExpr>();
}
