/*
 * Builds a control flow graph for one member from its flat statement list. PlSqlCfgBuilder walks
 * the statements once and appends each one to the current block. It opens new blocks at branches,
 * loop heads, labels, handlers and after jumps. A stack of IF, CASE, loop and BEGIN contexts
 * remembers where branches must later rejoin. GOTO edges are resolved after the walk, and then
 * dominators and natural loops are computed over the finished blocks. Structural mismatches do not
 * stop the walk; they are recorded, so IsComplete can report a partial graph.
 */
namespace MelraFen.Core.Optimization.PlSql;

/// <summary>제어 흐름 그래프의 기본 블록. 문장은 원본 순서대로 들어간다.</summary>
public sealed class PlSqlBasicBlock
{
    /// <summary>
    /// Equals the block's position in the owning list, because NewBlock assigns Id from the list
    /// count. CanReach and the loop lookup index the list by it.
    /// </summary>
    public int Id { get; init; }
    public List<PlSqlStatement> Statements { get; } = [];
    public List<int> Successors { get; } = [];
    public List<int> Predecessors { get; } = [];
    /// <summary>블록 첫 문장의 행 번호.</summary>
    public int FirstLine => Statements.Count > 0 ? Statements[0].Line : 0;
    public override string ToString() =>
        $"B{Id}[{string.Join(",", Statements.Select(s => s.Index))}] -> {string.Join(",", Successors)}";
}

/// <summary>지배자(dominator) 기반으로 확인한 자연 루프.</summary>
public sealed class PlSqlNaturalLoop
{
    public int Header { get; init; }
    public int Latch { get; init; }
    public HashSet<int> Blocks { get; init; } = [];
    /// <summary>헤더 문장 — FOR/WHILE/LOOP 구분용.</summary>
    public PlSqlStatement? HeaderStatement { get; init; }
    /// <summary>중첩 깊이(최외곽 = 1).</summary>
    public int Depth { get; set; } = 1;
}

/// <summary>멤버 하나의 제어 흐름 그래프 + 지배자 트리 + 자연 루프.</summary>
public sealed class PlSqlCfg
{
    public string MemberName { get; init; } = string.Empty;
    public IReadOnlyList<PlSqlStatement> Statements { get; init; } = Array.Empty<PlSqlStatement>();
    public List<PlSqlBasicBlock> Blocks { get; } = [];
    public int EntryBlock { get; set; }
    public DominatorTree? Dominators { get; set; }
    public List<PlSqlNaturalLoop> Loops { get; } = [];

    /// <summary>그래프가 부분적으로만 만들어졌으면 false.</summary>
    public bool IsComplete { get; set; } = true;
    public string? IncompleteReason { get; set; }

    /// <summary>
    /// Linear scan over all blocks; returns -1 when no block holds a statement with that index.
    /// </summary>
    public int BlockOf(int statementIndex)
    {
        foreach (var b in Blocks)
            foreach (var s in b.Statements)
                if (s.Index == statementIndex) return b.Id;
        return -1;
    }

    /// <summary>문장이 포함된 가장 안쪽 루프(없으면 null).</summary>
    public PlSqlNaturalLoop? InnermostLoopOf(int statementIndex)
    {
        var b = BlockOf(statementIndex);
        if (b < 0) return null;
        PlSqlNaturalLoop? best = null;
        // The highest Depth wins. On equal depth, the loop that comes first in Loops is kept.
        foreach (var loop in Loops)
            if (loop.Blocks.Contains(b) && (best == null || loop.Depth > best.Depth))
                best = loop;
        return best;
    }

    /// <summary>from → to로 도달할 수 있는지.</summary>
    public bool CanReach(int from, int to)
    {
        // A block counts as reaching itself without needing a cycle. Otherwise this is a
        // depth-first walk over successors that stops as soon as to appears. from must be a valid
        // block id.
        if (from == to) return true;
        var seen = new HashSet<int> { from };
        var stack = new Stack<int>();
        stack.Push(from);
        while (stack.Count > 0)
        {
            var b = Blocks[stack.Pop()];
            foreach (var s in b.Successors)
            {
                if (s == to) return true;
                if (seen.Add(s)) stack.Push(s);
            }
        }
        return false;
    }
}

