/*
 * Turns PL/SQL source into a PlSqlObject by scanning tokens instead of building a syntax tree. The
 * nested Source class makes two working copies of the text: one without comments, and one with
 * comments and literals blanked. It tokenizes the blanked copy and precomputes line starts and
 * parenthesis pairs, and every other method reads through it by token index or character offset.
 * Parse first reads the structure that fits the object type; for packages this also yields member
 * offset ranges. It then runs three independent scans from one start token, for static table
 * accesses, dynamic SQL and subprogram calls. Each hit goes to the object and to the member whose
 * range holds its token, and accesses, calls and dependencies are then ordered by line.
 */
using System.Text;
using System.Text.RegularExpressions;
using MelraFen.Core.Text;

namespace MelraFen.Core.ObjectParser;

/// <summary>
/// PL/SQL 소스(프로시저·함수·패키지 명세/본문·트리거)를 읽어 <see cref="PlSqlObject"/> 로 만든다 —
/// 테이블 접근(SELECT/INSERT/UPDATE/DELETE/MERGE), 호출, 동적 SQL, 패키지 멤버, 파라미터, 선언.
/// </summary>
/// <remarks>
/// 문법 전체를 세우는 파서가 아니라 낱말 단위로 읽는 파서다. 주석과 문자열 리터럴은 먼저 공백으로 덮어
/// (<see cref="SqlScrub.Strip(string)"/>) 그 안의 낱말이 구조로 읽히지 않게 하고, 리터럴의 글은 같은 자리의
/// 주석만 지운 사본에서 꺼낸다. 블록의 끝은 BEGIN/IF/LOOP/CASE 와 END 의 짝으로 찾는다.
/// 문자열 리터럴 하나(또는 리터럴끼리의 연결)로 된 동적 SQL 은 그 안의 테이블까지 읽어 동적 접근으로 더한다.
/// </remarks>
public sealed class PlSqlParser
{
    /// <summary>
    /// Used by Collapse to fold every run of whitespace, line breaks included, into one space.
    /// </summary>
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    // One literal: '…' (with '' inside), or the alternative quoting q'[…]', q'{…}', q'(…)', q'<…>', q'!…!'.
    private const string Literal =
        @"'(?<s>(?:[^']|'')*)'|[qQ]'\[(?<q>.*?)\]'|[qQ]'\{(?<q>.*?)\}'|[qQ]'\((?<q>.*?)\)'|[qQ]'<(?<q>.*?)>'"
        + @"|[qQ]'(?<d>[^\s\[{(<])(?<q>.*?)\k<d>'";

    /// <summary>동적 SQL 문이 리터럴(또는 리터럴끼리 || 로 이은 것)뿐인지.</summary>
    private static readonly Regex LiteralOnly = new(
        @"^\s*(?:(?:" + Literal + @")\s*(?:\|\|\s*|$))+$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Matches each literal in turn once LiteralOnly has accepted the whole expression. Group s
    /// holds a classic literal's content with its quotes still doubled, and group q holds an
    /// alternative-quoted literal's content as written.
    /// </summary>
    private static readonly Regex LiteralPart = new(Literal, RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Fragment cuts longer statement text to this many characters and appends an ellipsis, so a
    /// fragment is at most 2001 characters long.
    /// </summary>
    private const int MaxFragmentChars = 2000;

    /// <summary>
    /// Names after a dot that are collection methods rather than subprograms, so arr.DELETE(3) or
    /// tab.EXTEND(1) is not reported as a call.
    /// </summary>
    private static readonly HashSet<string> CollectionMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "COUNT", "EXISTS", "DELETE", "EXTEND", "TRIM", "FIRST", "LAST", "NEXT", "PRIOR", "LIMIT",
    };

    // Words that end a FROM list or cannot be a table alias.
    private static readonly HashSet<string> ClauseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "GROUP", "ORDER", "HAVING", "CONNECT", "START", "UNION", "INTERSECT", "MINUS", "EXCEPT",
        "FETCH", "OFFSET", "FOR", "INTO", "WINDOW", "MODEL", "PIVOT", "UNPIVOT", "LEFT", "RIGHT", "FULL",
        "INNER", "CROSS", "NATURAL", "JOIN", "ON", "USING", "RETURNING", "RETURN", "LOG", "WHEN", "THEN",
        "LOOP", "SET", "PARTITION", "SAMPLE", "AS", "OUTER", "APPLY", "SELECT", "VALUES", "WITH", "IS",
        "BULK", "LIMIT", "END", "ELSE", "AND", "OR", "NOT", "IN",
    };

