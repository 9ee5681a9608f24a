namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// 조건식을 뜻하는 값이에요. 글자(SQL 그대로) 대신 이 트리로 들고 다녀서, 같은 조건을 한
/// 번만 쓰고(간단히 할 때 여러 번 나올 수 있어서) 이 조건이 어떤 열을 쓰는지 알아볼 수
/// 있어요(어디로 내릴지 정할 때).
/// </summary>
/// <remarks>
/// SQL 을 글자 그대로 다시 맞추면(NOT (a AND (b OR c))) 조건들의 짝을 따졌을 때 울퉁불퉁해서
/// 같은 조건을 알아보기 어려워요. AND/OR 을 항목이 많은 한 덩어리(RaAnd/RaOr)로 펴고,
/// 알아볼 수 있는 모양(CanonicalKey)을 만들어요.
/// </remarks>
public abstract class RaCondition
{
    /// <summary>
    /// Equal keys mark the same condition. And/Or keep their item order, so "a AND b" and "b AND a"
    /// get different keys.
    /// </summary>
    public abstract string CanonicalKey { get; }
    public abstract IReadOnlySet<string> Refs { get; }
    /// <summary>서브쿼리·ROWNUM 같은, 무엇을 담는지 확실치 않은 조건이면 true (한 번만 검사하거나 내리기를 막음).</summary>
    public abstract bool IsOpaque { get; }
}

/// <summary>더 나누지 않는 조건 하나.</summary>
public sealed class RaAtom : RaCondition
{
    private readonly HashSet<string> _refs;
    private readonly string _canonicalKey;

    public RaAtom(string text, string canonicalKey,
                  IEnumerable<string>? refs = null, bool isOpaque = false, bool isAlwaysTrue = false)
    {
        // The key is stored as given, not built from Text, so trimming Text never changes it.
        Text             = text.Trim();
        _canonicalKey    = canonicalKey;
        // Names that differ only in case count as one reference.
        _refs            = new HashSet<string>(refs ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        IsOpaque         = isOpaque;
        IsAlwaysTrue     = isAlwaysTrue;
    }

    /// <summary>SQL 글자 그대로.</summary>
    public string Text { get; }
    public bool IsAlwaysTrue { get; }
    public override string CanonicalKey => _canonicalKey;
    public override IReadOnlySet<string> Refs => _refs;
    public override bool IsOpaque { get; }
}

public sealed class RaAnd : RaCondition
{
    public RaAnd(IReadOnlyList<RaCondition> items) => Items = items;
    public IReadOnlyList<RaCondition> Items { get; }
    public override string CanonicalKey => "(" + string.Join(" AND ", Items.Select(i => i.CanonicalKey)) + ")";
    public override IReadOnlySet<string> Refs => UnionRefs(Items);
    /// <summary>
    /// One opaque item makes the whole group opaque, so it cannot be pushed down as a unit.
    /// </summary>
    public override bool IsOpaque => Items.Any(i => i.IsOpaque);

    internal static IReadOnlySet<string> UnionRefs(IEnumerable<RaCondition> items)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in items) set.UnionWith(c.Refs);
        return set;
    }
}

public sealed class RaOr : RaCondition
{
    public RaOr(IReadOnlyList<RaCondition> items) => Items = items;
    public IReadOnlyList<RaCondition> Items { get; }
    public override string CanonicalKey => "(" + string.Join(" OR ", Items.Select(i => i.CanonicalKey)) + ")";
    public override IReadOnlySet<string> Refs => RaAnd.UnionRefs(Items);
    public override bool IsOpaque => Items.Any(i => i.IsOpaque);
}

public sealed class RaNot : RaCondition
{
    public RaNot(RaCondition inner) => Inner = inner;
    public RaCondition Inner { get; }
    public override string CanonicalKey => "NOT " + Inner.CanonicalKey;
    public override IReadOnlySet<string> Refs => Inner.Refs;
    public override bool IsOpaque => Inner.IsOpaque;
}

public static class RaConditions
{
    /// <summary>
    /// Nested ANDs are spread into one list. OR and NOT stay whole items, and null gives an empty
    /// list.
    /// </summary>
    public static List<RaCondition> Flatten(RaCondition? cond)
    {
        var list = new List<RaCondition>();
        Collect(cond, list);
        return list;

        static void Collect(RaCondition? c, List<RaCondition> acc)
        {
            if (c is null) return;
            if (c is RaAnd a) foreach (var i in a.Items) Collect(i, acc);
            else acc.Add(c);
        }
    }

    /// <summary>
    /// Reverses Flatten. Zero parts means no condition (null), and a single part is returned
    /// without an And wrapper.
    /// </summary>
    public static RaCondition? Combine(IReadOnlyList<RaCondition> parts) => parts.Count switch
    {
        0 => null,
        1 => parts[0],
        _ => new RaAnd(parts),
    };
}