/// <summary>
/// 문장열에서 기본 블록을 만든다.
/// 못 만든 부분은 IsComplete=false로 표시한다 — 틀린 그래프보다 모른다고 말하는 쪽이 안전하다.
/// </summary>
public sealed class PlSqlCfgBuilder
{
    private List<PlSqlBasicBlock> _blocks = [];
    private int _cur;
    private readonly Stack<object> _ctx = new();                 // IF/CASE/LOOP/BLOCK 종류별 컨텍스트
    /// <summary>
    /// Maps a label name to the block that starts at that label. Names are compared
    /// case-insensitively, and a repeated label overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, int> _labels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// GOTOs are held until the walk ends, because their label may come later in the text.
    /// </summary>
    private readonly List<(int From, string Label)> _pendingGotos = [];
    private string? _incomplete;

    private sealed class IfCtx
    {
        /// <summary>
        /// Block holding the most recent test, first the IF and then each ELSIF. Later branches and
        /// the fall-through when no branch matches all leave from it.
        /// </summary>
        public int Cond;
        public List<int> Ends = [];   // 끝나는 지점(THEN 블록들·ELSE 블록)
        public bool HasElse;
    }
    private sealed class CaseCtx
    {
        public int Cond;              // 셀렉터/조건을 평가하는 블록
        public List<int> Ends = [];   // 각 WHEN의 몸체 마지막 블록
        public bool HasElse;
    }
    private sealed class LoopCtx
    {
        public int Header;            // 조건 검사/반복 시작
        public int Exit;              // 루프를 빠져나온 뒤 블록
    }
    private sealed class BlockCtx
    {
        public int Start;             // BEGIN 블록
        public bool InHandler;
        public int NormalEnd = -1;
        public int Dispatch = -1;     // EXCEPTION: WHEN 절로 분기되는 블록
        public List<int> HandlerEnds = [];
    }

    public PlSqlCfg Build(string memberName, IReadOnlyList<PlSqlStatement> statements)
    {
        _blocks = [];
        _ctx.Clear();
        _labels.Clear();
        _pendingGotos.Clear();
        _incomplete = null;

        var cfg = new PlSqlCfg { MemberName = memberName, Statements = statements.ToList() };
        _cur = NewBlock();
        cfg.EntryBlock = _cur;

        foreach (var st in statements)
        {
            // A statement that throws is skipped once its reason is noted, so the rest of the
            // member is still laid out.
            try { Step(st); }
            catch (Exception ex)
            {
                _incomplete ??= $"{st.Line}행 부근: {ex.GetType().Name}";
            }
        }
        // A GOTO to an unknown label adds no edge and does not mark the graph partial.
        foreach (var (from, label) in _pendingGotos)
            if (_labels.TryGetValue(label, out var to)) AddEdge(from, to);

        // Contexts left on the stack mean some IF, CASE, LOOP or BEGIN never met its END. This
        // reason is used only if nothing failed earlier.
        if (_ctx.Count > 0 && _incomplete == null)
            _incomplete = $"닫히지 않은 블록 {_ctx.Count}개 (END 짝 불일치)";

        cfg.Blocks.AddRange(_blocks);
        cfg.IsComplete = _incomplete == null;
        cfg.IncompleteReason = _incomplete;

        var succ = cfg.Blocks.Select(b => (IReadOnlyList<int>)b.Successors).ToList();
        var pred = cfg.Blocks.Select(b => (IReadOnlyList<int>)b.Predecessors).ToList();
        // Dominators and loops are computed even for a partial graph. A loop's header statement is
        // the first statement in its header block.
        var dom = DominatorTree.Build(succ, cfg.EntryBlock);
        cfg.Dominators = dom;
        cfg.Loops.AddRange(DominatorTree.FindNaturalLoops(succ, pred, dom,
            id => cfg.Blocks[id].Statements.FirstOrDefault()));
        return cfg;
    }

