/*
 * Turns a SQL string into a relational-algebra tree (RaExpr), or into an RaUnsupported value
 * carrying a reason code and a message. Parse trims the text, tokenizes it, rejects blocked
 * constructs, checks for a leading SELECT and then hands the tokens to Parser. Parser moves one
 * cursor through the token list to read set operators, SELECT blocks and FROM lists, and it finds
 * where each clause ends by scanning ahead at parenthesis depth zero. Condition ranges for WHERE,
 * HAVING and ON go to CondParser, which builds RaOr, RaAnd and RaNot around RaAtom leaves. Both
 * parsers slice the same source string by token offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraFen.Core.RelationalAlgebra;

/// <summary>간이 SQL 파서 — 엔진 ①(해석·트리화). 손으로 쓰지 않은 SQL 은 Ra_Unsup_* 으로 안전하게 돌린다.
/// 멈추는 게 맞는 것(계층질의·분석함수·PIVOT·MODEL)은 멈추고, 지금 다루지 않는 비-코어(예전식 (+) 조인·WITH 등)도
/// 비-코어로 돌린다. 예외를 삼키는 마지막 안전망은 '돌아도 멈추지 않아서 사고가 숨던' 보고서 9 근본규칙 8 대로 둔다.</summary>
public static class RaSqlParser
{
    /// <summary>
    /// Parse never lets an exception escape. Every failure path, including exceptions thrown deep
    /// in Parser or CondParser, ends in an RaUnsupported with its own reason code, so callers only
    /// need to check the result type.
    /// </summary>
    public static RaExpr Parse(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) {
            return new RaUnsupported("Ra_Unsup_Empty", "SQL 이 비어 있어요");
        }
        try {
            var stripped = RaTokenizer.BlankComments(sql).Trim();
            // TrimEnd(';') removes a whole run of trailing semicolons, so "SELECT a FROM t;;" is
            // cut back to end at "t".
            stripped = stripped.TrimEnd().TrimEnd(';');
            var tokens = RaTokenizer.Tokenize(stripped);
            if (tokens.Count == 0) {
                return new RaUnsupported("Ra_Unsup_Empty", "SQL 이 비어 있어요");
            }

            // The blocker scan runs before the SELECT check, so a query that starts with WITH
            // reports Ra_Unsup_With rather than the generic Ra_Unsup_NotSelect.
            var blocker = FindBlocker(tokens, stripped);
            if (blocker != null) {
                return blocker;
            }

            int i = 0;
            // Leading parentheses are skipped only for this check. The Parser still starts at
            // token 0, where ParseSelectBlock handles "(SELECT ...)" itself.
            while (i < tokens.Count && tokens[i].IsSymbol("(")) {
                i++;
            }
            if (i >= tokens.Count || !tokens[i].Is("SELECT")) {
                return new RaUnsupported("Ra_Unsup_NotSelect", "SELECT 문만 관계 대수로 바꿀 수 있어요");
            }

            var parser = new Parser(stripped, tokens);
            var tree = parser.ParseSetExpr();
            // ParseSetExpr stops at the first token that is not a set operator. Anything left over
            // means the text went beyond what was read; for example, "SELECT a FROM t)" stops at
            // the unmatched ")" and returns Ra_Unsup_Leftover.
            if (!parser.AtEnd) {
                return new RaUnsupported("Ra_Unsup_Leftover", "끝까지 읽지 못한 부분이 있어 안전하게 멈췄어요");
            }
            return tree;
        }
        catch {
            return new RaUnsupported("Ra_Unsup_Parse", "이 SQL 은 아직 트리로 못 읽어요");
        }
    }

    // 정의 단위로 검사하고, 멈추는 이유는 정의 필드(Reason)가 직접 든다.
    private static readonly (string Reason, string Label, string[] WordSeq)[] Blockers = {
        ("Ra_Unsup_ConnectBy", "계층질의(CONNECT BY / START WITH)", new[] { "CONNECT", "BY" }),
        ("Ra_Unsup_ConnectBy", "계층질의(CONNECT BY / START WITH)", new[] { "START", "WITH" }),
        ("Ra_Unsup_Analytic", "분석(윈도우) 함수 OVER(...)", new[] { "OVER", "(" }),
        ("Ra_Unsup_Pivot", "PIVOT / UNPIVOT", new[] { "PIVOT" }),
        ("Ra_Unsup_Pivot", "PIVOT / UNPIVOT", new[] { "UNPIVOT" }),
        ("Ra_Unsup_Model", "MODEL 절", new[] { "MODEL" }),
    };

    /// <summary>
    /// tokens[0] is safe here because Parse has already returned on an empty token list. The old
    /// (+) outer join and WITH are checked first, and after them the Blockers entries in array
    /// order, so the first hit decides the reason. Sequences are matched anywhere in the token
    /// list, including inside subqueries.
    /// </summary>
    private static RaUnsupported FindBlocker(List<RaToken> tokens, string src)
    {
        // 예전식 (+) 바깥조인은 아직 비-코어 — 돌릴 트리가 없으면 멈춘다.
        for (int i = 0; i + 2 < tokens.Count; i++) {
            // This needs three consecutive symbol tokens, "(" then "+" then ")". A "+" used inside
            // any other parenthesized expression does not match.
            if (tokens[i].IsSymbol("(") && tokens[i + 1].IsSymbol("+") && tokens[i + 2].IsSymbol(")")) {
                return new RaUnsupported("Ra_Unsup_OldOuter", "예전식 (+) 바깥조인은 아직 다루지 않아요");
            }
        }

        // WITH(공통 테이블식)도 아직 비-코어 — 멈추는 게 아니라 돌리는 일이다.
        if (tokens[0].Is("WITH")) {
            return new RaUnsupported("Ra_Unsup_With", "WITH(공통 테이블식) 질의는 아직 다루지 않아요");
        }

        foreach (var (reason, label, seq) in Blockers) {
            // The bound keeps the whole window inside the list; with a two-word sequence and 5
            // tokens, i runs from 0 to 3.
            for (int i = 0; i + seq.Length - 1 < tokens.Count; i++) {
                bool hit = true;
                for (int k = 0; k < seq.Length; k++) {
                    var tok = tokens[i + k];
                    // A "(" entry in a sequence is compared as a symbol and every other entry as a
                    // word, so "OVER (" matches the OVER keyword followed by an opening
                    // parenthesis.
                    bool ok = seq[k] == "(" ? tok.IsSymbol("(") : tok.Is(seq[k]);
                    if (!ok) {
                        hit = false;
                        break;
                    }
                }
                if (hit) {
                    return new RaUnsupported(reason, label + " 은 아직 다루지 않아요");
                }
            }
        }
        return null;
    }

    // 식별자 자리에 와도 별칭으로 안 가져가는 단어들 (절 머리표 + 예약어)
    private static readonly HashSet<string> AliasStopWords = new(StringComparer.OrdinalIgnoreCase) {
        "WHERE", "ON", "USING", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "NATURAL", "JOIN",
        "GROUP", "ORDER", "HAVING", "UNION", "MINUS", "INTERSECT", "EXCEPT", "CONNECT", "START", "SET",
        "SELECT", "FROM", "WITH", "AND", "OR", "NOT", "FETCH", "OFFSET", "FOR", "INTO", "AS", "BY",
        "PARTITION", "PIVOT", "UNPIVOT", "MODEL", "SAMPLE"
    };

    // 조건 원자에 표식만 달아 둔다. 휘발 단어는 대소문자를 가리지 않고 본다.
    private static readonly HashSet<string> VolatileWords = new(StringComparer.OrdinalIgnoreCase) {
        "ROWNUM", "NEXTVAL", "CURRVAL", "SYSTIMESTAMP"
    };

    /// <summary>
    /// Recursive-descent reader over one token list with a single cursor _p. The Find* helpers only
    /// scan ahead and return an index; the calling method then sets _p to that index, so each
    /// clause is consumed exactly once.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _src;
        private readonly List<RaToken> _t;
        private int _p;

        public Parser(string src, List<RaToken> tokens)
        {
            _src = src;
            _t = tokens;
            _p = 0;
        }

        public bool AtEnd => _p >= _t.Count;

        /// <summary>
        /// Reading past the end yields a zero-length empty symbol token placed at the end of the
        /// source. Lookahead such as Peek(1).Is("BY") at the last token then fails quietly instead
        /// of indexing out of range.
        /// </summary>
        private RaToken Peek(int off = 0) => _p + off < _t.Count ? _t[_p + off] : new RaToken(RaTokenKind.Symbol, "", _src.Length, 0);

        private RaToken Next() => _t[_p++];

        /// <summary>
        /// Expect and ExpectWord advance only on a match. Their FormatException unwinds all the way
        /// to Parse and becomes Ra_Unsup_Parse.
        /// </summary>
        private void Expect(string symbol)
        {
            if (!Peek(0).IsSymbol(symbol)) {
                throw new FormatException($"'{symbol}' 자리에 다른 게 왔어요");
            }
            _p++;
        }

        private void ExpectWord(string word)
        {
            if (!Peek(0).Is(word)) {
                throw new FormatException($"'{word}' 자리에 다른 게 왔어요");
            }
            _p++;
        }

        /// <summary>
        /// Set operators chain to the left: "A UNION B MINUS C" becomes SetOp(Minus, SetOp(Union,
        /// A, B), C). UNION ALL is read as one operator by looking two tokens ahead.
        /// </summary>
        public RaExpr ParseSetExpr()
        {
            var left = ParseSelectBlock();
            while (!AtEnd) {
                RaSetOpKind? op = null;
                if (Peek(0).Is("UNION")) {
                    if (Peek(1).Is("ALL")) { op = RaSetOpKind.UnionAll; _p += 2; }
                    else { op = RaSetOpKind.Union; _p++; }
                }
                else if (Peek(0).Is("INTERSECT")) {
                    op = RaSetOpKind.Intersect; _p++;
                }
                else if (Peek(0).Is("MINUS") || Peek(0).Is("EXCEPT")) {
                    op = RaSetOpKind.Minus; _p++;
                }
                else {
                    break;
                }
                // This has to be checked before ParseSelectBlock consumes the "(", because it
                // decides whether a trailing ORDER BY belongs to the branch or to the whole set.
                bool parenthesized = Peek(0).IsSymbol("(");
                var right = ParseSelectBlock();
                // A final ORDER BY after the last branch sorts the whole set, not that branch.
                var order = parenthesized ? null : right as RaOrder;
                // For "SELECT a FROM t UNION SELECT a FROM u ORDER BY a", the right branch arrives
                // as Order([a], Project...). It is unwrapped here and the order is placed above
                // the RaSetOp.
                left = new RaSetOp(op.Value, left, order?.Child ?? right);
                if (order != null) {
                    left = new RaOrder(order.Items, left);
                }
            }
            return left;
        }

        private RaExpr ParseSelectBlock()
        {
            // A parenthesized SELECT returns the inner tree as it is. No alias is read here,
            // unlike ParseTableRef.
            if (Peek(0).IsSymbol("(") && LooksLikeSelectAfterParen(_p)) {
                Expect("(");
                var inner = ParseSetExpr();
                Expect(")");
                return inner;
            }

            ExpectWord("SELECT");
            bool distinct = false;
            if (Peek(0).Is("DISTINCT") || Peek(0).Is("UNIQUE")) {
                distinct = true;
                _p++;
            }
            else if (Peek(0).Is("ALL")) {
                _p++;
            }

            // The SELECT list ends at the first depth-0 FROM, so a FROM inside a scalar subquery
            // is skipped. When there is no FROM at all, the index is the token count, and
            // ExpectWord("FROM") then throws.
            int selEnd = FindClauseEnd(_p, "FROM");
            // Columns are kept as source text split on depth-0 commas, with whitespace collapsed:
            // "a, f(b,  c)" gives "a" and "f(b, c)".
            var columns = SplitTopLevel(_p, selEnd);
            if (columns.Count == 0) {
                throw new FormatException("SELECT 목록이 비었어요");
            }
            _p = selEnd;

            ExpectWord("FROM");
            var from = ParseFrom();

            RaCondition where = null;
            if (Peek(0).Is("WHERE")) {
                _p++;
                // FindClauseEnd counts GROUP and ORDER as clause ends only when BY follows, so a
                // column named GROUP or ORDER does not end the WHERE range.
                int end = FindClauseEnd(_p, "GROUP", "HAVING", "ORDER", "UNION", "INTERSECT", "MINUS", "EXCEPT", "FETCH", "OFFSET");
                where = ParseCondition(_p, end);
                _p = end;
            }

            IReadOnlyList<string> groupBy = Array.Empty<string>();
            RaCondition having = null;
            bool grouped = false;
            // HAVING is looked for only after GROUP BY. A HAVING without GROUP BY stays unread and
            // Parse returns Ra_Unsup_Leftover.
            if (Peek(0).Is("GROUP") && Peek(1).Is("BY")) {
                grouped = true;
                _p += 2;
                int end = FindClauseEnd(_p, "HAVING", "ORDER", "UNION", "INTERSECT", "MINUS", "EXCEPT", "FETCH", "OFFSET");
                groupBy = SplitTopLevel(_p, end);
                _p = end;
                if (Peek(0).Is("HAVING")) {
                    _p++;
                    int hEnd = FindClauseEnd(_p, "ORDER", "UNION", "INTERSECT", "MINUS", "EXCEPT", "FETCH", "OFFSET");
                    having = ParseCondition(_p, hEnd);
                    _p = hEnd;
                }
            }

            IReadOnlyList<string> orderBy = Array.Empty<string>();
            if (Peek(0).Is("ORDER") && Peek(1).Is("BY")) {
                _p += 2;
                int end = FindClauseEnd(_p, "UNION", "INTERSECT", "MINUS", "EXCEPT", "FETCH", "OFFSET");
                orderBy = SplitTopLevel(_p, end);
                _p = end;
            }

            // 항상 정규 형태: (SELECT 대상)(DISTINCT (GROUP 집계 (WHERE (FROM ...))))(ORDER (...).
            // σ 가 WHERE·HAVING 두 체에 들어가고, π 는 항상 둔다 — 전개기(RaQuestionExpander)가 PROJECT* 아래로 파고들어 체 사이에 질문을 끼워 넣을 수 있다.
            // 집계 집합은 집계 함수가 있는 SELECT 목록 그대로 둔다.
            RaExpr tree = from;
            if (where != null) {
                tree = new RaSelect(where, tree);
            }
            // An aggregate without GROUP BY groups the whole table into one row.
            var aggregates = FindAggregates(columns);
            // "SELECT COUNT(*) FROM t" has no GROUP BY but one aggregate, so it builds
            // Project([COUNT(*)], Group([], [COUNT(*)], Relation t)).
            if (grouped || aggregates.Count > 0) {
                tree = new RaGroup(groupBy, aggregates, tree);
            }
            if (having != null) {
                tree = new RaSelect(having, tree);
            }
            // The projection wraps HAVING and grouping, and DISTINCT and ORDER are added above it
            // in that order.
            tree = new RaProject(columns, tree);
            if (distinct) {
                tree = new RaDistinct(tree);
            }
            if (orderBy.Count > 0) {
                tree = new RaOrder(orderBy, tree);
            }
            return tree;
        }

        private static readonly HashSet<string> AggNames = new(StringComparer.OrdinalIgnoreCase) {
            "COUNT", "SUM", "AVG", "MAX", "MIN", "LISTAGG", "STDDEV", "VARIANCE", "MEDIAN", "CORR", "COLLECT"
        };

        // 단순 집계 호출만(슬롯이 곧 SQL 조각) — 분석 함수 OVER( 은 막혀 들어오지 않으므로 여기서는 이름( 패턴만 본다.
        private static List<string> FindAggregates(IReadOnlyList<string> columns)
        {
            // Each column is tokenized again on its own. A column is added at most once, so
            // "SUM(a) + MAX(b)" contributes one entry: the whole column text.
            var found = new List<string>();
            foreach (var col in columns) {
                var ts = RaTokenizer.Tokenize(col);
                for (int i = 0; i + 1 < ts.Count; i++) {
                    if (ts[i].Kind == RaTokenKind.Word && AggNames.Contains(ts[i].Text) && ts[i + 1].IsSymbol("(")) {
                        found.Add(col);
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Any run of opening parentheses is skipped, so "((SELECT" counts as a query. A "("
        /// followed by a table name is treated as a join group instead.
        /// </summary>
        private bool LooksLikeSelectAfterParen(int parenPos)
        {
            int i = parenPos;
            while (i < _t.Count && _t[i].IsSymbol("(")) {
                i++;
            }
            return i < _t.Count && _t[i].Is("SELECT");
        }

        // ---------- FROM ----------

        private RaExpr ParseFrom()
        {
            // Commas and join keywords fold to the left, so "a, b JOIN c ON x" becomes
            // Join(Product(a, b), c). The loop ends at the first token that is neither a comma nor
            // a join keyword.
            var left = ParseTableRef();
            while (!AtEnd) {
                if (Peek(0).IsSymbol(",")) {
                    _p++;
                    var rhs = ParseTableRef();
                    left = new RaProduct(left, rhs);
                    continue;
                }
                var joinKind = TryReadJoinKeyword();
                if (joinKind == null) {
                    break;
                }
                var rhsTable = ParseTableRef();
                RaCondition on = null;
                IReadOnlyList<string> usingCols = null;
                if (Peek(0).Is("ON")) {
                    _p++;
                    // The ON range stops at the next join keyword or clause head, so each ON keeps
                    // only its own condition.
                    int end = FindJoinConditionEnd(_p);
                    on = ParseCondition(_p, end);
                    _p = end;
                }
                else if (Peek(0).Is("USING")) {
                    _p++;
                    Expect("(");
                    // _p - 1 is the "(" that Expect just consumed, so the split covers only the
                    // names inside the USING parentheses.
                    int close = FindMatchingParen(_p - 1);
                    usingCols = SplitTopLevel(_p, close);
                    _p = close + 1;
                }
                // When neither ON nor USING follows, as with NATURAL or CROSS joins, both are
                // passed as null.
                left = new RaJoin(joinKind.Value, left, rhsTable, on, usingCols);
            }
            return left;
        }

        /// <summary>
        /// On failure the cursor is set back to save, so a lone LEFT or FULL that is not followed
        /// by JOIN is not consumed. NATURAL swallows any INNER, LEFT, RIGHT, FULL or OUTER words
        /// after it and still returns Natural.
        /// </summary>
        private RaJoinKind? TryReadJoinKeyword()
        {
            int save = _p;
            if (Peek(0).Is("NATURAL")) {
                _p++;
                while (Peek(0).Is("INNER") || Peek(0).Is("LEFT") || Peek(0).Is("RIGHT") || Peek(0).Is("FULL") || Peek(0).Is("OUTER")) _p++;
                if (!Peek(0).Is("JOIN")) { _p = save; return null; }
                _p++;
                return RaJoinKind.Natural;
            }
            RaJoinKind kind;
            if (Peek(0).Is("INNER")) { _p++; kind = RaJoinKind.Inner; }
            else if (Peek(0).Is("LEFT")) { _p++; if (Peek(0).Is("OUTER")) _p++; kind = RaJoinKind.LeftOuter; }
            else if (Peek(0).Is("RIGHT")) { _p++; if (Peek(0).Is("OUTER")) _p++; kind = RaJoinKind.RightOuter; }
            else if (Peek(0).Is("FULL")) { _p++; if (Peek(0).Is("OUTER")) _p++; kind = RaJoinKind.FullOuter; }
            else if (Peek(0).Is("CROSS")) { _p++; kind = RaJoinKind.Cross; }
            else if (Peek(0).Is("JOIN")) { kind = RaJoinKind.Inner; }
            else { return null; }
            if (!Peek(0).Is("JOIN")) {
                _p = save;
                return null;
            }
            _p++;
            return kind;
        }

        /// <summary>
        /// A "(" that does not open a SELECT is read as a nested FROM list through ParseFrom. That
        /// group gets no alias.
        /// </summary>
        private RaExpr ParseTableRef()
        {
            if (Peek(0).IsSymbol("(")) {
                if (LooksLikeSelectAfterParen(_p)) {
                    Expect("(");
                    var inner = ParseSetExpr();
                    Expect(")");
                    var alias = ReadAlias();
                    return new RaSubquery(inner, alias);
                }
                Expect("(");
                var group = ParseFrom();
                Expect(")");
                return group;
            }
            var name = ReadQualifiedName();
            if (name == null) {
                throw new FormatException("테이블 이름을 못 읽었어요");
            }
            var a = ReadAlias();
            return new RaRelation(name, a);
        }

        private string ReadQualifiedName()
        {
            // Returning null for a clause word means "FROM WHERE ..." fails with the table-name
            // error instead of taking WHERE as a table.
            if (Peek(0).Kind != RaTokenKind.Word && Peek(0).Kind != RaTokenKind.QuotedName) {
                return null;
            }
            if (AliasStopWords.Contains(Peek(0).Text)) {
                return null;
            }
            string name = Peek(0).Text;
            _p++;
            // Dotted parts are joined only while a name follows each dot: "s.t" gives "s.t".
            while (Peek(0).IsSymbol(".") && (Peek(1).Kind == RaTokenKind.Word || Peek(1).Kind == RaTokenKind.QuotedName)) {
                name += "." + Peek(1).Text;
                _p += 2;
            }
            return name;
        }

        /// <summary>
        /// After AS any word or quoted name is taken, even a stop word. Without AS, the stop-word
        /// check keeps "FROM t WHERE ..." from reading WHERE as the alias of t.
        /// </summary>
        private string ReadAlias()
        {
            if (Peek(0).Is("AS")) {
                _p++;
                var t = Peek(0);
                if (t.Kind != RaTokenKind.Word && t.Kind != RaTokenKind.QuotedName) {
                    throw new FormatException("AS 뒤에 별칭이 없어요");
                }
                _p++;
                return t.Text;
            }
            var cand = Peek(0);
            if ((cand.Kind == RaTokenKind.Word || cand.Kind == RaTokenKind.QuotedName) && !AliasStopWords.Contains(cand.Text)) {
                _p++;
                return cand.Text;
            }
            return null;
        }

        // ---------- 조건 식 (깊이 0 위치에서만 AND/OR 을 본다) ----------

        private RaCondition ParseCondition(int from, int to)
        {
            // The CondParser is bounded to [from, to), and the whole range must be consumed;
            // leftover tokens throw.
            var p = new CondParser(_src, _t, from, to);
            var cond = p.ParseOr();
            if (!p.AtEnd) {
                throw new FormatException("조건을 끝까지 못 읽었어요");
            }
            return cond;
        }

        // ---------- 구간 탐색 ----------

        private int FindClauseEnd(int from, params string[] stops)
        {
            // A depth-0 ")" ends the clause, which lets a block inside parentheses stop at its own
            // closing parenthesis. When no stop word is found, the token count is returned.
            int depth = 0;
            for (int i = from; i < _t.Count; i++) {
                var tok = _t[i];
                if (tok.IsSymbol("(")) {
                    depth++;
                    continue;
                }
                if (tok.IsSymbol(")")) {
                    if (depth == 0) {
                        return i;
                    }
                    depth--;
                    continue;
                }
                if (depth != 0) {
                    continue;
                }
                foreach (var stop in stops) {
                    if (!tok.Is(stop)) {
                        continue;
                    }
                    if ((stop == "GROUP" || stop == "ORDER") && (i + 1 >= _t.Count || !_t[i + 1].Is("BY"))) {
                        continue;
                    }
                    return i;
                }
            }
            return _t.Count;
        }

        private int FindJoinConditionEnd(int from)
        {
            // LEFT, RIGHT and FULL end the ON range only when (OUTER) JOIN follows, so a call such
            // as LEFT(x, 2) inside the condition stays part of it.
            int depth = 0;
            for (int i = from; i < _t.Count; i++) {
                var tok = _t[i];
                if (tok.IsSymbol("(")) {
                    depth++;
                    continue;
                }
                if (tok.IsSymbol(")")) {
                    if (depth == 0) {
                        return i;
                    }
                    depth--;
                    continue;
                }
                if (depth != 0) {
                    continue;
                }
                if (tok.IsSymbol(",") || tok.Is("WHERE") || tok.Is("HAVING") || tok.Is("UNION") || tok.Is("INTERSECT") || tok.Is("MINUS") || tok.Is("EXCEPT")
                    || tok.Is("FETCH") || tok.Is("OFFSET") || ((tok.Is("GROUP") || tok.Is("ORDER")) && i + 1 < _t.Count && _t[i + 1].Is("BY"))
                    || tok.Is("JOIN") || tok.Is("INNER") || tok.Is("CROSS") || tok.Is("NATURAL")
                    || ((tok.Is("LEFT") || tok.Is("RIGHT") || tok.Is("FULL")) && FollowedByJoin(i))) {
                    return i;
                }
            }
            return _t.Count;
        }

        private bool FollowedByJoin(int i)
        {
            int j = i + 1;
            if (j < _t.Count && _t[j].Is("OUTER")) j++;
            return j < _t.Count && _t[j].Is("JOIN");
        }

        private int FindMatchingParen(int openIdx)
        {
            int depth = 0;
            // openIdx must point at a "(": depth becomes 1 there, and the index where it falls
            // back to 0 is the match.
            for (int i = openIdx; i < _t.Count; i++) {
                if (_t[i].IsSymbol("(")) {
                    depth++;
                }
                else if (_t[i].IsSymbol(")")) {
                    depth--;
                    if (depth == 0) {
                        return i;
                    }
                }
            }
            throw new FormatException("괄호가 안 닫혔어요");
        }

        /// <summary>
        /// Empty pieces are dropped: "a,,b" gives "a" and "b", and a trailing comma adds no empty
        /// last item.
        /// </summary>
        private List<string> SplitTopLevel(int from, int to)
        {
            var parts = new List<string>();
            int depth = 0;
            int start = from;
            for (int i = from; i < to; i++) {
                if (_t[i].IsSymbol("(")) {
                    depth++;
                }
                else if (_t[i].IsSymbol(")")) {
                    depth--;
                }
                else if (_t[i].IsSymbol(",") && depth == 0) {
                    parts.Add(Slice(start, i));
                    start = i + 1;
                }
            }
            if (start < to) {
                parts.Add(Slice(start, to));
            }
            return parts.Where(p => p.Length > 0).ToList();
        }

        /// <summary>
        /// Text is cut from the Start of the first token to the End of the last token, with End
        /// used as the offset just past that token, so quotes and inner spacing come from the
        /// source.
        /// </summary>
        private string Slice(int fromTok, int toTok)
        {
            if (fromTok >= toTok || fromTok >= _t.Count) {
                return string.Empty;
            }
            int start = _t[fromTok].Start;
            int endIdx = Math.Min(toTok, _t.Count) - 1;
            int end = _t[endIdx].End;
            return Normalize(_src.Substring(start, end - start));
        }

        private static string Normalize(string s)
        {
            // Split with a null separator splits on any whitespace, so tabs and newlines each
            // collapse to a single space.
            return string.Join(' ', s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    // ---------- 조건 식 파서 (주어진 구간 안에서만 분리를 판단) ----------

    private sealed class CondParser
    {
        /// <summary>
        /// Works on the same token list with its own cursor. _to is a hard bound: Peek returns an
        /// empty token there even when more tokens follow in the list.
        /// </summary>
        private readonly string _src;
        private readonly List<RaToken> _t;
        private readonly int _to;
        private int _p;

        public CondParser(string src, List<RaToken> tokens, int from, int to)
        {
            _src = src;
            _t = tokens;
            _to = to;
            _p = from;
        }

        public bool AtEnd => _p >= _to;

        private RaToken Peek(int off = 0) => _p + off < _to ? _t[_p + off] : new RaToken(RaTokenKind.Symbol, "", _src.Length, 0);

        /// <summary>
        /// AND binds tighter than OR: "a=1 OR b=2 AND c=3" gives Or[a=1, And[b=2, c=3]]. Chains
        /// stay flat, so "a AND b AND c" is one RaAnd with three parts.
        /// </summary>
        public RaCondition ParseOr()
        {
            var parts = new List<RaCondition> { ParseAnd() };
            while (!AtEnd && Peek().Is("OR")) {
                _p++;
                parts.Add(ParseAnd());
            }
            return parts.Count == 1 ? parts[0] : new RaOr(parts);
        }

        private RaCondition ParseAnd()
        {
            var parts = new List<RaCondition> { ParsePrimary() };
            while (!AtEnd && Peek().Is("AND")) {
                _p++;
                parts.Add(ParsePrimary());
            }
            return parts.Count == 1 ? parts[0] : new RaAnd(parts);
        }

        private RaCondition ParsePrimary()
        {
            // NOT becomes RaNot only in front of a parenthesized boolean group. "NOT a = 1" falls
            // through to ReadAtom and stays inside the atom text.
            if (Peek().Is("NOT") && Peek(1).IsSymbol("(") && GroupIsCondition(_p + 1)) {
                _p++;
                return new RaNot(ParsePrimary());
            }
            if (Peek().IsSymbol("(") && GroupIsCondition(_p)) {
                int close = MatchParen(_p);
                _p++;
                // A child CondParser bounded at the matching ")" must consume the whole group. The
                // outer cursor then jumps past the close.
                var inner = new CondParser(_src, _t, _p, close).ParseOrFull();
                _p = close + 1;
                return inner;
            }
            return ReadAtom();
        }

        private RaCondition ParseOrFull()
        {
            var cond = ParseOr();
            if (!AtEnd) {
                throw new FormatException("괄호 안 조건을 끝까지 못 읽었어요");
            }
            return cond;
        }

        /// <summary>
        /// A group counts as a condition only when it has a depth-0 AND or OR that does not belong
        /// to a BETWEEN, and no operator follows the ")". "(a BETWEEN 1 AND 2)" and "(a + b) = c"
        /// therefore stay atoms.
        /// </summary>
        private bool GroupIsCondition(int openIdx)
        {
            int close = MatchParen(openIdx);
            bool hasBoolOp = false;
            int depth = 0, between = 0;
            for (int i = openIdx + 1; i < close; i++) {
                if (_t[i].IsSymbol("(")) {
                    depth++;
                    continue;
                }
                if (_t[i].IsSymbol(")")) {
                    depth--;
                    continue;
                }
                if (depth != 0) {
                    continue;
                }
                if (_t[i].Is("BETWEEN")) {
                    between++;
                    continue;
                }
                if (_t[i].Is("AND") && between > 0) {
                    between--;
                    continue;
                }
                if (_t[i].Is("AND") || _t[i].Is("OR")) {
                    hasBoolOp = true;
                    break;
                }
            }
            if (!hasBoolOp) {
                return false;
            }
            if (close + 1 < _to) {
                var nx = _t[close + 1];
                bool operandish = nx.Kind == RaTokenKind.Symbol && nx.Text is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=" or "||" or "+" or "-" or "*" or "/";
                if (operandish || nx.Is("IS") || nx.Is("IN") || nx.Is("LIKE") || nx.Is("BETWEEN")) {
                    return false;
                }
            }
            return true;
        }

        private int MatchParen(int openIdx)
        {
            int depth = 0;
            // This search stops at _to, so a parenthesis that closes only outside the condition
            // range throws.
            for (int i = openIdx; i < _to; i++) {
                if (_t[i].IsSymbol("(")) {
                    depth++;
                }
                else if (_t[i].IsSymbol(")")) {
                    depth--;
                    if (depth == 0) {
                        return i;
                    }
                }
            }
            throw new FormatException("조건 괄호가 안 닫혔어요");
        }

        /// <summary>
        /// The atom runs up to the next depth-0 AND or OR that no BETWEEN claims, so "x IN (1, 2)
        /// AND y = 3" stops before AND. A dangling "a = 1 AND" reaches here with nothing left and
        /// throws.
        /// </summary>
        private RaCondition ReadAtom()
        {
            int start = _p;
            int depth = 0, between = 0;
            while (_p < _to) {
                var tok = _t[_p];
                if (tok.IsSymbol("(")) {
                    depth++;
                    _p++;
                    continue;
                }
                if (tok.IsSymbol(")")) {
                    depth--;
                    _p++;
                    continue;
                }
                if (depth == 0) {
                    if (tok.Is("BETWEEN")) {
                        between++;
                        _p++;
                        continue;
                    }
                    if (tok.Is("AND") && between > 0) {
                        between--;
                        _p++;
                        continue;
                    }
                    if (tok.Is("AND") || tok.Is("OR")) {
                        break;
                    }
                }
                _p++;
            }
            if (_p == start) {
                throw new FormatException("빈 조건이에요");
            }
            var seg = _t.GetRange(start, _p - start);
            int a = seg[0].Start, b = seg[seg.Count - 1].End;
            var text = string.Join(' ', _src.Substring(a, b - a).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            var key = RaTokenizer.CanonicalKey(seg);
            var rels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every word or quoted name directly followed by "." is recorded as a relation
            // reference: "e.dept_id = d.id" gives {e, d}, case-insensitively.
            for (int i = 0; i + 1 < seg.Count; i++) {
                if ((seg[i].Kind == RaTokenKind.Word || seg[i].Kind == RaTokenKind.QuotedName) && seg[i + 1].IsSymbol(".")) {
                    rels.Add(seg[i].Text);
                }
            }
            // hasSub is set by a SELECT token or by any word in VolatileWords.
            bool hasSub = seg.Any(x => x.Is("SELECT")) || seg.Any(x => x.Kind == RaTokenKind.Word && RaSqlParser.VolatileWords.Contains(x.Text));
            // trivial is true only when the canonical key equals one of these two exact strings.
            bool trivial = key == "1 = 1" || key == "( 1 = 1 )";
            return new RaAtom(text, key, rels, hasSub, trivial);
        }
    }
}
