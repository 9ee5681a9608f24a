using MelraFen.Abstractions;
using MelraFen.Core.Providers;
using MelraFen.Core.Security;
using MelraFen.Core.Text;
using System.Globalization;
using System.Text;

namespace MelraFen.Providers.Informix;

/// <summary>
/// Informix SQL 방언 — 큰따옴표 식별자(DELIMIDENT), 2단 이름(owner.table), 위치 바인딩(<c>?</c>),
/// <c>SKIP m FIRST n</c> 로 행 수 제한. <c>db:table</c> 의 콜론은 파라미터 표식이 아니에요.
/// </summary>
public sealed class InformixSqlDialect : SqlDialectBase
{
    /// <summary>인스턴스는 무상태예요.</summary>
    public static InformixSqlDialect Instance { get; } = new();

    /// <summary>
    /// Derived-table alias for the wrapper that ApplyLimit builds. It is written unquoted: double
    /// quotes mean an identifier only when DELIMIDENT is set, otherwise they make a string.
    /// </summary>
    internal const string LimitAlias = "soldalor_page";

    public override DbProviderId Id => DbProviderId.Informix;
    public override char QuotePrefix => '"';
    public override char QuoteSuffix => '"';
    /// <summary>Informix stores unquoted names in lower case.</summary>
    public override IdentifierCase DefaultCase => IdentifierCase.Lower;
    /// <summary>
    /// Names have at most two parts: owner.object. The database prefix is written with ':'
    /// (db:owner.table), which Qualify cannot produce, so a catalog is refused.
    /// </summary>
    protected override int MaxNameParts => 2;

    public override bool IsValidIdentifier(string raw) => SqlIdentifierGuard.IsValid(raw, 128);

    public override string ParameterPrefix => "?";
    /// <summary>
    /// Markers are positional, so the bind order has to follow the order of appearance.
    /// </summary>
    public override bool SupportsNamedParameters => false;

    /// <summary>
    /// <c>:name</c> 표식을 <c>?</c> 로 바꿔요. 넘겨준 순서가 SQL 안의 등장 순서와 다르면 던져요 — 빈 목록이면 검사하지 않아요.
    /// </summary>
    public override string RewriteParameters(string sql, IReadOnlyList<string> orderedNames)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(orderedNames);