    private void Step(PlSqlStatement st)
    {
        switch (st.Kind)
        {
            // Example: IF a THEN x ELSIF b THEN y ELSE z END IF gives B0(IF a) -> B1(x). ELSIF
            // opens B2(ELSIF b) from B0 and body B3(y), and ELSE opens B4 from B2. END IF opens
            // join B5 with edges from B1, B3 and B4, and none from B2 because an ELSE exists.
            case PlSqlStatementKind.If:
                Emit(st);
                var ifc = new IfCtx { Cond = _cur };
                var thenBlk = NewBlock();
                AddEdge(ifc.Cond, thenBlk);
                _ctx.Push(ifc);
                _cur = thenBlk;
                break;

            case PlSqlStatementKind.ElsIf:
                if (Peek<IfCtx>() is { } ifc2)
                {
                    ifc2.Ends.Add(_cur);
                    var at = NewBlock();
                    AddEdge(ifc2.Cond, at);
                    _cur = at;
                    Emit(st);
                    // Moving Cond to the ELSIF block makes the next ELSIF, ELSE or fall-through
                    // branch leave from this test rather than from the first IF.
                    ifc2.Cond = at;
                    var body = NewBlock();
                    AddEdge(at, body);
                    _cur = body;
                }
                else Emit(st);
                break;

            case PlSqlStatementKind.Else:
                // ELSE belongs to whichever of IF or CASE is on top of the context stack. If
                // neither is, it is just appended to the current block.
                if (Peek<IfCtx>() is { } ifc3)
                {
                    ifc3.Ends.Add(_cur);
                    ifc3.HasElse = true;
                    var elseBlk = NewBlock();
                    AddEdge(ifc3.Cond, elseBlk);
                    _cur = elseBlk;
                    Emit(st);
                }
                else if (Peek<CaseCtx>() is { } cc)
                {
                    cc.Ends.Add(_cur);
                    cc.HasElse = true;
                    var elseBlk = NewBlock();
                    AddEdge(cc.Cond, elseBlk);
                    _cur = elseBlk;
                    Emit(st);
                }
                else Emit(st);
                break;

            case PlSqlStatementKind.EndIf:
                // A mismatched END IF leaves the stack alone and marks the graph partial, but the
                // statement is still emitted into the current block.
                if (Pop<IfCtx>() is { } ifc4)
                {
                    ifc4.Ends.Add(_cur);
                    var join = NewBlock();
                    foreach (var e in ifc4.Ends) AddEdge(e, join);
                    if (!ifc4.HasElse) AddEdge(ifc4.Cond, join);   // 아무 조건도 안 맞으면 합류
                    _cur = join;
                }
                Emit(st);
                break;

            case PlSqlStatementKind.Case:
                // 셀렉터식 CASE와 문장형 CASE를 구분 못하지만 그래프 모양은 같다:
                // 조건/비교 지점(Cond) -> 각 WHEN 몸체(Ends) -> 합류
                Emit(st);
                var cs = new CaseCtx { Cond = _cur };
                _ctx.Push(cs);
                // The first WHEN later closes this block as one of the ends and opens its own
                // block from Cond.
                var firstWhen = NewBlock();
                AddEdge(cs.Cond, firstWhen);
                _cur = firstWhen;
                break;

            case PlSqlStatementKind.EndCase:
                if (Pop<CaseCtx>() is { } cs2)
                {
                    cs2.Ends.Add(_cur);
                    var join = NewBlock();
                    foreach (var e in cs2.Ends) AddEdge(e, join);
                    if (!cs2.HasElse) AddEdge(cs2.Cond, join);
                    _cur = join;
                }
                Emit(st);
                break;

            case PlSqlStatementKind.LoopStart:
            case PlSqlStatementKind.WhileLoop:
            case PlSqlStatementKind.ForRangeLoop:
            case PlSqlStatementKind.ForCursorLoop:
                {
                    // header: 조건 검사(또는 FOR 초기화). WHILE/FOR은 조건이 거짓이면 나가고,
                    // LOOP는 무조건 본문으로 들어간다.
                    var header = NewBlock();
                    // The loop statement gets its own header block, so the back edge from END LOOP
                    // targets only the test and not the statements before the loop.
                    AddEdge(_cur, header);
                    _cur = header;
                    Emit(st);

                    // The exit block is created before the body, so its id is lower than the
                    // body's. Block ids follow creation order, not text order.
                    var exit = NewBlock();
                    if (st.Kind != PlSqlStatementKind.LoopStart) AddEdge(header, exit);  // 조건 거짓 → 빠져나옴

                    var body = NewBlock();
                    AddEdge(header, body);
                    _ctx.Push(new LoopCtx { Header = header, Exit = exit });
                    _cur = body;
                    break;
                }

            case PlSqlStatementKind.EndLoop:
                Emit(st);
                if (Pop<LoopCtx>() is { } lc)
                {
                    AddEdge(_cur, lc.Header);                 // back edge
                    // 빠져나오는 길이 하나도 없으면 헤더에서 종료 블록으로 가는 경로를 붙인다.
                    if (_blocks[lc.Exit].Predecessors.Count == 0)
                        AddEdge(lc.Header, lc.Exit);
                    _cur = lc.Exit;
                }
                break;

            case PlSqlStatementKind.Exit:
                Emit(st);
                // PeekLoop searches the whole context stack from the top, so an EXIT inside an IF
                // or CASE still reaches the nearest enclosing loop's exit block.
                if (PeekLoop() is { } loopExit) AddEdge(_cur, loopExit.Exit);
                _cur = NewBlock();        // 뒤따르는 문장은 죽은 코드 블록에 들어간다
                break;

            case PlSqlStatementKind.ExitWhen:
                {
                    Emit(st);
                    var cont = NewBlock();
                    // EXIT WHEN has two successors: the loop's exit when the condition holds, and
                    // a fresh block for the rest of the body.
                    if (PeekLoop() is { } lx) AddEdge(_cur, lx.Exit);
                    AddEdge(_cur, cont);
                    _cur = cont;
                    break;
                }

            case PlSqlStatementKind.Continue:
                {
                    Emit(st);
                    var cont = NewBlock();
                    // Both CONTINUE forms jump to the loop header. Only a text containing " WHEN "
                    // also falls through, so after a plain CONTINUE the next block has no
                    // predecessor.
                    if (PeekLoop() is { } lc2) AddEdge(_cur, lc2.Header);
                    if (st.Text.Contains(" WHEN ", StringComparison.OrdinalIgnoreCase))
                        AddEdge(_cur, cont);     // 조건 거짓 → 본문 계속
                    _cur = cont;
                    break;
                }

            case PlSqlStatementKind.Label:
                {
                    var lb = NewBlock();
                    AddEdge(_cur, lb);
                    _cur = lb;
                    Emit(st);
                    // Strips angle brackets, spaces and semicolons, so <<retry>> becomes retry.
                    // GOTOs to that name land on this block.
                    var name = st.Text.Trim().Trim('<', '>', ' ', ';');
                    if (name.Length > 0) _labels[name] = lb;
                    break;
                }

            case PlSqlStatementKind.Goto:
                Emit(st);
                // Removes the keyword and any surrounding spaces or semicolons, so "GOTO retry;"
                // gives retry. The edge itself is added after the walk.
                var target = st.Text.Replace("GOTO", "", StringComparison.OrdinalIgnoreCase).Trim(' ', ';');
                if (target.Length > 0) _pendingGotos.Add((_cur, target));
                _cur = NewBlock();        // GOTO 뒤 문장은 죽은 코드
                break;

            case PlSqlStatementKind.BeginBlock:
                {
                    var bb = NewBlock();
                    AddEdge(_cur, bb);
                    _cur = bb;
                    Emit(st);
                    _ctx.Push(new BlockCtx { Start = bb });
                    break;
                }

            case PlSqlStatementKind.ExceptionSection:
                if (Peek<BlockCtx>() is { } bctx)
                {
                    // The current block is where normal execution of the protected part ends, and
                    // it joins the END block later.
                    bctx.NormalEnd = _cur;
                    var disp = NewBlock();
                    AddEdge(bctx.Start, disp);      // 예외는 보호 구간 안 어디서든 난다
                    bctx.Dispatch = disp;
                    bctx.InHandler = true;
                    _cur = disp;
                    Emit(st);
                }
                else Emit(st);
                break;

            case PlSqlStatementKind.WhenHandler:
                {
                    // CASE 안의 WHEN과 예외 WHEN을 구분해서 처리한다.
                    if (Peek<CaseCtx>() is { } caseCtx)
                    {
                        caseCtx.Ends.Add(_cur);
                        var at = NewBlock();
                        AddEdge(caseCtx.Cond, at);
                        _cur = at;
                        Emit(st);
                    }
                    else if (Peek<BlockCtx>() is { InHandler: true } hb)
                    {
                        if (_cur != hb.Dispatch) hb.HandlerEnds.Add(_cur);   // 빈 핸들러는 중복 추가 안 함
                        // Each handler leaves from the dispatch block. The previous handler's last
                        // block was recorded as an end just above.
                        var handler = NewBlock();
                        AddEdge(hb.Dispatch, handler);
                        _cur = handler;
                        Emit(st);
                    }
                    else Emit(st);
                    break;
                }

            case PlSqlStatementKind.EndBlock:
                {
                    // A mismatched END leaves blk null. A join block is still opened, and the
                    // current block connects straight to it.
                    var blk = Pop<BlockCtx>();
                    var join = NewBlock();
                    // With handlers, the join collects the normal end and the last block of every
                    // handler. The current block at END is the last handler's body.
                    if (blk is { InHandler: true })
                    {
                        if (blk.NormalEnd >= 0) AddEdge(blk.NormalEnd, join);
                        blk.HandlerEnds.Add(_cur);
                        foreach (var h in blk.HandlerEnds) AddEdge(h, join);
                    }
                    else AddEdge(_cur, join);
                    _cur = join;
                    Emit(st);
                    break;
                }

            case PlSqlStatementKind.Return:
                Emit(st);
                _cur = NewBlock();        // RETURN 뒤 문장은 죽은 코드
                break;

            default:
                Emit(st);
                break;
        }
    }

