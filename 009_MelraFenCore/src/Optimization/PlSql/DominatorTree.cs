namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 제어 흐름 그래프의 지배자 트리 (Lengauer &amp; Tarjan, 1979 — 경로 압축 단순판).
/// 블록 d 가 블록 n 을 지배한다 = 진입 블록에서 n 으로 가는 모든 경로가 d 를 지난다.
/// 진입 블록에서 닿지 않는 블록은 트리에 들어가지 않는다(<see cref="IsReachable"/> 가 false).
/// </summary>
public sealed class DominatorTree
{
    /// <summary>블록별 직접 지배자. 진입 블록과 닿지 않는 블록은 -1.</summary>
    private readonly int[] _idom;
    private readonly bool[] _reachable;

    public int Entry { get; }

    private DominatorTree(int entry, int[] idom, bool[] reachable)
    {
        Entry = entry;
        _idom = idom;
        _reachable = reachable;
    }

    /// <summary>진입 블록에서 이 블록에 닿을 수 있는지. 범위 밖 id 는 false.</summary>
    public bool IsReachable(int block) => block >= 0 && block < _reachable.Length && _reachable[block];

    /// <summary>
    /// <paramref name="dominator"/> 가 <paramref name="block"/> 을 지배하는지. 모든 블록은 자기 자신을 지배한다.
    /// 닿지 않는 블록은 아무것도 지배하지 않고 지배받지도 않는다.
    /// </summary>
    public bool Dominates(int dominator, int block)
    {
        if (!IsReachable(dominator) || !IsReachable(block)) return false;
        // The idom chain of a reachable block always ends at the entry, whose idom is -1.
        for (var b = block; b >= 0; b = _idom[b])
            if (b == dominator) return true;
        return false;
    }

    /// <summary>
    /// 지배자 트리를 만든다. <paramref name="successors"/>[i] 는 블록 i 의 후속 블록 id 목록이다.
    /// 범위 밖 id 를 가리키는 간선은 무시한다.
    /// </summary>
    public static DominatorTree Build(IReadOnlyList<IReadOnlyList<int>> successors, int entry)
    {
        int n = successors.Count;
        var idom = new int[n];
        var reachable = new bool[n];
        Array.Fill(idom, -1);
        if (entry < 0 || entry >= n) return new DominatorTree(entry, idom, reachable);

        // ── 1단계: 깊이 우선 번호 매기기 (반복형 — 깊은 그래프에서 스택을 넘기지 않도록) ──
        var dfnum = new int[n];
        Array.Fill(dfnum, -1);
        var vertex = new List<int>(n);         // dfnum → block
        var parent = new int[n];
        Array.Fill(parent, -1);
        var work = new Stack<(int Node, int Next)>();
        dfnum[entry] = 0; vertex.Add(entry); reachable[entry] = true;
        work.Push((entry, 0));
        while (work.Count > 0)
        {
            var (v, next) = work.Pop();
            var succ = successors[v];
            if (next >= succ.Count) continue;
            work.Push((v, next + 1));
            var w = succ[next];
            if (w < 0 || w >= n || dfnum[w] >= 0) continue;
            dfnum[w] = vertex.Count; vertex.Add(w); reachable[w] = true;
            parent[w] = v;
            work.Push((w, 0));
        }

        // 선행 블록 목록은 후속 목록을 뒤집어 만든다 — 닿는 블록 사이의 간선만 남긴다.
        var preds = new List<int>[n];
        for (int i = 0; i < n; i++) preds[i] = [];
        foreach (var v in vertex)
            foreach (var w in successors[v])
                if (w >= 0 && w < n && reachable[w]) preds[w].Add(v);

        // ── 2·3단계: 반지배자(semi)를 계산하고 버킷으로 직접 지배자를 잠정 결정 ──
        var semi = new int[n];                 // 반지배자의 dfnum
        var ancestor = new int[n];
        var label = new int[n];
        var bucket = new List<int>[n];
        for (int i = 0; i < n; i++) { semi[i] = dfnum[i]; ancestor[i] = -1; label[i] = i; bucket[i] = []; }

        for (int i = vertex.Count - 1; i >= 1; i--)
        {
            var w = vertex[i];
            foreach (var v in preds[w])
            {
                var u = Eval(v, ancestor, label, semi);
                if (semi[u] < semi[w]) semi[w] = semi[u];
            }
            bucket[vertex[semi[w]]].Add(w);
            var p = parent[w];
            ancestor[w] = p;                   // Link(p, w)
            foreach (var v in bucket[p])
            {
                var u = Eval(v, ancestor, label, semi);
                idom[v] = semi[u] < semi[v] ? u : p;
            }
            bucket[p].Clear();
        }

        // ── 4단계: 잠정값을 dfnum 순서로 바로잡는다 ──
        for (int i = 1; i < vertex.Count; i++)
        {
            var w = vertex[i];
            if (idom[w] != vertex[semi[w]]) idom[w] = idom[idom[w]];
        }
        idom[entry] = -1;
        return new DominatorTree(entry, idom, reachable);
    }