        var (rewritten, names) = RewritePositional(sql);
        if (orderedNames.Count > 0
            && !orderedNames.SequenceEqual(names, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Informix 는 위치 바인딩(?) 이라 파라미터 순서가 곧 의미인데, 넘겨준 순서가 SQL 안의 등장 순서와 달라요. "
                + "SQL 등장 순서: [" + string.Join(", ", names) + "] / "
                + "넘겨준 순서: [" + string.Join(", ", orderedNames) + "]. "
                + "여기서 조용히 넘어가면 값이 뒤바뀐 채, 예외 없이 실행돼요 — 화면에는 엉뚱한 행이 그냥 나와요. "
                + "SQL 글자만 필요하면 빈 목록을 넘기면 돼요.",
                nameof(orderedNames));
        }
        return rewritten;
    }

    /// <summary>
    /// <c>:name</c> 표식을 <c>?</c> 로 바꾸고, 쓰인 이름을 등장 순서대로 함께 돌려줘요.
    /// 주석·문자열·인용 식별자 안은 건드리지 않고, <c>::</c>(형 변환)와 <c>db:table</c>·<c>db@server:table</c> 의 콜론은 그대로 둬요.
    /// </summary>
    private static (string Sql, IReadOnlyList<string> Names) RewritePositional(string sql)
    {
        if (!sql.Contains(':', StringComparison.Ordinal))
        {
            return (sql, Array.Empty<string>());
        }

        var output = new StringBuilder(sql.Length);
        var names = new List<string>();
        // Example: "SELECT 1 FROM sysmaster:sysdual WHERE a = :id" keeps "sysmaster:sysdual" and
        // turns ":id" into "?", with names [id].
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            var skipTo = SkipNonCode(sql, i);
            if (skipTo > i)
            {
                output.Append(sql, i, skipTo - i);
                i = skipTo - 1;
                continue;
            }

            if (ch == ':')
            {
                if (i + 1 < sql.Length && sql[i + 1] == ':')
                {
                    output.Append("::");
                    i++;
                    continue;
                }

                // A ':' right after a name or server part is the database separator, not a marker.
                var afterName = i > 0 && (IsNamePart(sql[i - 1]) || sql[i - 1] == '@');
                if (!afterName && i + 1 < sql.Length && IsNameStart(sql[i + 1]))
                {
                    var nameStart = i + 1;
                    var nameEnd = nameStart;
                    while (nameEnd < sql.Length && IsNamePart(sql[nameEnd]))
                    {
                        nameEnd++;
                    }
                    names.Add(sql.Substring(nameStart, nameEnd - nameStart));
                    output.Append('?');
                    i = nameEnd - 1;
                    continue;
                }
            }

            output.Append(ch);
        }
        return (output.ToString(), names.AsReadOnly());
    }

    /// <summary>
    /// <c>SELECT [SKIP m] FIRST n * FROM (...) soldalor_page</c> 로 감싸요.
    /// </summary>
    public override string ApplyLimit(string selectSql, int take, int skip = 0)
    {
        if (string.IsNullOrWhiteSpace(selectSql))
        {
            throw new ArgumentException("감쌀 SQL 이 비어 있어요.", nameof(selectSql));
        }
        if (take <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(take), take,
                "가져올 행 수는 1 이상이어야 해요. 0 이나 음수를 조용히 '전체' 나 '0행' 으로 바꾸면 화면에서 두 상황을 구분할 수 없게 돼요.");
        }
        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip), skip, "건너뛸 행 수는 0 이상이어야 해요.");
        }

        // For example, "SELECT a FROM t;" with take 50 and skip 100 becomes
        // SELECT SKIP 100 FIRST 50 * FROM (SELECT a FROM t) soldalor_page. SKIP must come before FIRST.
        var inner = StripTrailingSeparator(selectSql);
        // A line comment on the last line would swallow the closing parenthesis, so it ends there.
        if (inner[(inner.LastIndexOf('\n') + 1)..].Contains("--", StringComparison.Ordinal))
        {
            inner += "\n";
        }
        return skip == 0
            ? string.Create(CultureInfo.InvariantCulture,
                $"SELECT FIRST {take} * FROM ({inner}) {LimitAlias}")
            : string.Create(CultureInfo.InvariantCulture,
                $"SELECT SKIP {skip} FIRST {take} * FROM ({inner}) {LimitAlias}");
    }

    /// <summary>
    /// DATETIME 리터럴과 MDY() 는 DBDATE 설정과 상관없이 같게 읽혀요 — <c>DATE('..')</c> 문자열은 DBDATE 를 따라가요.
    /// </summary>
    public override string DateLiteral(DateTime value, bool includeTime)
    {
        // Precision stops at seconds: fractional seconds are dropped and DateTime.Kind is ignored.
        return includeTime
            ? "DATETIME (" + value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ") YEAR TO SECOND"
            : string.Create(CultureInfo.InvariantCulture, $"MDY({value.Month}, {value.Day}, {value.Year})");
    }

    public override string StringLiteral(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Embedded quotes are doubled, so it's becomes 'it''s'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    public override string NullSafe(string expr, string fallback)
    {
        RequireExpression(expr, nameof(expr));
        RequireExpression(fallback, nameof(fallback));
        return $"NVL({expr}, {fallback})";
    }

    public override string Concat(params string[] operands)
    {
        ArgumentNullException.ThrowIfNull(operands);
        if (operands.Length < 2)
        {
            throw new ArgumentException("이어 붙일 식이 두 개 이상이어야 해요.", nameof(operands));
        }
        foreach (var operand in operands)
        {
            RequireExpression(operand, nameof(operands));
        }
        return string.Join(" || ", operands);
    }

    public override string DualTable => "sysmaster:sysdual";
    /// <summary>
    /// Informix has no schema apart from the owner, and unqualified names resolve to the current
    /// user's objects.
    /// </summary>
    public override string CurrentSchemaExpression => "USER";
    public override string CurrentUserExpression => "USER";
    public override string CurrentDateTimeExpression => "CURRENT YEAR TO SECOND";
    public override string CurrentTimestampExpression => "CURRENT YEAR TO FRACTION(5)";
    public override int MaxInListItems => 4000;

    public override IReadOnlyList<string> CompletionKeywords => InformixCompletionLists.Keywords;
    public override IReadOnlyList<SqlSnippet> CompletionSnippets => InformixCompletionLists.Snippets;

    public override string StatementSeparator => ";";

    /// <summary>
    /// 스크립트를 <c>;</c> 로 나눠요. 주석(<c>--</c>, <c>/* */</c>, <c>{ }</c>)·문자열·인용 식별자 안의 <c>;</c> 는 구분자로 보지 않아요.
    /// </summary>
    public override IReadOnlyList<string> SplitStatements(string script)
    {
        ArgumentNullException.ThrowIfNull(script);

        var statements = new List<string>();
        var buffer = new StringBuilder(script.Length);
        for (var i = 0; i < script.Length; i++)
        {
            var skipTo = SkipNonCode(script, i);
            if (skipTo > i)
            {
                buffer.Append(script, i, skipTo - i);
                i = skipTo - 1;
            }
            else if (script[i] == ';')
            {
                Flush(statements, buffer);
            }
            else
            {
                buffer.Append(script[i]);
            }
        }
        Flush(statements, buffer);
        return statements.AsReadOnly();
    }

    /// <summary>주석·문자열·인용 식별자가 <paramref name="index"/> 에서 시작하면 그 끝 위치를, 아니면 <paramref name="index"/> 를 돌려줘요.</summary>
    private static int SkipNonCode(string text, int index)
    {
        var ch = text[index];
        if (ch == '-' && index + 1 < text.Length && text[index + 1] == '-')
        {
            return IndexOfLineEnd(text, index);
        }
        if (ch == '/' && index + 1 < text.Length && text[index + 1] == '*')
        {
            return EndOfFlatBlockComment(text, index);
        }
        // Informix also takes { ... } as a comment (and {+ ... } as an optimizer directive).
        if (ch == '{')
        {
            var close = text.IndexOf('}', index + 1);
            return close >= 0 ? close + 1 : text.Length;
        }
        if (ch == '\'')
        {
            return EndOfDoubledLiteral(text, index, '\'');
        }
        if (ch == '"')
        {
            return EndOfDoubledLiteral(text, index, '"');
        }
        return index;
    }

    private static void Flush(List<string> statements, StringBuilder buffer)
    {
        var statement = buffer.ToString().Trim();
        buffer.Clear();
        if (statement.Length > 0)
        {
            statements.Add(statement);
        }
    }

    private static int IndexOfLineEnd(string text, int from)
    {
        var lineEnd = text.IndexOf('\n', from);
        return lineEnd >= 0 ? lineEnd : text.Length;
    }

    private static int EndOfFlatBlockComment(string text, int start)
    {
        var close = text.IndexOf("*/", start + 2, StringComparison.Ordinal);
        return close >= 0 ? close + 2 : text.Length;
    }

    private static int EndOfDoubledLiteral(string text, int start, char delimiter)
    {
        for (var i = start + 1; i < text.Length; i++)
        {
            if (text[i] != delimiter)
            {
                continue;
            }
            // A doubled delimiter is an escape, not the end, so 'a''b' is one literal.
            if (i + 1 < text.Length && text[i + 1] == delimiter)
            {
                i++;
                continue;
            }
            return i + 1;
        }
        return text.Length;
    }

    private static bool IsNameStart(char ch) => char.IsLetter(ch) || ch == '_';

    private static bool IsNamePart(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

    private static string StripTrailingSeparator(string sql)
    {
        var trimmed = sql.TrimEnd();
        // Only one trailing ';' is removed, and only when nothing but whitespace and comments follows it.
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