    // First words of statements that are not subprogram calls.
    private static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "ELSIF", "ELSE", "END", "LOOP", "WHILE", "FOR", "FORALL", "NULL", "RETURN", "RAISE", "EXIT",
        "CONTINUE", "GOTO", "COMMIT", "ROLLBACK", "SAVEPOINT", "SET", "OPEN", "FETCH", "CLOSE", "SELECT",
        "INSERT", "UPDATE", "DELETE", "MERGE", "WITH", "LOCK", "EXECUTE", "BEGIN", "DECLARE", "EXCEPTION",
        "WHEN", "CASE", "PIPE", "PRAGMA", "TYPE", "SUBTYPE", "CURSOR", "PROCEDURE", "FUNCTION", "PACKAGE",
        "CREATE", "ALTER", "DROP", "GRANT", "REVOKE", "TRUNCATE", "CALL", "RAISE_APPLICATION_ERROR",
        "TRIGGER", "BODY", "AUTHID", "ACCESSIBLE", "IS", "AS", "THEN",
    };

    /// <summary>
    /// Words that end a function's RETURN type in ReadHeader: for RETURN NUMBER DETERMINISTIC IS
    /// the type read is NUMBER.
    /// </summary>
    private static readonly HashSet<string> ReturnStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "IS", "AS", "DETERMINISTIC", "PIPELINED", "PARALLEL_ENABLE", "RESULT_CACHE", "AUTHID",
        "AGGREGATE", "ACCESSIBLE", "SHARING", "DEFAULT", "USING",
    };

    /// <summary>
    /// A null name or source is treated as empty. Structure is read before the scans because the
    /// member ranges it fills decide which member each later hit belongs to.
    /// </summary>
    public PlSqlObject Parse(string name, PlSqlObjectType type, string source)
    {
        var src = new Source(source ?? string.Empty);
        var obj = new PlSqlObject
        {
            Name = name ?? string.Empty,
            Type = type,
            SourceCode = source ?? string.Empty,
        };

        // Only ReadPackage fills this list. For triggers and standalone subprograms it stays
        // empty, so MemberAt returns null and every hit lands on the object alone.
        var members = new List<MemberRange>();
        // Token index where all three scans begin; it is 0 except for triggers.
        int scanFrom = 0;

        switch (type)
        {
            case PlSqlObjectType.Package:
            case PlSqlObjectType.PackageBody:
                ReadPackage(src, obj, members);
                break;
            case PlSqlObjectType.Trigger:
                // For CREATE TRIGGER hr.trg the owner is hr. Without a TRIGGER word the index is
                // -1 and the owner stays empty.
                obj.Owner = OwnerAfter(src, src.IndexOfWord(0, "TRIGGER"));
                // Scans start at the first DECLARE, BEGIN or COMPOUND token after TRIGGER. This
                // keeps words in the trigger header, such as the event and table, from being read
                // as accesses or calls.
                scanFrom = TriggerBodyStart(src);
                break;
            default:
                // Function reads the FUNCTION header; every other type, procedure included, reads
                // the PROCEDURE header.
                ReadStandalone(src, obj, type == PlSqlObjectType.Function ? "FUNCTION" : "PROCEDURE");
                break;
        }

        // Names come from every WITH clause in the whole source, so a CTE name hides a table of
        // that name in any statement, not only in its own.
        var cteNames = CollectCteNames(src);
        // Member names of this package, used below to tell internal calls from calls that leave
        // the object.
        var memberNames = new HashSet<string>(members.Select(m => m.Member.Name), StringComparer.OrdinalIgnoreCase);

        // Static table accesses.
        foreach (var (access, tokenIndex) in ReadTableAccesses(src, scanFrom, cteNames))
        {
            // Each static access carries the text of the statement around its name token.
            access.SqlFragment = Fragment(src, tokenIndex);
            obj.TableAccesses.Add(access);
            // The lookup uses the name token's start offset, so an access inside a member's range
            // is added to that member as well.
            MemberAt(members, src.Tokens[tokenIndex].Start)?.Member.TableAccesses.Add(access);
        }

        // Dynamic SQL, with the tables a literal statement names.
        foreach (var (dyn, tokenIndex) in ReadDynamicSql(src, scanFrom))
        {
            // Every EXECUTE IMMEDIATE or DBMS_SQL.PARSE site is recorded, whether or not its SQL
            // text could be read.
            obj.DynamicSqlAccesses.Add(dyn);
            var owner = MemberAt(members, src.Tokens[tokenIndex].Start)?.Member;
            // Inferred accesses exist only for all-literal statements. They are already flagged
            // dynamic and carry the line of the EXECUTE or DBMS_SQL word.
            foreach (var inferred in dyn.InferredAccesses)
            {
                obj.TableAccesses.Add(inferred);
                owner?.TableAccesses.Add(inferred);
            }
        }

        // Calls. Calls from one member to another of the same package stay on the members; the
        // object keeps the calls that leave it.
        foreach (var (call, tokenIndex) in ReadCalls(src, scanFrom))
        {
            MemberAt(members, src.Tokens[tokenIndex].Start)?.Member.ProcedureCalls.Add(call);
            // A call is internal only when it is unqualified and names a member. Inside a body
            // with members A and B, B(1); stays on A only. pkg.B(1); also goes to the object,
            // because its package name is not empty.
            bool internalCall = string.IsNullOrEmpty(call.PackageName) && memberNames.Contains(call.ProcedureName);
            if (!internalCall) obj.ProcedureCalls.Add(call);
        }

        // List.Sort is not stable, so entries on the same line may not keep the order in which the
        // scans found them.
        obj.TableAccesses.Sort((a, b) => a.LineNumber.CompareTo(b.LineNumber));
        obj.ProcedureCalls.Sort((a, b) => a.LineNumber.CompareTo(b.LineNumber));

        // Dependencies are the distinct table names followed by the call targets, compared without
        // case and stored upper-cased. A table and a call target with the same name are listed
        // once.
        var deps = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in obj.TableAccesses)
            if (seen.Add(t.TableName)) deps.Add(t.TableName.ToUpperInvariant());
        foreach (var c in obj.ProcedureCalls)
        {
            // A qualified call depends on its package and an unqualified one on the subprogram
            // itself, so calls to pkg.a and pkg.b add only PKG.
            var target = string.IsNullOrEmpty(c.PackageName) ? c.ProcedureName : c.PackageName;
            if (seen.Add(target)) deps.Add(target.ToUpperInvariant());
        }
        obj.Dependencies = deps;

        // Body members appear in source order; members built from a specification alone follow its
        // header order.
        obj.Members = members.Select(m => m.Member).ToList();
        return obj;
    }

    // ───────────────────────────── structure ─────────────────────────────

    private sealed record MemberRange(PlSqlMember Member, int StartOffset, int EndOffset);

    /// <summary>
    /// Linear search over ranges that are inclusive at both ends. The first range holding the
    /// offset wins, and null means the offset lies outside every member.
    /// </summary>
    private static MemberRange? MemberAt(List<MemberRange> members, int offset)
    {
        foreach (var m in members)
            if (offset >= m.StartOffset && offset <= m.EndOffset) return m;
        return null;
    }

    /// <summary>
    /// Only the owner and parameters of a standalone subprogram are stored; the return type
    /// ReadHeader finds is not kept on the object.
    /// </summary>
    private static void ReadStandalone(Source src, PlSqlObject obj, string keyword)
    {
        // Takes the first occurrence of the keyword anywhere in the tokens. It falls back to the
        // other keyword when the type and source disagree, and reads nothing when neither is
        // present.
        int k = src.IndexOfWord(0, keyword);
        if (k < 0) k = src.IndexOfWord(0, keyword == "FUNCTION" ? "PROCEDURE" : "FUNCTION");
        if (k < 0) return;
        var header = ReadHeader(src, k);
        obj.Owner = header.Owner;
        obj.Parameters = header.Parameters;
    }

    /// <summary>
    /// Handles a specification and a body in one source by visiting each PACKAGE word. The index
    /// jumps past each part read, so PACKAGE words inside that part are not taken as new headers.
    /// </summary>
    private static void ReadPackage(Source src, PlSqlObject obj, List<MemberRange> members)
    {
        var publicNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var specHeaders = new List<Header>();
        var specDeclarations = new List<PlSqlDeclaration>();
        bool hasBody = false;

        for (int k = src.IndexOfWord(0, "PACKAGE"); k >= 0; k = src.IndexOfWord(k + 1, "PACKAGE"))
        {
            // For PACKAGE BODY the name is two tokens on, for PACKAGE one; the owner comes from
            // the first part that names one.
            bool body = src.IsWord(k + 1, "BODY");
            int nameIdx = body ? k + 2 : k + 1;
            if (string.IsNullOrEmpty(obj.Owner)) obj.Owner = OwnerAfter(src, nameIdx - 1);
            // Looks for IS or AS at parenthesis depth zero before the next ';'. A PACKAGE word
            // without one, as in a statement that merely mentions it, is skipped.
            int isAs = src.NextWordAtDepth(nameIdx, "IS", "AS");
            if (isAs < 0) continue;

            if (!body)
            {
                // A specification holds declarations only, so its first END closes it.
                int end = src.IndexOfWord(isAs + 1, "END");
                // A specification ends at the first END after IS/AS; with no END it runs to the
                // last token.
                int stop = end < 0 ? src.Tokens.Count : end;
                // Statements splits at ';' outside parentheses, so a header's parameter list stays
                // in one statement with its keyword.
                foreach (var (first, last) in Statements(src, isAs + 1, stop))
                {
                    if (src.IsWord(first, "PROCEDURE") || src.IsWord(first, "FUNCTION"))
                    {
                        var h = ReadHeader(src, first);
                        // Public names are collected by name only, so every overload of a public
                        // name counts as public.
                        publicNames.Add(h.Name);
                        specHeaders.Add(h);
                    }
                    else if (ToDeclaration(src, first, last) is { } d)
                    {
                        specDeclarations.Add(d);
                    }
                }
                // The next PACKAGE search starts after the specification's END.
                k = stop;
                continue;
            }

            hasBody = true;
            // bodyEnd is the ';' after the body's final END. initBegin is the BEGIN of an
            // initialization section, or -1, and it bounds the part read for members and
            // declarations.
            var (bodyEnd, initBegin) = FindBlockEnd(src, isAs);
            int declStop = initBegin >= 0 ? initBegin : bodyEnd;
            int i = isAs + 1;
            while (i < declStop)
            {
                if (src.IsWord(i, "PROCEDURE") || src.IsWord(i, "FUNCTION"))
                {
                    var h = ReadHeader(src, i);
                    // A header that ends in ';' without IS or AS is a forward declaration and is
                    // skipped. Math.Max makes sure the index still moves forward.
                    if (h.IsAsIndex < 0)
                    {
                        i = Math.Max(h.EndIndex, i) + 1;   // forward declaration
                        continue;
                    }
                    // Local declarations are read between the member's IS/AS and its own BEGIN, or
                    // its end when it has no BEGIN.
                    var (end, begin) = FindBlockEnd(src, h.IsAsIndex);
                    var member = new PlSqlMember
                    {
                        Name = h.Name,
                        IsFunction = h.IsFunction,
                        ReturnType = h.ReturnType,
                        LineNumber = src.LineOf(src.Tokens[i].Start),
                        Parameters = h.Parameters,
                        LocalDeclarations = Declarations(src, h.IsAsIndex + 1, begin >= 0 ? begin : end),
                    };
                    // The range runs from the PROCEDURE or FUNCTION token to the end of the ';'
                    // after its END, clamped to the last token. Everything nested inside therefore
                    // belongs to this member.
                    members.Add(new MemberRange(member, src.Tokens[i].Start, src.Tokens[Math.Min(end, src.Tokens.Count - 1)].End));
                    i = end + 1;
                    continue;
                }

                // Any other statement in the declaration part runs to its ';', cut at declStop.
                // ToDeclaration keeps only variables, constants, cursors, types and exceptions.
                int semi = src.NextSymbol(i, ';');
                int last = semi < 0 ? declStop : Math.Min(semi, declStop);
                if (ToDeclaration(src, i, last) is { } d) obj.PackageDeclarations.Add(d);
                i = last + 1;
            }
            // The PACKAGE search continues after the body.
            k = bodyEnd;
        }

        // Public means declared in the specification. With only a specification at hand, its
        // declarations are the members.
        foreach (var m in members) m.Member.IsPublic = publicNames.Contains(m.Member.Name);
        // Specification declarations reach PackageDeclarations only when no body was read. With a
        // body, only the body's own declarations are listed.
        if (!hasBody)
        {
            foreach (var h in specHeaders)
            {
                var member = new PlSqlMember
                {
                    Name = h.Name,
                    IsFunction = h.IsFunction,
                    ReturnType = h.ReturnType,
                    LineNumber = h.Line,
                    IsPublic = true,
                    Parameters = h.Parameters,
                };
                // A specification-only member's range covers just its header, from the keyword to
                // its ';'.
                members.Add(new MemberRange(member, src.Tokens[h.StartIndex].Start, src.Tokens[Math.Min(h.EndIndex, src.Tokens.Count - 1)].End));
            }
            obj.PackageDeclarations.AddRange(specDeclarations);
        }
    }

    /// <summary>
    /// Returns the first DECLARE, BEGIN or COMPOUND token at or after TRIGGER. Without one, the
    /// scans start at TRIGGER itself, or at 0 when there is no TRIGGER word.
    /// </summary>
    private static int TriggerBodyStart(Source src)
    {
        int trigger = src.IndexOfWord(0, "TRIGGER");
        int from = trigger < 0 ? 0 : trigger;
        for (int k = from; k < src.Tokens.Count; k++)
            if (src.IsWord(k, "DECLARE") || src.IsWord(k, "BEGIN") || src.IsWord(k, "COMPOUND")) return k;
        return from;
    }

    /// <summary>
    /// keywordIndex is the token just before the name. Only a name.name pair yields an owner, in
    /// its original case with quotes removed; an unqualified name gives an empty owner.
    /// </summary>
    private static string OwnerAfter(Source src, int keywordIndex)
    {
        // "PACKAGE BODY "OWNER"."NAME"": the part before the dot is the owner.
        if (keywordIndex < 0) return string.Empty;
        int n = keywordIndex + 1;
        if (n + 2 < src.Tokens.Count && src.Tokens[n + 1].Text == "." && src.Tokens[n].IsName && src.Tokens[n + 2].IsName)
            return src.Tokens[n].Name;
        return string.Empty;
    }

    /// <summary>
    /// StartIndex is the PROCEDURE or FUNCTION token. IsAsIndex is the IS/AS token, or -1 for a
    /// declaration, and EndIndex is that IS/AS or the ';', clamped to the last token.
    /// </summary>
    private sealed record Header(
        string Name, string Owner, bool IsFunction, string ReturnType, int Line,
        List<PlSqlParameter> Parameters, int StartIndex, int IsAsIndex, int EndIndex);

    /// <summary>
    /// PROCEDURE/FUNCTION 머리: 이름, 파라미터, RETURN 형, 그리고 정의(IS/AS)인지 선언(;)인지.
    /// </summary>
    private static Header ReadHeader(Source src, int keywordIndex)
    {
        // Reads in header order: an optionally schema-qualified name, the parameter list, a RETURN
        // type for functions, then the first ';' or IS/AS outside parentheses. For FUNCTION f(a
        // NUMBER) RETURN NUMBER; the name is f, the return type NUMBER and IsAsIndex -1.
        var t = src.Tokens;
        bool isFunction = src.IsWord(keywordIndex, "FUNCTION");
        int i = keywordIndex + 1;
        string owner = string.Empty, name = string.Empty;
        int line = src.LineOf(t[keywordIndex].Start);
        if (i < t.Count && t[i].IsName)
        {
            name = t[i].Name;
            // The line is that of the name token when there is one, otherwise that of the keyword.
            line = src.LineOf(t[i].Start);
            // schema.name
            if (i + 2 < t.Count && t[i + 1].Text == "." && t[i + 2].IsName)
            {
                owner = name;
                name = t[i + 2].Name;
                i += 2;
            }
            i++;
        }

        var parameters = new List<PlSqlParameter>();
        if (i < t.Count && t[i].Text == "(")
        {
            int close = src.MatchingParen(i);
            parameters = ReadParameters(src, i, close);
            i = close + 1;
        }

        string returnType = string.Empty;
        if (isFunction && src.IsWord(i, "RETURN"))
        {
            int from = i + 1, to = from;
            while (to < t.Count && t[to].Text != ";" && !(t[to].IsWord && ReturnStopWords.Contains(t[to].Text))) to++;
            // Type text is taken by offsets from the comment-free copy, so RETURN VARCHAR2(100)
            // keeps its length.
            if (to > from) returnType = src.PlainText(t[from].Start, t[to - 1].End);
            i = to;
        }

        int isAs = -1, end = i;
        for (; end < t.Count; end++)
        {
            if (t[end].Text == ";") break;
            // Parentheses are skipped whole, so an IS or ';' inside them does not end the header.
            if (t[end].Text == "(") { end = src.MatchingParen(end); continue; }
            if (src.IsWord(end, "IS") || src.IsWord(end, "AS")) { isAs = end; break; }
        }
        return new Header(name, owner, isFunction, returnType, line, parameters, keywordIndex, isAs, Math.Min(end, t.Count - 1));
    }

    /// <summary>
    /// Splits the list at commas outside nested parentheses; reaching close ends the last
    /// parameter. (p_id IN OUT NUMBER, p_name VARCHAR2 DEFAULT 'X') gives p_id InOut NUMBER and
    /// p_name VARCHAR2 with default 'X'. A parameter with no mode keyword keeps the PlSqlParameter
    /// default direction.
    /// </summary>
    private static List<PlSqlParameter> ReadParameters(Source src, int open, int close)
    {
        var list = new List<PlSqlParameter>();
        var t = src.Tokens;
        int start = open + 1;
        for (int k = open + 1; k <= close && k < t.Count; k++)
        {
            if (t[k].Text == "(") { k = src.MatchingParen(k); continue; }
            if (t[k].Text != "," && k != close) continue;
            // An empty piece, as in (), or a piece that does not start with a name adds nothing.
            if (k > start && t[start].IsName)
            {
                var p = new PlSqlParameter
                {
                    Name = t[start].Name,
                    LineNumber = src.LineOf(t[start].Start),
                };
                int j = start + 1;
                if (src.IsWord(j, "IN") && src.IsWord(j + 1, "OUT")) { p.Direction = ParameterDirection.InOut; j += 2; }
                else if (src.IsWord(j, "IN")) { p.Direction = ParameterDirection.In; j++; }
                else if (src.IsWord(j, "OUT")) { p.Direction = ParameterDirection.Out; j++; }
                if (src.IsWord(j, "NOCOPY")) j++;
                int typeEnd = j;
                // The type ends at DEFAULT or := and skips nested parentheses, as in NUMBER(10,2).
                while (typeEnd < k && !src.IsWord(typeEnd, "DEFAULT") && t[typeEnd].Text != ":=")
                {
                    if (t[typeEnd].Text == "(") typeEnd = src.MatchingParen(typeEnd);
                    typeEnd++;
                }
                typeEnd = Math.Min(typeEnd, k);
                if (typeEnd > j) p.DataType = src.PlainText(t[j].Start, t[typeEnd - 1].End);
                // Taken by offsets: a literal default is blanked out of the token stream.
                if (typeEnd < k)
                    p.DefaultValue = src.PlainText(t[typeEnd].End, t[k].Start);
                list.Add(p);
            }
            // The next parameter starts after the comma.
            start = k + 1;
        }
        return list;
    }

    /// <summary>
    /// IS/AS(또는 DECLARE) 에서 시작한 블록의 끝 — 닫는 END 뒤의 ';' 낱말 번호와, 선언부를 닫은 BEGIN 의 번호(없으면 -1).
    /// </summary>
    private static (int End, int Begin) FindBlockEnd(Source src, int openIndex)
    {
        var t = src.Tokens;
        var stack = new Stack<char>();   // D = declare section, B = body, I = IF, L = LOOP, C = CASE
        stack.Push('D');
        int begin = -1;
        for (int k = openIndex + 1; k < t.Count; k++)
        {
            if (!t[k].IsWord) continue;
            string w = t[k].Text;
            bool afterEnd = src.IsWord(k - 1, "END");
            switch (w)
            {
                case "BEGIN":
                    if (stack.Peek() == 'D')
                    {
                        stack.Pop();
                        stack.Push('B');
                        // A count of 1 after the swap means this BEGIN closes the outermost
                        // declaration section, the only one reported.
                        if (stack.Count == 1 && begin < 0) begin = k;
                    }
                    else stack.Push('B');
                    break;
                case "DECLARE":
                    stack.Push('D');
                    break;
                case "PROCEDURE":
                case "FUNCTION":
                    // Handles a nested subprogram header in a declaration section. A definition
                    // pushes its own declaration frame and jumps to its IS/AS; a forward
                    // declaration jumps to its ';'.
                    if (stack.Peek() == 'D')
                    {
                        var h = ReadHeader(src, k);
                        if (h.IsAsIndex >= 0) { stack.Push('D'); k = h.IsAsIndex; }
                        else k = h.EndIndex;
                    }
                    break;
                case "IF":
                    // The IF in END IF does not open a new block.
                    if (!afterEnd) stack.Push('I');
                    break;
                case "LOOP":
                    if (!afterEnd) stack.Push('L');
                    break;
                case "CASE":
                    if (!afterEnd) stack.Push('C');
                    break;
                case "END":
                {
                    // END closes the frame named by the word after it. A bare END closes a CASE
                    // expression when one is on top of the stack, otherwise a body.
                    char closes = src.IsWord(k + 1, "IF") ? 'I'
                        : src.IsWord(k + 1, "LOOP") ? 'L'
                        : src.IsWord(k + 1, "CASE") ? 'C'
                        : stack.Peek() == 'C' ? 'C' : 'B';
                    // Consumes the IF, LOOP or CASE after END so it is not read again as an
                    // opener.
                    if (closes != 'B' && src.IsWord(k + 1, closes == 'I' ? "IF" : closes == 'L' ? "LOOP" : "CASE")) k++;
                    // Pop to the matching frame; a stray END pops one frame.
                    if (stack.Contains(closes))
                        while (stack.Count > 0 && stack.Pop() != closes) { }
                    else if (stack.Count > 0)
                        stack.Pop();
                    // An empty stack means the outermost block is closed; End is the next ';', or
                    // the last token when there is none.
                    if (stack.Count == 0)
                    {
                        int semi = src.NextSymbol(k, ';');
                        return (semi < 0 ? t.Count - 1 : semi, begin);
                    }
                    break;
                }
            }
        }
        // An unclosed block takes the whole rest of the source.
        return (t.Count - 1, begin);
    }

    /// <summary>[from, to) 를 ';' 로 나눈 문장들(처음·마지막 낱말 번호, 마지막은 ';' 자리 또는 to).</summary>
    private static IEnumerable<(int First, int Last)> Statements(Source src, int from, int to)
    {
        // Parentheses are skipped, clamped to to - 1 so an unclosed one cannot carry past the
        // range. Empty pieces between consecutive ';' are dropped, and a trailing piece without
        // ';' ends at to, which ToDeclaration treats as exclusive.
        int start = from;
        for (int k = from; k < to; k++)
        {
            if (src.Tokens[k].Text == "(") { k = Math.Min(src.MatchingParen(k), to - 1); continue; }
            if (src.Tokens[k].Text != ";") continue;
            if (k > start) yield return (start, k);
            start = k + 1;
        }
        if (start < to) yield return (start, to);
    }

    private static List<PlSqlDeclaration> Declarations(Source src, int from, int to)
    {
        // Reads a subprogram's declaration part, from inclusive to to exclusive, one statement at
        // a time.
        var list = new List<PlSqlDeclaration>();
        int i = from;
        while (i < to)
        {
            if (src.IsWord(i, "PROCEDURE") || src.IsWord(i, "FUNCTION"))
            {
                // Nested subprograms are skipped whole.
                var h = ReadHeader(src, i);
                // A nested subprogram is skipped to the ';' of a forward declaration, or past the
                // END of a definition.
                i = h.IsAsIndex < 0 ? h.EndIndex + 1 : FindBlockEnd(src, h.IsAsIndex).End + 1;
                continue;
            }
            int semi = src.NextSymbol(i, ';');
            // A statement with no ';' before to is cut at to.
            int last = semi < 0 || semi > to ? to : semi;
            if (ToDeclaration(src, i, last) is { } d) list.Add(d);
            i = last + 1;
        }
        return list;
    }

    /// <summary>선언문 한 개를 읽는다 — 변수·상수·커서·형·예외가 아니면 null.</summary>
    private static PlSqlDeclaration? ToDeclaration(Source src, int first, int last)
    {
        // last is exclusive. c_max CONSTANT NUMBER(5) := 10 gives a Constant of type NUMBER(5),
        // and e_bad EXCEPTION gives an Exception. A statement whose first token is not a name
        // gives null.
        var t = src.Tokens;
        if (first >= last || first >= t.Count || !t[first].IsName) return null;
        // Quoted names carry no keyword meaning, so their head is empty.
        string head = t[first].IsWord ? t[first].Text : string.Empty;
        int line = src.LineOf(t[first].Start);

        // For CURSOR c RETURN emp%ROWTYPE IS … the type is the text between RETURN and IS; without
        // RETURN it is empty.
        if (head is "CURSOR" && first + 1 < last && t[first + 1].IsName)
        {
            int ret = -1;
            for (int k = first + 2; k < last; k++)
            {
                if (src.IsWord(k, "IS")) break;
                if (src.IsWord(k, "RETURN")) { ret = k; break; }
            }
            string type = string.Empty;
            if (ret >= 0)
            {
                int stop = src.NextWordAtDepth(ret + 1, "IS");
                if (stop < 0 || stop > last) stop = last;
                if (stop > ret + 1) type = src.PlainText(t[ret + 1].Start, t[stop - 1].End);
            }
            return new PlSqlDeclaration { Name = t[first + 1].Name, Kind = PlSqlDeclKind.Cursor, DataType = type, LineNumber = src.LineOf(t[first + 1].Start) };
        }
        // For TYPE t IS TABLE OF NUMBER the type is TABLE OF NUMBER, everything after IS up to the
        // statement end.
        if (head is "TYPE" or "SUBTYPE" && first + 1 < last && t[first + 1].IsName)
        {
            int isIdx = src.NextWordAtDepth(first + 2, "IS");
            string type = isIdx >= 0 && isIdx + 1 < last ? src.PlainText(t[isIdx + 1].Start, t[last - 1].End) : string.Empty;
            return new PlSqlDeclaration { Name = t[first + 1].Name, Kind = PlSqlDeclKind.Type, DataType = type, LineNumber = src.LineOf(t[first + 1].Start) };
        }
        if (t[first].IsWord && StatementWords.Contains(head)) return null;
        if (first + 1 >= last) return null;

        if (src.IsWord(first + 1, "EXCEPTION"))
            return new PlSqlDeclaration { Name = t[first].Name, Kind = PlSqlDeclKind.Exception, DataType = "EXCEPTION", LineNumber = line };

        bool constant = src.IsWord(first + 1, "CONSTANT");
        int typeFrom = constant ? first + 2 : first + 1;
        // A name is needed where the type begins, so an assignment such as x := 1 is not a
        // declaration.
        if (typeFrom >= last || !t[typeFrom].IsName) return null;
        // The type stops at :=, DEFAULT or NOT, so NUMBER NOT NULL := 0 gives NUMBER.
        int typeTo = typeFrom;
        while (typeTo < last && t[typeTo].Text != ":=" && !src.IsWord(typeTo, "DEFAULT") && !src.IsWord(typeTo, "NOT"))
        {
            if (t[typeTo].Text == "(") typeTo = src.MatchingParen(typeTo);
            typeTo++;
        }
        typeTo = Math.Min(typeTo, last);
        return new PlSqlDeclaration
        {
            Name = t[first].Name,
            Kind = constant ? PlSqlDeclKind.Constant : PlSqlDeclKind.Variable,
            DataType = typeTo > typeFrom ? src.PlainText(t[typeFrom].Start, t[typeTo - 1].End) : string.Empty,
            LineNumber = line,
        };
    }

    // ───────────────────────────── table accesses ─────────────────────────────

    private static HashSet<string> CollectCteNames(Source src)
    {
        // For every WITH, reads name [(columns)] AS ( … ) items separated by commas; the first
        // item not of that shape ends the list. In WITH a AS (…), b (x) AS (…) SELECT both a and b
        // are collected.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var t = src.Tokens;
        for (int k = 0; k < t.Count; k++)
        {
            if (!src.IsWord(k, "WITH")) continue;
            int i = k + 1;
            while (i < t.Count && t[i].IsName)
            {
                int j = i + 1;
                if (j < t.Count && t[j].Text == "(") j = src.MatchingParen(j) + 1;   // column list
                // A WITH not followed by a name and AS (, as in START WITH x = 1, adds nothing.
                if (!src.IsWord(j, "AS") || j + 1 >= t.Count || t[j + 1].Text != "(") break;
                names.Add(t[i].Name);
                int close = src.MatchingParen(j + 1);
                if (close + 1 < t.Count && t[close + 1].Text == ",") i = close + 2;
                else break;
            }
        }
        return names;
    }

    private static IEnumerable<(TableAccess Access, int TokenIndex)> ReadTableAccesses(
        Source src, int from, HashSet<string> cteNames)
    {
        // Yields each access with the index of its name token, which Parse uses for the member
        // lookup and for Fragment.
        var t = src.Tokens;
        for (int k = from; k < t.Count; k++)
        {
            if (!t[k].IsWord) continue;
            switch (t[k].Text)
            {
                case "FROM":
                {
                    // The DELETE case already reads DELETE FROM t, so its FROM is not counted
                    // twice.
                    if (src.IsWord(k - 1, "DELETE")) break;
                    // FROM inside a function call (EXTRACT(YEAR FROM d), TRIM(x FROM s)) names no table.
                    int open = src.EnclosingParen(k);
                    // A FROM inside parentheses counts only when the parenthesis opens a subquery
                    // with SELECT or WITH; a top-level FROM always counts.
                    if (open >= 0 && !(src.IsWord(open + 1, "SELECT") || src.IsWord(open + 1, "WITH"))) break;
                    foreach (var hit in TableList(src, k + 1, TableAccessType.Select, cteNames)) yield return hit;
                    break;
                }
                case "JOIN":
                    // Only a plain name after JOIN is taken. For JOIN ( … ), the inline view's own
                    // FROM is read separately.
                    if (Name(src, k + 1, cteNames) is { } joined) yield return (New(src, joined, TableAccessType.Select), k + 1);
                    break;
                case "INSERT":
                {
                    // INSERT INTO t (a, b) may have a column list after the name. For INSERT ALL
                    // or FIRST, each INTO before the source SELECT or ';' adds an insert.
                    if (src.IsWord(k + 1, "INTO"))
                    {
                        if (Name(src, k + 2, cteNames, columnListMayFollow: true) is { } into) yield return (New(src, into, TableAccessType.Insert), k + 2);
                    }
                    else if (src.IsWord(k + 1, "ALL") || src.IsWord(k + 1, "FIRST"))
                    {
                        // Multi-table insert: every INTO up to the source query.
                        for (int j = k + 2; j < t.Count && t[j].Text != ";" && !src.IsWord(j, "SELECT"); j++)
                            if (src.IsWord(j, "INTO") && Name(src, j + 1, cteNames, columnListMayFollow: true) is { } each)
                                yield return (New(src, each, TableAccessType.Insert), j + 1);
                    }
                    break;
                }
                case "UPDATE":
                {
                    // FOR UPDATE locks; "THEN UPDATE SET" is MERGE's branch; ".UPDATE" would be a method.
                    if (src.IsWord(k - 1, "FOR") || src.IsWord(k + 1, "SET")
                        || (k > 0 && t[k - 1].Text == ".")) break;
                    if (Name(src, k + 1, cteNames) is { } upd) yield return (New(src, upd, TableAccessType.Update), k + 1);
                    break;
                }
                case "DELETE":
                {
                    // Neither a method call x.DELETE nor the DELETE WHERE clause of a MERGE branch
                    // names a table.
                    if ((k > 0 && t[k - 1].Text == ".") || src.IsWord(k + 1, "WHERE")) break;
                    int n = src.IsWord(k + 1, "FROM") ? k + 2 : k + 1;
                    if (Name(src, n, cteNames) is { } del) yield return (New(src, del, TableAccessType.Delete), n);
                    break;
                }
                case "MERGE":
                {
                    if (!src.IsWord(k + 1, "INTO")) break;
                    if (Name(src, k + 2, cteNames) is { } target) yield return (New(src, target, TableAccessType.Merge), k + 2);
                    // The USING source is found at depth zero before the ';'. A subquery there
                    // gives no name, and its FROM is read on its own.
                    int usingIdx = src.NextWordAtDepth(k + 2, "USING");
                    if (usingIdx > 0 && Name(src, usingIdx + 1, cteNames) is { } usingSource)
                        yield return (New(src, usingSource, TableAccessType.Select), usingIdx + 1);
                    break;
                }
                // TRUNCATE TABLE is recorded as a Delete.
                case "TRUNCATE":
                    if (src.IsWord(k + 1, "TABLE") && Name(src, k + 2, cteNames) is { } trunc)
                        yield return (New(src, trunc, TableAccessType.Delete), k + 2);
                    break;
            }
        }
    }

    /// <summary>
    /// The line comes from the name token, not from the statement keyword.
    /// </summary>
    private static TableAccess New(Source src, (string Name, int Index) name, TableAccessType type)
        => new() { TableName = name.Name, AccessType = type, LineNumber = src.LineOf(src.Tokens[name.Index].Start) };

    /// <summary>FROM 뒤 쉼표 목록의 테이블들. 인라인 뷰·TABLE(…) 은 건너뛴다(안의 FROM 이 따로 읽힌다).</summary>
    private static IEnumerable<(TableAccess, int)> TableList(Source src, int i, TableAccessType type, HashSet<string> cteNames)
    {
        // Reads the comma list after FROM. A parenthesized or TABLE(…) item is skipped, and a name
        // directly followed by ( is taken as a function call and not recorded. FROM emp e, dept d
        // WHERE yields emp and dept, and the list ends at WHERE.
        var t = src.Tokens;
        while (i < t.Count)
        {
            if (t[i].Text == "(")
            {
                i = src.MatchingParen(i) + 1;
            }
            else if (src.IsWord(i, "LATERAL") || src.IsWord(i, "ONLY"))
            {
                // LATERAL and ONLY are prefixes; the item follows them.
                i++;
                continue;
            }
            else if (src.IsWord(i, "TABLE") && i + 1 < t.Count && t[i + 1].Text == "(")
            {
                i = src.MatchingParen(i + 1) + 1;
            }
            else if (ReadQualified(src, i, out var name, out var next))
            {
                if (!(next < t.Count && t[next].Text == "(") && !IsIgnoredTable(name, cteNames))
                    yield return (New(src, (name, i), type), i);
                i = next;
            }
            else yield break;

            // Optional alias, then a comma continues the list.
            if (src.IsWord(i, "AS")) i++;
            // An alias is any following name that is not a clause word. A JOIN, WHERE or ';' after
            // the item ends the list, and JOIN is then read by its own case.
            if (i < t.Count && t[i].IsName && !(t[i].IsWord && ClauseWords.Contains(t[i].Text))) i++;
            if (i < t.Count && t[i].Text == ",") { i++; continue; }
            yield break;
        }
    }

    private static (string Name, int Index)? Name(Source src, int i, HashSet<string> cteNames, bool columnListMayFollow = false)
    {
        // Reads one table name at i for the single-name cases. A parenthesis, a clause or
        // statement word, DUAL or a CTE name gives null.
        if (i >= src.Tokens.Count || src.Tokens[i].Text == "(") return null;
        if (!ReadQualified(src, i, out var name, out var next)) return null;
        // INSERT INTO t (a, b) names its columns; elsewhere a name before "(" is a function.
        if (!columnListMayFollow && next < src.Tokens.Count && src.Tokens[next].Text == "(") return null;
        if (IsIgnoredTable(name, cteNames)) return null;
        return (name, i);
    }

    /// <summary>
    /// Compares the whole name as read, so only an unqualified DUAL or CTE name matches.
    /// </summary>
    private static bool IsIgnoredTable(string name, HashSet<string> cteNames)
        => name.Equals("DUAL", StringComparison.OrdinalIgnoreCase) || cteNames.Contains(name);

    /// <summary>schema.table@dblink 꼴의 이름. 따옴표는 떼고 글자 그대로 둔다.</summary>
    private static bool ReadQualified(Source src, int i, out string name, out int next)
    {
        var t = src.Tokens;
        name = string.Empty;
        next = i;
        if (i >= t.Count || !t[i].IsName) return false;
        // A clause or statement word cannot start a name, so keywords such as SELECT or WHERE are
        // never read as tables.
        if (t[i].IsWord && (ClauseWords.Contains(t[i].Text) || StatementWords.Contains(t[i].Text))) return false;
        var sb = new StringBuilder(t[i].Name);
        int k = i + 1;
        while (k + 1 < t.Count && t[k].Text == "." && t[k + 1].IsName)
        {
            sb.Append('.').Append(t[k + 1].Name);
            k += 2;
        }
        if (k + 1 < t.Count && t[k].Text == "@" && t[k + 1].IsName)
        {
            sb.Append('@').Append(t[k + 1].Name);
            k += 2;
            while (k + 1 < t.Count && t[k].Text == "." && t[k + 1].IsName)
            {
                sb.Append('.').Append(t[k + 1].Name);
                k += 2;
            }
        }
        name = sb.ToString();
        next = k;
        return true;
    }

    /// <summary>
    /// 접근이 든 SQL 문 한 개 — 앞 문장 경계 뒤의 첫 SQL 낱말부터 ';'(괄호 안이면 그 괄호의 끝)까지, 공백은 한 칸으로.
    /// </summary>
    private static string Fragment(Source src, int tokenIndex)
    {
        // For IF x THEN UPDATE emp SET a = 1; END IF; the walk back stops at THEN and the start is
        // UPDATE. The end is the token before ';', giving UPDATE emp SET a = 1.
        var t = src.Tokens;
        int s = tokenIndex;
        while (s > 0)
        {
            var prev = t[s - 1];
            // Walks back to the previous statement boundary. IS stops the walk after CURSOR c IS,
            // so a cursor's query starts at its SELECT.
            if (prev.Text == ";" || (prev.IsWord && prev.Text is "BEGIN" or "THEN" or "ELSE" or "LOOP" or "DECLARE" or "IS")) break;
            s--;
        }
        int start = -1;
        for (int k = s; k <= tokenIndex; k++)
        {
            if (t[k].IsWord && t[k].Text is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "WITH" or "TRUNCATE")
            {
                start = k;
                break;
            }
        }
        // When no SQL verb lies between the boundary and the name, the fragment starts at the
        // boundary.
        if (start < 0) start = s;

        // Inside parentheses the fragment ends just before the closing ), so a subquery's access
        // gets the subquery text rather than the whole statement.
        int open = src.EnclosingParen(start);
        int end;
        if (open >= 0) end = src.MatchingParen(open) - 1;
        else
        {
            end = src.NextSymbol(start, ';');
            end = end < 0 ? t.Count - 1 : end - 1;
        }
        if (end < start) end = start;
        // Text comes from the comment-free copy, so literals appear in the fragment.
        var text = src.PlainText(t[start].Start, t[end].End);
        return text.Length > MaxFragmentChars ? text[..MaxFragmentChars] + "…" : text;
    }

    // ───────────────────────────── dynamic SQL ─────────────────────────────

    private IEnumerable<(DynamicSqlAccess Access, int TokenIndex)> ReadDynamicSql(Source src, int from)
    {
        // Finds EXECUTE IMMEDIATE and DBMS_SQL.PARSE sites and passes the character range of their
        // SQL expression to Dynamic. The range is marked by offsets, not tokens, because literals
        // leave no tokens in the blanked copy.
        var t = src.Tokens;
        for (int k = from; k < t.Count; k++)
        {
            if (src.IsWord(k, "EXECUTE") && src.IsWord(k + 1, "IMMEDIATE"))
            {
                int exprFrom = k + 2, exprTo = exprFrom;
                // The expression ends at ';', or at INTO, USING, RETURNING, RETURN or BULK outside
                // parentheses.
                while (exprTo < t.Count && t[exprTo].Text != ";"
                       && !(t[exprTo].IsWord && t[exprTo].Text is "INTO" or "USING" or "RETURNING" or "RETURN" or "BULK"))
                {
                    if (t[exprTo].Text == "(") exprTo = src.MatchingParen(exprTo);
                    exprTo++;
                }
                int startOffset = t[k + 1].End;
                int endOffset = exprTo < t.Count ? t[exprTo].Start : src.Plain.Length;
                yield return (Dynamic(src, DynamicSqlType.ExecuteImmediate, startOffset, endOffset, k), k);
                // Resumes after the expression; the loop's increment lands on the stopping token.
                k = Math.Max(k, exprTo - 1);
            }
            else if (src.IsWord(k, "DBMS_SQL") && k + 3 < t.Count && t[k + 1].Text == "." && src.IsWord(k + 2, "PARSE")
                     && t[k + 3].Text == "(")
            {
                // DBMS_SQL.PARSE(cursor, statement, language): the second argument.
                int close = src.MatchingParen(k + 3);
                // comma2 defaults to the closing parenthesis, so a two-argument call takes
                // everything after the first comma.
                int comma1 = -1, comma2 = close;
                for (int j = k + 4; j < close; j++)
                {
                    if (t[j].Text == "(") { j = src.MatchingParen(j); continue; }
                    if (t[j].Text != ",") continue;
                    if (comma1 < 0) comma1 = j;
                    else { comma2 = j; break; }
                }
                // With no comma there is no statement argument to read.
                if (comma1 < 0) continue;
                yield return (Dynamic(src, DynamicSqlType.DbmsSql, t[comma1].End, t[comma2].Start, k), k);
            }
        }
    }

    private DynamicSqlAccess Dynamic(Source src, DynamicSqlType kind, int startOffset, int endOffset, int keywordIndex)
    {
        // Math.Max turns a reversed range into empty text.
        var raw = src.Plain[startOffset..Math.Max(startOffset, endOffset)].Trim();
        int line = src.LineOf(src.Tokens[keywordIndex].Start);
        var access = new DynamicSqlAccess { DynType = kind, LineNumber = line };
        // An expression made only of literals and || is read as SQL. For 'DELETE FROM ' || 'emp'
        // the text is DELETE FROM emp, and one inferred Delete access on emp is added. An
        // expression with any variable gets IsLiteral false and no inferred accesses.
        if (raw.Length > 0 && LiteralOnly.IsMatch(raw))
        {
            // Doubled quotes inside a classic literal are undone; alternative-quoted content is
            // taken as written.
            var sql = new StringBuilder();
            foreach (Match m in LiteralPart.Matches(raw))
                sql.Append(m.Groups["s"].Success ? m.Groups["s"].Value.Replace("''", "'") : m.Groups["q"].Value);
            var text = sql.ToString();
            access.IsLiteral = true;
            access.SqlFragment = Collapse(text);
            // The statement inside the literal is read like source text; its tables are dynamic
            // accesses on the EXECUTE line.
            var inner = new Source(text);
            // The inner text becomes a new Source, so its CTE names and token indexes are its own.
            var cte = CollectCteNames(inner);
            foreach (var (found, _) in ReadTableAccesses(inner, 0, cte))
            {
                found.IsDynamic = true;
                found.LineNumber = line;
                found.SqlFragment = access.SqlFragment;
                access.InferredAccesses.Add(found);
            }
        }
        else
        {
            access.IsLiteral = false;
            access.SqlFragment = Collapse(raw);
        }
        return access;
    }

    // ───────────────────────────── calls ─────────────────────────────

    private static IEnumerable<(ProcedureCall Call, int TokenIndex)> ReadCalls(Source src, int from)
    {
        // Makes two passes over the same tokens. taken records name tokens already reported, so
        // the statement-level pass does not repeat a call the qualified pass found.
        var t = src.Tokens;
        var taken = new HashSet<int>();

        // Qualified calls anywhere: pkg.proc( … ) or schema.pkg.proc( … ).
        for (int k = from; k + 3 < t.Count; k++)
        {
            if (!t[k].IsName || t[k + 1].Text != "." || !t[k + 2].IsName) continue;
            // Skips a name that is the tail of a longer dotted name, a bind variable, an attribute
            // after % or a db link part.
            if (k > 0 && (t[k - 1].Text is "." or ":" or "%" or "@")) continue;
            // A subprogram's own name in its header, or a table with a column list, is no call.
            if (k > 0 && t[k - 1].IsWord && t[k - 1].Text is "PROCEDURE" or "FUNCTION" or "PACKAGE" or "BODY"
                    or "TRIGGER" or "TYPE" or "INTO" or "UPDATE" or "FROM" or "JOIN" or "TABLE" or "ON") continue;
            int last = k + 2;
            string pkg = t[k].Name, proc = t[k + 2].Name;
            // With three parts, schema.pkg.proc, the package is the middle part and the schema is
            // dropped.
            if (last + 2 < t.Count && t[last + 1].Text == "." && t[last + 2].IsName)
            {
                pkg = t[k + 2].Name;
                proc = t[last + 2].Name;
                last += 2;
            }
            // Only a dotted name followed by ( counts as a call here; a parameterless pkg.proc; is
            // left to the second pass.
            if (last + 1 >= t.Count || t[last + 1].Text != "(") continue;
            if (CollectionMethods.Contains(proc)) continue;
            if (taken.Add(k))
                yield return (new ProcedureCall { PackageName = pkg, ProcedureName = proc, LineNumber = src.LineOf(t[k].Start) }, k);
            // Skips the parts just read so that a.b.c( is not read again as b.c(.
            k = last;
        }

        // Statement-level calls: name; or name(…); or pkg.proc; at the start of a statement.
        for (int k = Math.Max(1, from); k < t.Count; k++)
        {
            var prev = t[k - 1];
            // A statement starts after ';' or after BEGIN, THEN, ELSE or LOOP.
            bool statementStart = prev.Text == ";"
                || (prev.IsWord && prev.Text is "BEGIN" or "THEN" or "ELSE" or "LOOP");
            if (!statementStart || !t[k].IsName) continue;
            if (t[k].IsWord && StatementWords.Contains(t[k].Text)) continue;
            if (taken.Contains(k)) continue;

            string pkg = string.Empty, proc = t[k].Name;
            int last = k;
            if (k + 2 < t.Count && t[k + 1].Text == "." && t[k + 2].IsName)
            {
                pkg = t[k].Name;
                proc = t[k + 2].Name;
                last = k + 2;
                if (last + 2 < t.Count && t[last + 1].Text == "." && t[last + 2].IsName)
                {
                    pkg = t[k + 2].Name;
                    proc = t[last + 2].Name;
                    last += 2;
                }
            }
            if (last + 1 >= t.Count) continue;
            var after = t[last + 1];
            // For name(…) the token after the matching ) decides: :=, . or ( means an element
            // assignment or an expression, not a call. Any token other than ( or ';' after the
            // name, such as := in x := 1, also means no call.
            if (after.Text == "(")
            {
                // arr(i) := v is an assignment, not a call.
                int close = src.MatchingParen(last + 1);
                if (close + 1 < t.Count && t[close + 1].Text is ":=" or "." or "(") continue;
            }
            else if (after.Text != ";") continue;
            // A bare collection method name is not skipped here; only a qualified one, such as
            // arr.DELETE;, is.
            if (CollectionMethods.Contains(proc) && pkg.Length > 0) continue;
            taken.Add(k);
            yield return (new ProcedureCall { PackageName = pkg, ProcedureName = proc, LineNumber = src.LineOf(t[k].Start) }, k);
        }
    }

    private static string Collapse(string s) => Spaces.Replace(s, " ").Trim();

    // ───────────────────────────── source & tokens ─────────────────────────────

    private readonly record struct Token(int Start, int End, string Text, bool IsWord, bool IsQuoted)
    {
        /// <summary>
        /// Words and quoted identifiers are names; numbers and symbols are not. A quoted identifier
        /// is never IsWord, so keyword tests never match it.
        /// </summary>
        public bool IsName => IsWord || IsQuoted;

        /// <summary>이름 글자(따옴표 이름은 따옴표를 뗀 그대로, 아니면 원문 대소문자).</summary>
        public string Name { get; init; } = string.Empty;
    }

    /// <summary>
    /// Holds three views of one text that share character offsets: the original, Plain and Masked.
    /// </summary>
    private sealed class Source
    {
        public Source(string text)
        {
            Plain = SqlScrub.StripComments(text);
            // Tokens come from the masked copy, so nothing inside comments or literals becomes a
            // token. Their word text is read from the original at the same offsets.
            Masked = SqlScrub.Strip(text);
            // Both copies keep every offset; a mismatch would only come from unbalanced input.
            if (Plain.Length != Masked.Length) Plain = Masked;
            Tokens = Tokenize(Masked, text);
            // Offset of the first character of each line, for LineOf.
            LineStarts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n') LineStarts.Add(i + 1);
            // Parenthesis pairs and enclosing parentheses are computed once here, so MatchingParen
            // and EnclosingParen are array lookups.
            Parents = ComputeParents(Tokens, out Matches);
        }

        /// <summary>주석만 지운 사본(리터럴 보존).</summary>
        public string Plain { get; }

        /// <summary>주석과 리터럴을 공백으로 덮은 사본.</summary>
        public string Masked { get; }

        public List<Token> Tokens { get; }

        private List<int> LineStarts { get; }

        private readonly int[] Parents;

        private readonly int[] Matches;

        public int LineOf(int offset)
        {
            int idx = LineStarts.BinarySearch(offset);
            return idx >= 0 ? idx + 1 : ~idx;
        }

        /// <summary>
        /// Bounds-checked, so callers may test k - 1 or k + 1 freely. upper must be in upper case,
        /// because word Text is upper-cased.
        /// </summary>
        public bool IsWord(int i, string upper) => i >= 0 && i < Tokens.Count && Tokens[i].IsWord && Tokens[i].Text == upper;

        public int IndexOfWord(int from, string upper)
        {
            for (int i = Math.Max(0, from); i < Tokens.Count; i++)
                if (Tokens[i].IsWord && Tokens[i].Text == upper) return i;
            return -1;
        }

        /// <summary>다음 낱말(괄호 밖, ';' 전) 중 주어진 것 — 없으면 -1.</summary>
        public int NextWordAtDepth(int from, params string[] words)
        {
            // Stops with -1 at the first ';' outside parentheses, so the search stays within the
            // current statement.
            for (int i = Math.Max(0, from); i < Tokens.Count; i++)
            {
                if (Tokens[i].Text == ";") return -1;
                if (Tokens[i].Text == "(") { i = MatchingParen(i); continue; }
                if (Tokens[i].IsWord && Array.IndexOf(words, Tokens[i].Text) >= 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Unlike NextWordAtDepth, this search ignores parentheses and statement ends.
        /// </summary>
        public int NextSymbol(int from, char symbol)
        {
            var s = symbol.ToString();
            for (int i = Math.Max(0, from); i < Tokens.Count; i++)
                if (Tokens[i].Text == s) return i;
            return -1;
        }

        /// <summary>'(' 의 짝 ')' — 짝이 없으면 마지막 낱말.</summary>
        public int MatchingParen(int open)
            => open >= 0 && open < Matches.Length && Matches[open] >= 0 ? Matches[open] : Tokens.Count - 1;

        /// <summary>이 낱말을 감싼 가장 안쪽 '(' — 없으면 -1.</summary>
        public int EnclosingParen(int i) => i >= 0 && i < Parents.Length ? Parents[i] : -1;

        /// <summary>
        /// Offsets index the comment-free copy and are clamped to its length; the result has its
        /// whitespace collapsed.
        /// </summary>
        public string PlainText(int start, int end)
            => end <= start ? string.Empty : Collapse(Plain[start..Math.Min(end, Plain.Length)]);

        /// <summary>
        /// Each token's parent is the innermost ( open before it. A ( gets the parent outside it,
        /// and a ) the parent of its pair. An unmatched ( keeps -1 in matches, so MatchingParen
        /// returns the last token for it.
        /// </summary>
        private static int[] ComputeParents(List<Token> tokens, out int[] matches)
        {
            var parents = new int[tokens.Count];
            matches = new int[tokens.Count];
            Array.Fill(matches, -1);
            var stack = new Stack<int>();
            for (int i = 0; i < tokens.Count; i++)
            {
                parents[i] = stack.Count > 0 ? stack.Peek() : -1;
                var text = tokens[i].Text;
                if (text == "(") stack.Push(i);
                else if (text == ")" && stack.Count > 0)
                {
                    int open = stack.Pop();
                    matches[open] = i;
                    parents[i] = stack.Count > 0 ? stack.Peek() : -1;
                }
                // Parentheses never span statements; an unbalanced one is dropped at ';'.
                else if (text == ";") stack.Clear();
            }
            return parents;
        }

        /// <summary>
        /// Words start with a letter or _ and go on with letters, digits, _, $ or #; their Text is
        /// upper case and their Name the original. Numbers may hold letters and dots but stop
        /// before .., so 1..10 gives 1, .. and 10. Quoted identifiers run to the next " or to the
        /// end. The listed two-character operators stay whole, and any other character is its own
        /// token.
        /// </summary>
        private static List<Token> Tokenize(string masked, string original)
        {
            var list = new List<Token>(masked.Length / 4);
            int i = 0;
            while (i < masked.Length)
            {
                char c = masked[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (char.IsLetter(c) || c == '_')
                {
                    int s = i;
                    while (i < masked.Length && (char.IsLetterOrDigit(masked[i]) || masked[i] is '_' or '$' or '#')) i++;
                    var word = original.Substring(s, i - s);
                    list.Add(new Token(s, i, word.ToUpperInvariant(), true, false) { Name = word });
                    continue;
                }
                if (char.IsDigit(c))
                {
                    int s = i;
                    while (i < masked.Length && (char.IsLetterOrDigit(masked[i]) || masked[i] == '.')
                           && !(masked[i] == '.' && i + 1 < masked.Length && masked[i + 1] == '.')) i++;
                    list.Add(new Token(s, i, masked.Substring(s, i - s), false, false) { Name = string.Empty });
                    continue;
                }
                if (c == '"')
                {
                    int s = i;
                    int close = masked.IndexOf('"', i + 1);
                    i = close < 0 ? masked.Length : close + 1;
                    // The inner text comes from the original; an unterminated quote takes the rest
                    // of the text.
                    var inner = original.Substring(s + 1, Math.Max(0, i - s - 2));
                    list.Add(new Token(s, i, "\"" + inner + "\"", false, true) { Name = inner });
                    continue;
                }
                if (i + 1 < masked.Length)
                {
                    var two = masked.Substring(i, 2);
                    if (two is ":=" or "=>" or ".." or "||" or "<>" or "!=" or "<=" or ">=")
                    {
                        list.Add(new Token(i, i + 2, two, false, false) { Name = string.Empty });
                        i += 2;
                        continue;
                    }
                }
                list.Add(new Token(i, i + 1, c.ToString(), false, false) { Name = string.Empty });
                i++;
            }
            return list;
        }
    }
}