    /// <summary>숲에서 v 까지의 경로 위 semi 가 가장 작은 정점. v 가 뿌리면 v 자신.</summary>
    private static int Eval(int v, int[] ancestor, int[] label, int[] semi)
    {
        if (ancestor[v] < 0) return v;
        Compress(v, ancestor, label, semi);
        return label[v];
    }

    /// <summary>경로 압축 — 재귀 대신 명시적 스택으로, 뿌리 쪽부터 아래로 내려오며 갱신한다.</summary>
    private static void Compress(int v, int[] ancestor, int[] label, int[] semi)
    {
        var path = new Stack<int>();
        var x = v;
        while (ancestor[ancestor[x]] >= 0) { path.Push(x); x = ancestor[x]; }
        while (path.Count > 0)
        {
            var y = path.Pop();
            var a = ancestor[y];
            if (semi[label[a]] < semi[label[y]]) label[y] = label[a];
            ancestor[y] = ancestor[a];
        }
    }

    /// <summary>
    /// 자연 루프 (Aho 외 §9.6.6): 헤더 h 가 꼬리 t 를 지배하는 간선 t→h 가 back edge 이고,
    /// 루프 몸체는 h 를 거치지 않고 t 에 닿는 블록들 + h 이다. back edge 하나마다 루프 하나를 돌려준다
    /// (CONTINUE 처럼 같은 헤더로 돌아오는 간선이 여럿이면 헤더가 같은 루프가 여럿 나온다).
    /// 지배 관계가 없는 순환(GOTO 로 생긴 비가약 흐름)은 자연 루프가 아니므로 빠진다.
    /// <see cref="PlSqlNaturalLoop.Depth"/> 는 루프 헤더를 품은 서로 다른 헤더의 수(최외곽 = 1)이다.
    /// </summary>
    public static List<PlSqlNaturalLoop> FindNaturalLoops(
        IReadOnlyList<IReadOnlyList<int>> successors,
        IReadOnlyList<IReadOnlyList<int>> predecessors,
        DominatorTree dom,
        Func<int, PlSqlStatement?> headerStatementOf)
    {
        var loops = new List<PlSqlNaturalLoop>();
        for (int t = 0; t < successors.Count; t++)
        {
            if (!dom.IsReachable(t)) continue;
            foreach (var h in successors[t])
            {
                if (!dom.Dominates(h, t)) continue;
                // 꼬리에서 선행 블록을 거꾸로 따라가며 헤더에서 멈춘다.
                var body = new HashSet<int> { h };
                var stack = new Stack<int>();
                if (body.Add(t)) stack.Push(t);
                while (stack.Count > 0)
                {
                    var x = stack.Pop();
                    if (x < 0 || x >= predecessors.Count) continue;
                    foreach (var p in predecessors[x])
                        if (dom.IsReachable(p) && body.Add(p)) stack.Push(p);
                }
                loops.Add(new PlSqlNaturalLoop
                {
                    Header = h,
                    Latch = t,
                    Blocks = body,
                    HeaderStatement = headerStatementOf(h),
                });
            }
        }

        foreach (var loop in loops)
            loop.Depth = loops.Where(o => o.Blocks.Contains(loop.Header)).Select(o => o.Header).Distinct().Count();

        return loops.OrderBy(l => l.Header).ThenBy(l => l.Latch).ToList();
    }
}
