using System.Globalization;
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Core.Providers;
using MelraFen.Core.Security;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.Text;

namespace MelraFen.Providers.Oracle;

/// <summary>Oracle 방언.
///
/// <para><b>식별자 인용은 큰따옴표.</b> 인용하지 않은 식별자는 DBMS 가 대문자로 보므로
/// <see cref="DefaultCase"/> 는 <see cref="IdentifierCase.Upper"/> 이다. 이름은 최대 두 부분이다.</para>
///
/// <para><b>행 수 제한은 ROWNUM 으로 감싸서 낸다</b>(<see cref="ApplyLimit"/>). 페이지 Offset 이 있으면
/// 한 겹 더 감싸서 건너뛴다.</para>
///
/// <para><b>매개변수는 이름 있는 바인딩(:name)이다.</b> 그래서 <see cref="RewriteParameters"/> 는
/// SQL 을 바꾸지 않는다.</para></summary>
public sealed class OracleSqlDialect : SqlDialectBase, ISqlDialect
{
    public static OracleSqlDialect Instance { get; } = new();

    public override DbProviderId Id => DbProviderId.Oracle;

    public override char QuotePrefix => '"';

    public override char QuoteSuffix => '"';

    /// <summary>Upper — 인용하지 않은 이름은 DBMS 가 대문자로 본다.</summary>
    public override IdentifierCase DefaultCase => IdentifierCase.Upper;

    protected override int MaxNameParts => 2;

    public override bool IsValidIdentifier(string raw) => SqlIdentifierGuard.IsValid(raw, 128);

    public override string ParameterPrefix => ":";

    public override bool SupportsNamedParameters => true;

