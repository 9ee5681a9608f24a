using System.Text;
using System.Text.RegularExpressions;

namespace MelraFen.Core.ObjectParser;

/// <summary>
/// PL/SQL 소스(DBMS_METADATA DDL 또는 ALL_SOURCE 본문)를 읽어 <see cref="PlSqlObject"/> 로 만든다 —
/// 테이블 접근(SELECT/INSERT/UPDATE/DELETE/MERGE), 프로시저 호출, 동적 SQL, 파라미터, 패키지 멤버와 선언.
/// 문법 전체를 따르지 않는 낱말 단위 해석이라, 주석과 문자열 안은 보지 않고(동적 SQL 의 문자열만 따로 읽는다)
/// 줄 번호는 원문 기준 1부터다.
/// </summary>
public sealed class PlSqlParser
{
    private static readonly Regex TokenRx = new(
        @"""[^""]+""(?:\s*\.\s*(?:""[^""]+""|[A-Za-z_][\w$#]*))*(?:@[\w$#.]+)?" +
        @"|[A-Za-z_][\w$#]*(?:\s*\.\s*(?:""[^""]+""|[A-Za-z_][\w$#]*))*(?:@[\w$#.]+)?" +
        @"|:=|=>|[(),;]",
        RegexOptions.Compiled);

    private static readonly Regex HeaderRx = new(
        @"\bCREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:NON)?EDITIONABLE\s+)?(PROCEDURE|FUNCTION|PACKAGE\s+BODY|PACKAGE|TRIGGER)\s+((?:""[^""]+""|[A-Za-z_][\w$#]*)(?:\s*\.\s*(?:""[^""]+""|[A-Za-z_][\w$#]*))?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MemberRx = new(
        @"\b(PROCEDURE|FUNCTION)\s+(""[^""]+""|[A-Za-z_][\w$#]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ExecuteImmediateRx = new(
        @"\bEXECUTE\s+IMMEDIATE\s+(.+?)(?=\s*(?:;|\bINTO\b|\bUSING\b|\bRETURNING\b|\bBULK\b))",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex DbmsSqlParseRx = new(
        @"\bDBMS_SQL\s*\.\s*PARSE\s*\(\s*[^,]+,\s*(.+?)\s*,",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex SingleLiteralRx = new(@"^'((?:[^']|'')*)'$", RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>테이블 이름 자리에 와도 테이블이 아닌 낱말(절 키워드, DUAL).</summary>
    private static readonly HashSet<string> NotTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "DUAL", "SELECT", "WHERE", "GROUP", "ORDER", "HAVING", "CONNECT", "START", "UNION", "MINUS", "INTERSECT",
        "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "NATURAL", "OUTER", "ON", "USING", "INTO", "FOR",
        "WHEN", "RETURNING", "RETURN", "LOOP", "FETCH", "OFFSET", "MODEL", "PIVOT", "UNPIVOT", "SAMPLE",
        "PARTITION", "SET", "VALUES", "AS", "TABLE", "LATERAL", "WITH", "THEN", "ELSE", "END", "AND", "OR", "NOT",
        "IS", "IN", "OF", "BEGIN", "DECLARE", "EXCEPTION", "LIMIT", "BULK", "COLLECT",
    };

    /// <summary>문장 맨 앞에 와도 프로시저 호출이 아닌 낱말.</summary>
    private static readonly HashSet<string> NotCalls = new(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "ELSIF", "ELSE", "END", "WHILE", "FOR", "LOOP", "RETURN", "NULL", "RAISE", "COMMIT", "ROLLBACK",
        "SAVEPOINT", "EXIT", "CONTINUE", "CLOSE", "OPEN", "FETCH", "GOTO", "SELECT", "INSERT", "UPDATE", "DELETE",
        "MERGE", "EXECUTE", "BEGIN", "DECLARE", "CASE", "WHEN", "THEN", "PRAGMA", "SET", "LOCK", "WITH", "FORALL",
        "EXCEPTION", "CURSOR", "TYPE", "SUBTYPE", "PROCEDURE", "FUNCTION", "PACKAGE", "CREATE", "ALTER", "DROP",
        "TRUNCATE", "GRANT", "REVOKE", "IS", "AS", "OTHERS", "PIPE", "DBMS_SQL", "RAISE_APPLICATION_ERROR",
    };

    /// <summary>이 낱말 다음은 새 문장이 시작되는 자리다.</summary>
    private static readonly HashSet<string> StatementOpeners = new(StringComparer.OrdinalIgnoreCase)
    {
        "BEGIN", "THEN", "ELSE", "LOOP", "EXCEPTION", "IS", "AS", "DECLARE",
    };

    /// <summary>원문을 읽어 PL/SQL 오브젝트로 만든다. 원문이 비면 이름과 종류만 채운다.</summary>
    public PlSqlObject Parse(string name, PlSqlObjectType type, string? source)
    {
        var text = source ?? string.Empty;
        var obj = new PlSqlObject { Name = name ?? string.Empty, Type = type, SourceCode = text };
        if (text.Length == 0)
            return obj;

        var withStrings = MaskComments(text);
        var code = MaskStrings(withStrings);
        var lineStarts = LineStarts(text);
        var tokens = Tokenize(code);

        // 머리글 — 소유자와 오브젝트 범위(패키지 명세·본문).
        var headers = HeaderRx.Matches(code).Cast<Match>().ToList();
        foreach (var h in headers)
        {
            var parts = SplitName(h.Groups[2].Value);
            if (parts.Count == 2 && obj.Owner.Length == 0)
                obj.Owner = parts[0];
        }

        // 테이블 접근과 호출 — 원문 위치를 함께 둬서 멤버마다 나눌 수 있게 한다.
        var accesses = ScanTableAccesses(tokens, text, lineStarts, isDynamic: false);
        var calls = ScanCalls(tokens, lineStarts);
        obj.TableAccesses.AddRange(accesses.Select(a => a.Access));
        obj.ProcedureCalls.AddRange(calls.Select(c => c.Call));

        // 동적 SQL — 문자열이 살아 있는 글에서 읽는다.
        foreach (var dyn in ScanDynamicSql(code, withStrings, lineStarts))
        {
            obj.DynamicSqlAccesses.Add(dyn);
            obj.TableAccesses.AddRange(dyn.InferredAccesses);
        }

        if (type is PlSqlObjectType.Package or PlSqlObjectType.PackageBody)
        {
            ParsePackage(obj, code, text, headers, tokens, accesses, calls, lineStarts);
        }
        else if (type is PlSqlObjectType.Procedure or PlSqlObjectType.Function)
        {
            var header = headers.FirstOrDefault();
            int from = header?.Index + header?.Length ?? 0;
            obj.Parameters.AddRange(ParseParameters(code, text, from, lineStarts, out _));
        }

        obj.Dependencies.AddRange(obj.TableAccesses.Select(a => a.TableName)
            .Concat(obj.ProcedureCalls.Select(c => string.IsNullOrEmpty(c.PackageName) ? c.ProcedureName : c.PackageName))
            .Where(d => !string.IsNullOrWhiteSpace(d) && !string.Equals(d, obj.Name, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return obj;
    }

    // ───────────── 패키지 ─────────────

    private void ParsePackage(PlSqlObject obj, string code, string text, List<Match> headers, List<Token> tokens,
        List<(TableAccess Access, int Position)> accesses, List<(ProcedureCall Call, int Position)> calls, int[] lineStarts)
    {
        // 명세와 본문의 범위. 본문 머리글이 없으면 전체가 한쪽(종류가 정한다)이다.
        var bodyHeader = headers.FirstOrDefault(h => h.Groups[1].Value.Contains("BODY", StringComparison.OrdinalIgnoreCase));
        var specHeader = headers.FirstOrDefault(h => !h.Groups[1].Value.Contains("BODY", StringComparison.OrdinalIgnoreCase));
        int bodyStart = bodyHeader?.Index ?? (obj.Type == PlSqlObjectType.PackageBody ? 0 : code.Length);
        int specStart = specHeader?.Index ?? 0;
        int specEnd = bodyHeader is not null && bodyHeader.Index > specStart ? bodyHeader.Index : code.Length;
        if (specHeader is null && obj.Type == PlSqlObjectType.PackageBody)
            specEnd = 0;

        var found = MemberRx.Matches(code).Cast<Match>()
            .Where(m => !IsInsideHeader(m, headers))
            .ToList();

        var specMembers = new List<(PlSqlMember Member, int Position)>();
        var bodyMembers = new List<(PlSqlMember Member, int Position, int End)>();
        for (int i = 0; i < found.Count; i++)
        {
            var m = found[i];
            var member = new PlSqlMember
            {
                Name = Unquote(m.Groups[2].Value),
                IsFunction = m.Groups[1].Value.Equals("FUNCTION", StringComparison.OrdinalIgnoreCase),
                LineNumber = LineOf(lineStarts, m.Index),
            };
            member.Parameters.AddRange(ParseParameters(code, text, m.Index + m.Length, lineStarts, out int afterParams));
            if (member.IsFunction)
            {
                var ret = Regex.Match(code[afterParams..], @"^\s*RETURN\s+([\w$#.%""]+(?:\s*\(\s*\d+(?:\s*,\s*\d+)?\s*\))?)", RegexOptions.IgnoreCase);
                if (ret.Success)
                    member.ReturnType = ret.Groups[1].Value.Trim();
            }

            bool inSpec = m.Index >= specStart && m.Index < specEnd;
            // 명세에 있거나 본문 안의 정의다. 정의는 다음 멤버 머리까지(또는 본문 끝까지)를 자기 범위로 갖는다.
            bool isDefinition = !inSpec && IsDefinition(code, afterParams);
            if (inSpec)
            {
                specMembers.Add((member, m.Index));
            }
            else if (isDefinition && m.Index >= bodyStart)
            {
                int end = i + 1 < found.Count ? found[i + 1].Index : code.Length;
                bodyMembers.Add((member, m.Index, end));
            }
        }

        foreach (var (member, position, end) in bodyMembers)
        {
            member.IsPublic = specMembers.Any(s => SameSignature(s.Member, member));
            member.TableAccesses.AddRange(accesses.Where(a => a.Position >= position && a.Position < end).Select(a => a.Access));
            member.ProcedureCalls.AddRange(calls.Where(c => c.Position >= position && c.Position < end).Select(c => c.Call));
            member.LocalDeclarations.AddRange(ParseLocalDeclarations(code, position, end, lineStarts));
            obj.Members.Add(member);
        }
        // 본문 정의가 없는 명세 멤버(명세만 읽었을 때)는 명세 선언으로 싣는다.
        foreach (var (member, _) in specMembers)
        {
            if (bodyMembers.Any(b => SameSignature(b.Member, member)))
                continue;
            member.IsPublic = true;
            obj.Members.Add(member);
        }

        // 패키지 수준 선언 — 머리글의 IS/AS 에서 첫 멤버 머리까지.
        foreach (var header in new[] { specHeader, bodyHeader })
        {
            if (header is null)
                continue;
            var isAs = Regex.Match(code[(header.Index + header.Length)..], @"\b(IS|AS)\b", RegexOptions.IgnoreCase);
            if (!isAs.Success)
                continue;
            int start = header.Index + header.Length + isAs.Index + isAs.Length;
            int stop = found.Select(f => f.Index).Where(ix => ix > start).DefaultIfEmpty(code.Length).Min();
            int bodyBegin = IndexOfWord(code, "BEGIN", start);
            if (bodyBegin >= 0 && bodyBegin < stop)
                stop = bodyBegin;
            if (header == specHeader && bodyHeader is not null && bodyHeader.Index > start && bodyHeader.Index < stop)
                stop = bodyHeader.Index;
            obj.PackageDeclarations.AddRange(ParseDeclarations(code, start, stop, lineStarts));
        }
    }

    private static bool IsInsideHeader(Match member, List<Match> headers)
        => headers.Any(h => member.Index >= h.Index && member.Index < h.Index + h.Length);

    private static bool SameSignature(PlSqlMember a, PlSqlMember b)
        => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
           && a.IsFunction == b.IsFunction
           && a.Parameters.Count == b.Parameters.Count;

    /// <summary>파라미터(와 RETURN) 다음에 IS/AS 가 오면 정의, ';' 가 오면 선언이다.</summary>
    private static bool IsDefinition(string code, int afterParams)
    {
        var m = Regex.Match(code[afterParams..], @"\b(IS|AS)\b|;", RegexOptions.IgnoreCase);
        return m.Success && m.Value != ";";
    }

    private static IEnumerable<PlSqlDeclaration> ParseLocalDeclarations(string code, int memberStart, int memberEnd, int[] lineStarts)
    {
        var isAs = Regex.Match(code[memberStart..memberEnd], @"\b(IS|AS)\b", RegexOptions.IgnoreCase);
        if (!isAs.Success)
            return Array.Empty<PlSqlDeclaration>();
        int start = memberStart + isAs.Index + isAs.Length;
        int begin = IndexOfWord(code, "BEGIN", start);
        int stop = begin >= 0 && begin < memberEnd ? begin : memberEnd;
        return ParseDeclarations(code, start, stop, lineStarts);
    }

    /// <summary>선언부(';' 로 끝나는 항목들)를 변수·상수·커서·타입·예외로 읽는다.</summary>
    private static List<PlSqlDeclaration> ParseDeclarations(string code, int start, int stop, int[] lineStarts)
    {
        var result = new List<PlSqlDeclaration>();
        if (stop <= start)
            return result;
        int pos = start;
        foreach (var raw in code[start..stop].Split(';'))
        {
            int itemStart = pos;
            pos += raw.Length + 1;
            var item = raw.Trim();
            if (item.Length == 0)
                continue;
            int lead = itemStart + (raw.Length - raw.TrimStart().Length);
            var words = Regex.Split(item, @"\s+");
            var first = words[0];
            if (first.Equals("PRAGMA", StringComparison.OrdinalIgnoreCase)
                || first.Equals("PROCEDURE", StringComparison.OrdinalIgnoreCase)
                || first.Equals("FUNCTION", StringComparison.OrdinalIgnoreCase)
                || first.Equals("END", StringComparison.OrdinalIgnoreCase))
                continue;

            var decl = new PlSqlDeclaration { LineNumber = LineOf(lineStarts, lead) };
            if ((first.Equals("CURSOR", StringComparison.OrdinalIgnoreCase)
                 || first.Equals("TYPE", StringComparison.OrdinalIgnoreCase)
                 || first.Equals("SUBTYPE", StringComparison.OrdinalIgnoreCase)) && words.Length > 1)
            {
                decl.Kind = first.Equals("CURSOR", StringComparison.OrdinalIgnoreCase) ? PlSqlDeclKind.Cursor : PlSqlDeclKind.Type;
                var nameMatch = Regex.Match(words[1], @"^[A-Za-z_""][\w$#""]*");
                decl.Name = Unquote(nameMatch.Success ? nameMatch.Value : words[1]);
                decl.DataType = first.ToUpperInvariant();
            }
            else if (words.Length >= 2 && words[1].Equals("EXCEPTION", StringComparison.OrdinalIgnoreCase))
            {
                decl.Kind = PlSqlDeclKind.Exception;
                decl.Name = Unquote(first);
                decl.DataType = "EXCEPTION";
            }
            else if (words.Length >= 2 && Regex.IsMatch(first, @"^(""[^""]+""|[A-Za-z_][\w$#]*)$"))
            {
                bool constant = words[1].Equals("CONSTANT", StringComparison.OrdinalIgnoreCase);
                decl.Kind = constant ? PlSqlDeclKind.Constant : PlSqlDeclKind.Variable;
                decl.Name = Unquote(first);
                var typeText = item[first.Length..].Trim();
                if (constant)
                    typeText = typeText["CONSTANT".Length..].Trim();
                var cut = Regex.Match(typeText, @"(:=|\bDEFAULT\b|\bNOT\s+NULL\b)", RegexOptions.IgnoreCase);
                decl.DataType = Regex.Replace(cut.Success ? typeText[..cut.Index] : typeText, @"\s+", " ").Trim();
            }
            else
            {
                continue;
            }
            result.Add(decl);
        }
        return result;
    }

    // ───────────── 파라미터 ─────────────

    /// <summary>
    /// <paramref name="from"/> 다음의 첫 괄호를 파라미터 목록으로 읽는다(IS/AS/RETURN/';' 가 먼저 오면 파라미터 없음).
    /// <paramref name="after"/> 는 괄호 다음 위치(괄호가 없으면 <paramref name="from"/>).
    /// </summary>
    private static List<PlSqlParameter> ParseParameters(string code, string text, int from, int[] lineStarts, out int after)
    {
        after = from;
        var result = new List<PlSqlParameter>();
        int i = from;
        while (i < code.Length && char.IsWhiteSpace(code[i]))
            i++;
        if (i >= code.Length || code[i] != '(')
            return result;

        int depth = 0;
        int itemStart = i + 1;
        for (int j = i; j < code.Length; j++)
        {
            char c = code[j];
            if (c == '(') depth++;
            else if (c == ')' || (c == ',' && depth == 1))
            {
                if (c == ')') depth--;
                if (depth == 0 || c == ',')
                {
                    var p = ParseParameter(code[itemStart..j], LineOf(lineStarts, itemStart));
                    if (p is not null)
                        result.Add(p);
                    itemStart = j + 1;
                }
                if (depth == 0)
                {
                    after = j + 1;
                    break;
                }
            }
        }
        return result;
    }

    private static PlSqlParameter? ParseParameter(string raw, int line)
    {
        var item = Regex.Replace(raw, @"\s+", " ").Trim();
        if (item.Length == 0)
            return null;
        var m = Regex.Match(item,
            @"^(""[^""]+""|[A-Za-z_][\w$#]*)\s+(?:(IN\s+OUT|IN|OUT)\s+)?(?:NOCOPY\s+)?(.+?)(?:\s*(?::=|\bDEFAULT\b)\s*(.+))?$",
            RegexOptions.IgnoreCase);
        if (!m.Success)
            return null;
        var mode = m.Groups[2].Value.ToUpperInvariant().Replace(" ", "");
        return new PlSqlParameter
        {
            Name = Unquote(m.Groups[1].Value),
            Direction = mode switch
            {
                "INOUT" => ParameterDirection.InOut,
                "OUT" => ParameterDirection.Out,
                _ => ParameterDirection.In,
            },
            DataType = m.Groups[3].Value.Trim(),
            DefaultValue = m.Groups[4].Success ? m.Groups[4].Value.Trim() : string.Empty,
            LineNumber = line,
        };
    }

    // ───────────── 테이블 접근 ─────────────

    private static List<(TableAccess Access, int Position)> ScanTableAccesses(List<Token> tokens, string text, int[] lineStarts, bool isDynamic)
    {
        var result = new List<(TableAccess, int)>();
        var parenOwners = new Stack<string>();
        int statementStart = 0;
        string previous = string.Empty;

        void Add(int nameIndex, TableAccessType type, int anchor)
        {
            var nameToken = tokens[nameIndex];
            var table = TableName(nameToken.Text);
            if (table.Length == 0 || NotTables.Contains(table))
                return;
            result.Add((new TableAccess
            {
                TableName = table,
                AccessType = type,
                LineNumber = LineOf(lineStarts, nameToken.Index),
                IsDynamic = isDynamic,
                SqlFragment = Fragment(text, tokens, anchor, nameIndex),
            }, nameToken.Index));
        }

        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            var word = t.Text;
            if (word == "(")
            {
                parenOwners.Push(previous);
            }
            else if (word == ")")
            {
                if (parenOwners.Count > 0) parenOwners.Pop();
            }
            else if (word == ";")
            {
                statementStart = t.Index + 1;
                parenOwners.Clear();
            }
            else if (StatementOpeners.Contains(word))
            {
                statementStart = t.Index + t.Length;
            }
            else if (Is(word, "INSERT") && Is(At(tokens, i + 1), "INTO") && IsName(At(tokens, i + 2)))
            {
                Add(i + 2, TableAccessType.Insert, t.Index);
                i += 2;
            }
            else if (Is(word, "UPDATE") && !Is(previous, "FOR") && !Is(previous, "OR") && !Is(previous, "BEFORE")
                     && !Is(previous, "AFTER") && IsName(At(tokens, i + 1))
                     && !IsAny(At(tokens, i + 1), "ON", "OR", "OF") && !IsAny(At(tokens, i + 2), "ON", "OR"))
            {
                Add(i + 1, TableAccessType.Update, t.Index);
                i += 1;
            }
            else if (Is(word, "DELETE") && !Is(previous, "OR") && !Is(previous, "BEFORE") && !Is(previous, "AFTER"))
            {
                int n = Is(At(tokens, i + 1), "FROM") ? i + 2 : i + 1;
                if (IsName(At(tokens, n)) && !IsAny(At(tokens, n), "ON", "OR", "OF"))
                {
                    Add(n, TableAccessType.Delete, t.Index);
                    i = n;
                }
            }
            else if (Is(word, "MERGE") && Is(At(tokens, i + 1), "INTO") && IsName(At(tokens, i + 2)))
            {
                Add(i + 2, TableAccessType.Merge, t.Index);
                i += 2;
            }
            else if (Is(word, "USING") && IsName(At(tokens, i + 1)) && IsMergeStatement(tokens, i, statementStart))
            {
                Add(i + 1, TableAccessType.Select, statementStart);
            }
            else if (Is(word, "JOIN") && IsName(At(tokens, i + 1)))
            {
                Add(i + 1, TableAccessType.Select, statementStart);
            }
            else if (Is(word, "FROM"))
            {
                // EXTRACT(YEAR FROM d) · TRIM(x FROM s) 의 FROM 은 테이블 목록이 아니다.
                if (parenOwners.Count > 0 && IsAny(parenOwners.Peek(), "EXTRACT", "TRIM", "SUBSTRING"))
                {
                    previous = word;
                    continue;
                }
                // FROM a x, b y, (subquery) z — 쉼표로 이어진 목록을 읽는다.
                int n = i + 1;
                while (n < tokens.Count)
                {
                    var item = tokens[n];
                    if (item.Text == "(")
                    {
                        // 괄호 안(인라인 뷰)은 바깥 스캔이 따로 읽는다 — 여기서는 건너뛰기만 한다.
                        break;
                    }
                    if (!IsName(item) || NotTables.Contains(item.Text))
                        break;
                    Add(n, TableAccessType.Select, statementStart);
                    n++;
                    // 별칭(AS 포함)
                    if (Is(At(tokens, n), "AS")) n++;
                    if (IsName(At(tokens, n)) && !NotTables.Contains(tokens[n].Text)) n++;
                    if (At(tokens, n) == ",") n++;
                    else break;
                }
            }
            previous = word;
        }
        return result;
    }

    private static bool IsMergeStatement(List<Token> tokens, int usingIndex, int statementStart)
    {
        for (int k = usingIndex - 1; k >= 0 && tokens[k].Index >= statementStart; k--)
        {
            if (Is(tokens[k].Text, "MERGE"))
                return true;
        }
        return false;
    }

    /// <summary>접근이 든 문장 글 — 문장 머리(앞 ';' 나 블록 낱말 뒤)부터 다음 ';'(또는 LOOP/THEN)까지, 공백은 하나로.</summary>
    private static string Fragment(string text, List<Token> tokens, int anchor, int nameIndex)
    {
        int end = text.Length;
        for (int k = nameIndex + 1; k < tokens.Count; k++)
        {
            var t = tokens[k];
            if (t.Text == ";" || Is(t.Text, "LOOP") || Is(t.Text, "THEN"))
            {
                end = t.Index;
                break;
            }
        }
        int start = Math.Clamp(anchor, 0, text.Length);
        if (end < start)
            end = start;
        var fragment = Regex.Replace(text[start..end], @"\s+", " ").Trim();
        return fragment.Length > 2000 ? fragment[..2000] : fragment;
    }

    // ───────────── 호출 ─────────────

    private static List<(ProcedureCall Call, int Position)> ScanCalls(List<Token> tokens, int[] lineStarts)
    {
        var result = new List<(ProcedureCall, int)>();
        string previous = ";";
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            bool atStatementStart = previous == ";" || StatementOpeners.Contains(previous);
            bool afterAssign = previous == ":=";
            if (IsName(t) && (atStatementStart || afterAssign))
            {
                var parts = SplitName(t.Text);
                var next = At(tokens, i + 1);
                bool isCall = atStatementStart
                    ? (next == "(" || next == ";") && !NotCalls.Contains(parts[0])
                    // 식 안의 호출은 패키지 함수(점이 있는 이름)만 — 내장 함수(NVL, TO_CHAR …)와 섞이지 않게.
                    : next == "(" && parts.Count >= 2;
                if (isCall && next == "(" && atStatementStart)
                {
                    // v_tab(i) := … 처럼 괄호 뒤에 := 가 오면 컬렉션 대입이지 호출이 아니다.
                    int close = MatchingParen(tokens, i + 1);
                    if (close > 0 && At(tokens, close + 1) == ":=")
                        isCall = false;
                }
                if (isCall)
                {
                    result.Add((new ProcedureCall
                    {
                        PackageName = parts.Count >= 2 ? parts[^2] : string.Empty,
                        ProcedureName = parts[^1],
                        LineNumber = LineOf(lineStarts, t.Index),
                    }, t.Index));
                }
            }
            previous = t.Text;
        }
        return result;
    }

    private static int MatchingParen(List<Token> tokens, int open)
    {
        int depth = 0;
        for (int k = open; k < tokens.Count; k++)
        {
            if (tokens[k].Text == "(") depth++;
            else if (tokens[k].Text == ")" && --depth == 0) return k;
            else if (tokens[k].Text == ";") return -1;
        }
        return -1;
    }

    // ───────────── 동적 SQL ─────────────

    /// <summary>
    /// 동적 SQL 자리는 문자열을 가린 글에서 찾고(문자열 안의 INTO·';' 에 속지 않게), 식 글자는 같은 위치의 원문에서 읽는다.
    /// </summary>
    private static IEnumerable<DynamicSqlAccess> ScanDynamicSql(string code, string withStrings, int[] lineStarts)
    {
        foreach (var (m, type) in ExecuteImmediateRx.Matches(code).Cast<Match>().Select(m => (m, DynamicSqlType.ExecuteImmediate))
                     .Concat(DbmsSqlParseRx.Matches(code).Cast<Match>().Select(m => (m, DynamicSqlType.DbmsSql)))
                     .OrderBy(x => x.m.Index))
        {
            var expr = withStrings.Substring(m.Groups[1].Index, m.Groups[1].Length).Trim();
            var literal = SingleLiteralRx.Match(expr);
            var access = new DynamicSqlAccess
            {
                DynType = type,
                LineNumber = LineOf(lineStarts, m.Index),
                IsLiteral = literal.Success,
                SqlFragment = literal.Success ? literal.Groups[1].Value.Replace("''", "'") : Regex.Replace(expr, @"\s+", " "),
            };
            if (literal.Success)
            {
                // 글자로 적힌 동적 SQL 은 그 안의 테이블 접근을 읽어 둔다(줄은 EXECUTE IMMEDIATE 의 줄).
                var sql = access.SqlFragment;
                var innerCode = MaskStrings(MaskComments(sql));
                var inner = ScanTableAccesses(Tokenize(innerCode), sql, new[] { 0 }, isDynamic: true);
                foreach (var (a, _) in inner)
                {
                    a.LineNumber = access.LineNumber;
                    access.InferredAccesses.Add(a);
                }
            }
            yield return access;
        }
    }

    // ───────────── 낱말 · 글 다루기 ─────────────

    private readonly record struct Token(string Text, int Index, int Length);

    private static List<Token> Tokenize(string code)
        => TokenRx.Matches(code).Cast<Match>().Select(m => new Token(m.Value, m.Index, m.Length)).ToList();

    private static string At(List<Token> tokens, int index)
        => index >= 0 && index < tokens.Count ? tokens[index].Text : string.Empty;

    private static bool Is(string word, string keyword) => string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase);

    private static bool IsAny(string word, params string[] keywords) => keywords.Any(k => Is(word, k));

    private static bool IsName(string word) => word.Length > 0 && (char.IsLetter(word[0]) || word[0] == '_' || word[0] == '"');

    private static bool IsName(Token token) => IsName(token.Text);

    /// <summary>"OWNER"."NAME"@LINK → OWNER.NAME@LINK 에서 DB 링크와 따옴표를 뺀 이름.</summary>
    private static string TableName(string raw)
    {
        var at = raw.IndexOf('@');
        var name = at >= 0 ? raw[..at] : raw;
        return string.Join(".", SplitName(name));
    }

    private static List<string> SplitName(string raw)
        => Regex.Split(raw, @"\s*\.\s*").Select(Unquote).Where(p => p.Length > 0).ToList();

    private static string Unquote(string s) => s.Trim().Trim('"');

    private static int IndexOfWord(string code, string word, int start)
    {
        var m = Regex.Match(code[Math.Min(start, code.Length)..], $@"\b{word}\b", RegexOptions.IgnoreCase);
        return m.Success ? start + m.Index : -1;
    }

    private static int[] LineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '\n') starts.Add(i + 1);
        return starts.ToArray();
    }

    private static int LineOf(int[] lineStarts, int index)
    {
        int pos = Array.BinarySearch(lineStarts, index);
        return (pos >= 0 ? pos : ~pos - 1) + 1;
    }

    /// <summary>주석(-- … 과 /* … */)을 공백으로 바꾼다(줄바꿈은 남겨 줄 번호와 위치가 그대로다). 문자열 안은 건드리지 않는다.</summary>
    private static string MaskComments(string text)
    {
        var sb = new StringBuilder(text);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\'')
            {
                i = SkipString(text, i);
            }
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                while (i < text.Length && text[i] != '\n') { sb[i] = ' '; i++; }
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? text.Length : end + 2;
                for (; i < end; i++)
                    if (text[i] != '\n') sb[i] = ' ';
            }
            else
            {
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>문자열 안(따옴표 사이)을 공백으로 바꾼다 — 따옴표와 줄바꿈은 남긴다.</summary>
    private static string MaskStrings(string text)
    {
        var sb = new StringBuilder(text);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '\'')
            {
                int end = SkipString(text, i);
                for (int k = i + 1; k < end - 1; k++)
                    if (text[k] != '\n') sb[k] = ' ';
                i = end;
            }
            else
            {
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>'…' (안의 '' 는 따옴표 하나)와 q'[…]' 를 건너뛰어 닫는 따옴표 다음 위치를 돌려준다.</summary>
    private static int SkipString(string text, int open)
    {
        // q'[ … ]' 꼴(대체 따옴표)
        if (open > 0 && (text[open - 1] == 'q' || text[open - 1] == 'Q') && open + 1 < text.Length)
        {
            char opener = text[open + 1];
            char closer = opener switch { '[' => ']', '{' => '}', '(' => ')', '<' => '>', _ => opener };
            int close = text.IndexOf(closer + "'", open + 2, StringComparison.Ordinal);
            if (close >= 0)
                return close + 2;
        }
        int i = open + 1;
        while (i < text.Length)
        {
            if (text[i] == '\'')
            {
                if (i + 1 < text.Length && text[i + 1] == '\'') { i += 2; continue; }
                return i + 1;
            }
            i++;
        }
        return text.Length;
    }
}