    private int NewBlock()
    {
        var b = new PlSqlBasicBlock { Id = _blocks.Count };
        _blocks.Add(b);
        return b.Id;
    }

    private void Emit(PlSqlStatement st) => _blocks[_cur].Statements.Add(st);

    private void AddEdge(int from, int to)
    {
        // A -1 id, such as an unset NormalEnd, and out-of-range ids are ignored. Duplicate edges
        // are dropped, so Predecessors never lists a block twice.
        if (from < 0 || to < 0 || from >= _blocks.Count || to >= _blocks.Count) return;
        if (_blocks[from].Successors.Contains(to)) return;
        _blocks[from].Successors.Add(to);
        _blocks[to].Predecessors.Add(from);
    }

    /// <summary>
    /// Only the top context is examined, so an ELSE or WHEN whose construct is not the innermost
    /// one is treated as a plain statement.
    /// </summary>
    private T? Peek<T>() where T : class => _ctx.Count > 0 ? _ctx.Peek() as T : null;

    private T? Pop<T>() where T : class
    {
        // With an empty stack, an extra END returns null and marks nothing.
        if (_ctx.Count == 0) return null;
        var top = _ctx.Peek() as T;
        if (top == null)
        {
            // 짝이 안 맞는 END — 스택을 건드리지 않고 그래프가 불완전하다고 표시한다.
            _incomplete ??= "블록 구조 짝이 맞지 않아요 (END 위치 불일치)";
            return null;
        }
        _ctx.Pop();
        return top;
    }

    /// <summary>
    /// Stack enumeration runs from top to bottom, so this finds the innermost enclosing loop.
    /// </summary>
    private LoopCtx? PeekLoop() => _ctx.OfType<LoopCtx>().FirstOrDefault();
}