    /// <summary>ODP.NET 이 :name 을 그대로 바인딩하므로 SQL 을 바꾸지 않는다.</summary>
    public override string RewriteParameters(string sql, IReadOnlyList<string> orderedNames)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(orderedNames);
        // 자리표시자를 바꿀 필요가 없다.
        return sql;
    }

    /// <summary>
    /// 행 수 제한은 ROWNUM 으로 감싸서 낸다 — 그 없이는 미리보기가 테이블 전체를 끌어온다.
    /// 감싸기 전에 문장 끝의 세미콜론은 떼어 낸다.
    /// </summary>
    public override string ApplyLimit(string selectSql, int take, int skip = 0)
    {
        if (string.IsNullOrWhiteSpace(selectSql))
        {
            throw new ArgumentException("감쌀 SQL 이 비어 있어요.", nameof(selectSql));
        }
        if (take <= 0)
        {
            // 0이나 음수를 조용히 "전체" 나 "0행" 으로 바꾸면 화면에서 두 상황을 구분할 수 없게 된다.
            throw new ArgumentOutOfRangeException(
                nameof(take), take, "가져올 행 수는 1 이상이어야 해요. 0 이나 음수를 조용히 '전체' 나 '0행' 으로 바꾸면 화면에서 두 상황을 구분할 수 없게 돼요.");
        }
        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip), skip, "건너뛸 행 수는 0 이상이어야 해요.");
        }

        // Only one trailing semicolon is removed, together with the whitespace around it.
        var inner = StripTrailingSeparator(selectSql);
        // 마지막 줄의 줄 주석이 닫는 괄호를 삼키지 않게, 그럴 때만 줄을 끝낸다.
        if (inner[(inner.LastIndexOf('\n') + 1)..].Contains("--", StringComparison.Ordinal))
        {
            inner += "\n";
        }
        // skip + take → long 으로 계산해 int.MaxValue 근방의 정수 오버플로우를 피한다.
        var cap = (long)skip + take;

        if (skip == 0)
        {
            // 건너뛸 게 없으면 단순 ROWNUM 하나로 충분하다.
            return FormattableString.Invariant(
                $"SELECT * FROM ({inner}) WHERE ROWNUM <= {cap}");
        }

        // ROWNUM 은 WHERE 를 거치며 매겨지므로, 한 겹 더 감싸야 두 조건을 동시에 걸 수 있다.
        return string.Create(CultureInfo.InvariantCulture, $"SELECT * FROM (SELECT {LimitAlias}.*, ROWNUM AS {LimitRowNumColumn} "
             + $"FROM ({inner}) {LimitAlias} WHERE ROWNUM <= {cap}) WHERE {LimitRowNumColumn} > {skip}");
    }

    /// <summary>
    /// These names appear in the generated SQL, so a query whose own columns use them would collide
    /// with the wrapper's alias or row number column.
    /// </summary>
    internal const string LimitAlias = "soldalor_page";
    internal const string LimitRowNumColumn = "soldalor_rn";

    /// <summary>
    /// 시퀀스의 NEXTVAL/CURRVAL 을 쓰는 문은 세션 상태를 바꾸므로 인라인 뷰로 감싸지 않게 막는다.
    /// </summary>
    public InlineViewVeto VetoInlineView(string? statement)
    {
        if (string.IsNullOrWhiteSpace(statement))
        {
            return InlineViewVeto.None;
        }

        // Comments and literals are scrubbed first, so a NEXTVAL inside a string or comment does
        // not cause a veto.
        var bare = SqlScrub.Strip(statement);
        // Only the dotted form such as seq.NEXTVAL counts, and the word is matched
        // case-insensitively.
        if (HasDottedPseudoColumn(bare, "NEXTVAL") || HasDottedPseudoColumn(bare, "CURRVAL"))
        {
            return InlineViewVeto.SequencePseudoColumn;
        }

        return InlineViewVeto.None;
    }

    // 식별자 경계로 떨어진 word 앞에 (공백을 건너) 점이 있으면 시퀀스 의사열로 본다.
    private static bool HasDottedPseudoColumn(string bare, string word)
    {
        var from = 0;
        // The search continues past each hit, so a non-matching occurrence like NEXTVALX does not
        // stop a later match.
        while ((from = bare.IndexOf(word, from, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var end = from + word.Length;
            var boundToRight = from == 0 || !IsIdentifierChar(bare[from - 1]);
            var boundToLeft = end >= bare.Length || !IsIdentifierChar(bare[end]);
            if (boundToRight && boundToLeft)
            {
                // Whitespace between the dot and the word is allowed, so "seq . NEXTVAL" still
                // matches.
                var i = from - 1;
                while (i >= 0 && char.IsWhiteSpace(bare[i]))
                {
                    i--;
                }
                if (i >= 0 && bare[i] == '.')
                {
                    return true;
                }
            }
            from = end;
        }
        return false;
    }

    /// <summary>날짜 값은 <c>TO_DATE('yyyy-MM-dd HH:mm:ss', 'YYYY-MM-DD HH24:MI:SS')</c> 형식으로 만든다.
    /// Oracle DATE 에는 시간이 들어 있으므로 시각이 있으면 함께 보낸다.</summary>
    public override string DateLiteral(DateTime value, bool includeTime)
        => includeTime
            ? "TO_DATE('" + value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "', 'YYYY-MM-DD HH24:MI:SS')"
            : "TO_DATE('" + value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "', 'YYYY-MM-DD')";

    /// <summary>문자열 리터럴은 작은따옴표로 감싸고 안의 작은따옴표를 두 번 써서 escape 한다.</summary>
    public override string StringLiteral(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A null value throws rather than becoming an empty literal. An embedded quote is doubled,
        // so O'Brien becomes 'O''Brien'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>NULL 대체는 Oracle 의 NVL 로 만든다.</summary>
    public override string NullSafe(string expr, string fallback)
    {
        RequireExpression(expr, nameof(expr));
        RequireExpression(fallback, nameof(fallback));
        return $"NVL({expr}, {fallback})";
    }

    /// <summary>문자열 이어 붙이기는 <c>||</c> 로 잇는다 — Oracle 은 + 가 아니다.</summary>
    public override string Concat(params string[] operands)
    {
        ArgumentNullException.ThrowIfNull(operands);
        // Fewer than two operands throw, so a single expression is never returned unjoined.
        if (operands.Length < 2)
        {
            throw new ArgumentException("이어 붙일 식이 두 개 이상이어야 해요.", nameof(operands));
        }
        for (var i = 0; i < operands.Length; i++)
        {
            RequireExpression(operands[i], nameof(operands));
        }
        return string.Join(" || ", operands);
    }

    public override string DualTable => "DUAL";

    public override string CurrentSchemaExpression => "SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA')";

    public override string CurrentUserExpression => "USER";

    public override string CurrentDateTimeExpression => "SYSDATE";

    public override string CurrentTimestampExpression => "SYSTIMESTAMP";

    /// <summary>
    /// This is the upper bound on the number of items in one IN (...) list.
    /// </summary>
    public override int MaxInListItems => 1000;

    public override IReadOnlyList<string> CompletionKeywords => OracleCompletionLists.Keywords;

    public override IReadOnlyList<SqlSnippet> CompletionSnippets => OracleCompletionLists.Snippets;

    public override string StatementSeparator => ";";

    /// <summary>스크립트를 문 단위로 나눈다.
    /// 한 줄에 홀로 있는 '/' 와 PL/SQL 블록 밖의 ';' 에서 나누고, 주석·문자열·큰따옴표 식별자·q'…' 인용 안은 건드리지 않는다.
    ///
    /// PL/SQL 블록(DECLARE/BEGIN, CREATE PROCEDURE·FUNCTION·PACKAGE·TRIGGER·TYPE)에서는 안쪽 ';' 로 나누지 않는다 — 블록은 '/' 로 끝난다.
    /// </summary>
    public override IReadOnlyList<string> SplitStatements(string script)
    {
        ArgumentNullException.ThrowIfNull(script);

        var statements = new List<string>();
        var buffer = new StringBuilder(script.Length);

        for (var i = 0; i < script.Length; i++)
        {
            var ch = script[i];

            // 한 줄에 홀로 있는 '/' 는 블록 끝 표시다.
            if (ch == '/' && IsAloneOnItsLine(script, i))
            {
                Flush(statements, buffer);
                continue;
            }
            // "--" 주석 — 줄 끝(LF 또는 CR)까지 그대로 옮긴다.
            if (ch == '-' && i + 1 < script.Length && script[i + 1] == '-')
            {
                var lineEnd = IndexOfLineEnd(script, i);
                // Comment text is copied as written, so a ';' or quote inside a comment never
                // splits or opens anything.
                buffer.Append(script, i, lineEnd - i);
                // 루프의 i++ 가 세미콜론 등을 다시 처리하지 않도록 줄바꿈으로 맞춘다.
                i = lineEnd - 1;
                continue;
            }
            // "/* ... */" 주석
            if (ch == '/' && i + 1 < script.Length && script[i + 1] == '*')
            {
                // An unterminated block comment runs to the end of the script.
                var commentEnd = script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                var copyEnd = commentEnd < 0 ? script.Length : commentEnd + 2;
                buffer.Append(script, i, copyEnd - i);
                i = copyEnd - 1;
                continue;
            }
            // q'…' 대체 인용 문자열. 앞 글자가 식별자 글자이면 이름의 일부라서 건너뛴다.
            if (ch is 'q' or 'Q')
            {
                // The preceding-character check stops a name ending in q, such as "seq'", from
                // being read as a q-quote. At least one character must follow the quote to serve
                // as the delimiter.
                if (i + 2 < script.Length && script[i + 1] == '\''
                    && !IsIdentifierChar(i > 0 ? script[i - 1] : ' '))
                {
                    var separatorEnd = EndOfAlternativeQuote(script, i);
                    buffer.Append(script, i, separatorEnd - i);
                    i = separatorEnd - 1;
                    continue;
                }
            }

            // 문자열 리터럴 '...' 나 큰따옴표 식별자 "..." — 같은 기호 두 개는 escape 다.
            if (ch is '\'' or '"')
            {
                var quoteEnd = EndOfDelimited(script, i, ch);
                buffer.Append(script, i, quoteEnd - i);
                i = quoteEnd - 1;
                continue;
            }

            // 세미콜론은 PL/SQL 블록 바깥에서만 나눈다 — 없으면 블록 안의 문장이 쪼개진다.
            if (ch == ';' && !StartsProceduralBlock(buffer))
            {
                Flush(statements, buffer);
                continue;
            }

            buffer.Append(ch);
        }

        Flush(statements, buffer);
        // An empty script returns an empty list, not a list holding one empty string.
        return statements.AsReadOnly();
    }

    private static void Flush(List<string> statements, StringBuilder buffer)
    {
        // Statements are trimmed, and empty ones are dropped, so consecutive separators or a blank
        // script give no entries.
        var text = buffer.ToString().Trim();
        buffer.Clear();
        if (text.Length > 0)
        {
            statements.Add(text);
        }
    }

    /// <summary>위치 앞뒤로 LF 나 스크립트의 처음·끝까지 공백뿐이면 홀로 있는 것으로 본다.</summary>
    private static bool IsAloneOnItsLine(string script, int index)
    {
        for (var j = index - 1; j >= 0; j--)
        {
            // Only LF ends the line here. A CR before the LF is whitespace, so CRLF scripts still
            // qualify.
            if (script[j] == '\n')
            {
                break;
            }
            if (!char.IsWhiteSpace(script[j]))
            {
                return false;
            }
        }

        for (var j = index + 1; j < script.Length; j++)
        {
            if (script[j] == '\n')
            {
                break;
            }
            if (!char.IsWhiteSpace(script[j]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>from 부터 가장 가까운 LF 또는 CR 의 위치, 없으면 스크립트 길이.</summary>
    private static int IndexOfLineEnd(string script, int from)
    {
        // Both CR and LF end a -- comment, so a script using CR-only line ends also works.
        var end = script.IndexOfAny(LineEndChars, from);
        return end < 0 ? script.Length : end;
    }

    private static readonly char[] LineEndChars = { '\n', '\r' };

    /// <summary>
    /// 여는 인용부호 다음부터 찾아 닫는 인용부호 바로 뒤의 위치를 돌려준다. 같은 기호 두 개는 escape 로 본다.
    /// 닫히지 않으면 스크립트 끝까지다.
    /// </summary>
    private static int EndOfDelimited(string script, int start, char delimiter)
    {
        for (var j = start + 1; j < script.Length; j++)
        {
            if (script[j] != delimiter)
            {
                continue;
            }
            // A doubled delimiter is skipped as a pair, so 'it''s' ends after the final quote, not
            // in the middle.
            if (j + 1 < script.Length && script[j + 1] == delimiter)
            {
                j++; // escape된 인용부호
            }
            else
            {
                return j + 1;
            }
        }
        return script.Length; // 닫히지 않은 인용은 끝까지
    }

    private static int EndOfAlternativeQuote(string script, int start)
    {
        // q' 다음 글자가 여는 구분자 — 괄호류는 짝이 닫는 구분자다.
        var delimiter = script[start + 2];
        // Bracket delimiters close with their partner, so q'[a']b]' ends only at "]'". Any other
        // character closes with itself.
        var closing = delimiter switch
        {
            '[' => ']',
            '{' => '}',
            '(' => ')',
            '<' => '>',
            _ => delimiter,
        };
        // 닫는 구분자 뒤에 ' 가 오는 첫 자리에서 끝난다.
        for (var j = start + 3; j < script.Length - 1; j++)
        {
            if (script[j] == closing && script[j + 1] == '\'')
            {
                return j + 2;
            }
        }
        return script.Length; // 닫히지 않은 인용은 끝까지
    }

    /// <summary>Oracle 식별자 글자(문자, 숫자, _, $, #).</summary>
    private static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch is '_' or '$' or '#';

    private static bool StartsProceduralBlock(StringBuilder buffer)
    {
        var text = SkipLeadingNoise(buffer.ToString()); // 앞의 공백·주석을 건너뛴다
        if (StartsWithWord(text, "DECLARE") || StartsWithWord(text, "BEGIN"))
        {
            return true;
        }
        if (!StartsWithWord(text, "CREATE"))
        {
            return false;
        }
        // CREATE [ OR REPLACE ] [ EDITIONABLE | NONEDITIONABLE ] 다음 낱말이 프로그램 단위면 블록이다.

        var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 1; i < tokens.Length; i++)
        {
            var token = tokens[i];
            // These modifiers may appear in any order and any number before the deciding word.
            if (Same(token, "OR") || Same(token, "REPLACE") || Same(token, "EDITIONABLE") || Same(token, "NONEDITIONABLE"))
            {
                continue;
            }
            // The first word that is not a modifier decides the result, so CREATE TABLE or CREATE
            // VIEW splits on ';' as usual.
            return Same(token, "PROCEDURE") || Same(token, "FUNCTION")
                || Same(token, "PACKAGE") || Same(token, "TRIGGER") || Same(token, "TYPE");
        }
        return false;
    }

    private static string SkipLeadingNoise(string text)
    {
        var index = 0;
        while (index < text.Length)
        {
            if (char.IsWhiteSpace(text[index]))
            {
                index++;
            }
            else if (text[index] == '-' && index + 1 < text.Length && text[index + 1] == '-')
            {
                // An unfinished leading comment leaves no text, so the buffer is not treated as a
                // block start.
                var end = text.IndexOf('\n', index);
                if (end < 0)
                {
                    return string.Empty;
                }
                index = end + 1;
            }
            else if (text[index] == '/' && index + 1 < text.Length && text[index + 1] == '*')
            {
                var end = text.IndexOf("*/", index + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    return string.Empty;
                }
                index = end + 2;
            }
            else
            {
                break;
            }
        }
        return index == 0 ? text : text[index..];
    }

    private static bool StartsWithWord(string text, string word)
        => text.StartsWith(word, StringComparison.OrdinalIgnoreCase)
            && (text.Length == word.Length || !IsIdentifierChar(text[word.Length]));

    private static bool Same(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Oracle 는 문장 끝의 세미콜론을 구문 오류로 받는다(ORA-00933). 그래서 감싸기 전에 떼어 낸다 —
    /// <c>SELECT * FROM (... ;) WHERE ROWNUM ...</c> 처럼 괄호 안에 세미콜론이 남으면 구문 오류가 된다.
    /// </summary>
    private static string StripTrailingSeparator(string sql)
    {
        var trimmed = sql.TrimEnd();
        // Only one semicolon is removed, also when only comments follow it. "x;;" becomes "x;".
        var last = SqlScrub.StripComments(trimmed.Replace('\r', '\n')).TrimEnd().Length - 1;
        return last >= 0 && trimmed[last] == ';' ? (trimmed[..last] + trimmed[(last + 1)..]).TrimEnd() : trimmed;
    }

    private static void RequireExpression(string expr, string paramName)
    {
        if (string.IsNullOrWhiteSpace(expr))
        {
            throw new ArgumentException("SQL 식이 비어 있어요.", paramName);
        }
    }
}
