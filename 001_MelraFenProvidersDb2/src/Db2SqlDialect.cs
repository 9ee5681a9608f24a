using MelraFen.Abstractions;
using MelraFen.Core.Providers;
using MelraFen.Core.Security;
using System.Globalization;
using System.Text;

namespace MelraFen.Providers.Db2;

/// <summary>
/// Db2 SQL 방언 — 큰따옴표 식별자, 2단 이름, 위치 바인딩(<c>?</c>), FETCH FIRST 로 행 수 제한.
/// </summary>
public sealed class Db2SqlDialect : SqlDialectBase
{
    /// <summary>인스턴스는 무상태예요.</summary>
    public static Db2SqlDialect Instance { get; } = new();

    /// <summary>
    /// Alias for the derived table that ApplyLimit wraps around a query. It passes through
    /// QuoteIdentifier, so it appears in double quotes.
    /// </summary>
    internal const string LimitAlias = "soldalor_page";

    public override DbProviderId Id => DbProviderId.Db2;
    public override char QuotePrefix => '"';
    public override char QuoteSuffix => '"';
    public override IdentifierCase DefaultCase => IdentifierCase.Upper;
    protected override int MaxNameParts => 2;

    public override bool IsValidIdentifier(string raw) => SqlIdentifierGuard.IsValid(raw, 128);

    public override string ParameterPrefix => "?";
    public override bool SupportsNamedParameters => false;

    /// <summary>
    /// <c>:name</c> 표식을 <c>?</c> 로 바꿔요. 넘겨준 순서가 SQL 안의 등장 순서와 다르면 던져요 — 빈 목록이면 검사하지 않아요.
    /// </summary>
    public override string RewriteParameters(string sql, IReadOnlyList<string> orderedNames)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(orderedNames);

        // The rewrite runs in every case, so the returned SQL is the same whether or not a name
        // order was given.
        var positional = RewriteParametersPositional(sql);
        // The comparison is ordinal and goes element by element, so a repeated name must also be
        // repeated in the list. SQL with :a, :b, :a needs [a, b, a]; passing [a, b] throws.
        if (orderedNames.Count > 0
            && !orderedNames.SequenceEqual(positional.OrderedNames, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Db2 는 위치 바인딩(?) 이라 파라미터 순서가 곧 의미인데, 넘겨준 순서가 SQL 안의 등장 순서와 달라요. "
                + "SQL 등장 순서: [" + string.Join(", ", positional.OrderedNames) + "] / "
                + "넘겨준 순서: [" + string.Join(", ", orderedNames) + "]. "
                + "여기서 조용히 넘어가면 값이 뒤바뀐 채, 예외 없이 실행돼요 — 화면에는 엉뚱한 행이 그냥 나와요. "
                + "Db2 세션은 Db2SqlDialect.RewriteParametersPositional 로 SQL 과 순서를 함께 받으세요. "
                + "SQL 글자만 필요하면 빈 목록을 넘기면 돼요.",
                nameof(orderedNames));
        }
        return positional.Sql;
    }

    /// <summary>
    /// <c>:name</c> 표식을 <c>?</c> 로 바꾸고, 쓰인 이름을 등장 순서대로 함께 돌려줘요.
    /// 주석·문자열·인용 식별자 안은 건드리지 않고, <c>::</c> 는 그대로 둬요.
    /// </summary>
    public Db2PositionalSql RewriteParametersPositional(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        // With no ':' anywhere there can be no marker, so the text comes back unchanged with an
        // empty name list.
        if (!sql.Contains(':', StringComparison.Ordinal))
        {
            return new Db2PositionalSql(sql, Array.Empty<string>());
        }

        var output = new StringBuilder(sql.Length);
        var names = new List<string>();
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            // Comments, strings and quoted identifiers are copied as one block and the loop jumps
            // past them. A ':x' inside 'a:x' or after -- therefore stays as written.
            var skipTo = SkipNonCode(sql, i);
            if (skipTo > i)
            {
                output.Append(sql, i, skipTo - i);
                // The jump uses skipTo - 1 because the loop's i++ then lands exactly on the first
                // character after the skipped block.
                i = skipTo - 1;
                continue;
            }

            if (ch == ':')
            {
                // A double colon is copied and both characters are consumed, so '::x' never
                // becomes ':?'.
                if (i + 1 < sql.Length && sql[i + 1] == ':')
                {
                    output.Append("::");
                    i++;
                    continue;
                }

                // A colon starts a marker only when a letter or underscore follows it. ':1', or a
                // lone ':' at the very end, falls through and is copied as an ordinary character.
                if (i + 1 < sql.Length && IsNameStart(sql[i + 1]))
                {
                    var nameStart = i + 1;
                    var nameEnd = nameStart;
                    while (nameEnd < sql.Length && IsNamePart(sql[nameEnd]))
                    {
                        nameEnd++;
                    }
                    // The name is stored without its colon. Example: "WHERE id = :id AND n = :n2"
                    // becomes "WHERE id = ? AND n = ?" with names [id, n2].
                    names.Add(sql.Substring(nameStart, nameEnd - nameStart));
                    output.Append('?');
                    i = nameEnd - 1;
                    continue;
                }
            }

            output.Append(ch);
        }
        return new Db2PositionalSql(output.ToString(), names.AsReadOnly());
    }

    /// <summary>
    /// <c>SELECT * FROM (...) AS "soldalor_page" FETCH FIRST n ROWS ONLY</c> 로 감싸요. 건너뛰기는 아직 없어요.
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
        if (skip > 0)
        {
            throw new NotSupportedException(
                $"Db2 에서 {skip}행 건너뛰기는 아직 만들지 않았어요. "
                + "Db2 의 OFFSET m ROWS FETCH FIRST n ROWS ONLY 는 11.1 이상에서만 되는데, 지금 우리는 접속한 서버의 버전을 확인할 방법이 없고 확인해 볼 Db2 서버도 없어요. "
                + "10.5 로 보내면 SQL0104N 이 나요. 돌아갈 것 같은 문법을 지어내는 대신 여기서 멈춰요 — 필요해지면 서버 버전 확인과 실측이 먼저예요.");
        }

        // A final ';' is dropped first so that it does not end up inside the parentheses of the
        // wrapping query.
        var inner = StripTrailingSeparator(selectSql);
        // A line comment on the last line would swallow the closing parenthesis, so it ends there.
        if (inner[(inner.LastIndexOf('\n') + 1)..].Contains("--", StringComparison.Ordinal))
        {
            inner += "\n";
        }
        // Example: "SELECT a FROM t;" with take 50 becomes SELECT * FROM (SELECT a FROM t) AS
        // "soldalor_page" FETCH FIRST 50 ROWS ONLY. InvariantCulture keeps the number as plain
        // digits.
        var alias = QuoteIdentifier(LimitAlias);
        return string.Create(CultureInfo.InvariantCulture,
            $"SELECT * FROM ({inner}) AS {alias} FETCH FIRST {take} ROWS ONLY");
    }

    public override string DateLiteral(DateTime value, bool includeTime)
    {
        // Formatting uses InvariantCulture and does not look at DateTime.Kind, so the value is
        // written as stored. The timestamp form drops fractions of a second.
        return includeTime
            ? "TIMESTAMP '" + value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'"
            : "DATE '" + value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
    }

    public override string StringLiteral(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Every single quote is doubled, so it's becomes 'it''s'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    public override string NullSafe(string expr, string fallback)
    {
        RequireExpression(expr, nameof(expr));
        RequireExpression(fallback, nameof(fallback));
        return $"COALESCE({expr}, {fallback})";
    }

    public override string Concat(params string[] operands)
    {
        ArgumentNullException.ThrowIfNull(operands);
        // Example: ("a", "b", "c") gives a || b || c. A list with fewer than two operands, or any
        // blank operand, throws.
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

    /// <summary>
    /// SYSIBM.SYSDUMMY1 is Db2's built-in one-row table, used where a query needs a FROM clause but
    /// no real table.
    /// </summary>
    public override string DualTable => "SYSIBM.SYSDUMMY1";
    public override string CurrentSchemaExpression => "CURRENT SCHEMA";
    public override string CurrentUserExpression => "CURRENT USER";
    public override string CurrentDateTimeExpression => "CURRENT TIMESTAMP";
    public override string CurrentTimestampExpression => "CURRENT TIMESTAMP";
    public override int MaxInListItems => 4000;

    public override IReadOnlyList<string> CompletionKeywords => Db2CompletionLists.Keywords;
    public override IReadOnlyList<SqlSnippet> CompletionSnippets => Db2CompletionLists.Snippets;

    public override string StatementSeparator => ";";

    /// <summary>
    /// 스크립트를 <c>;</c> 로 나눠요. 주석·문자열·인용 식별자 안의 <c>;</c> 는 구분자로 보지 않아요.
    /// </summary>
    public override IReadOnlyList<string> SplitStatements(string script)
    {
        ArgumentNullException.ThrowIfNull(script);

        var statements = new List<string>();
        var buffer = new StringBuilder(script.Length);
        for (var i = 0; i < script.Length; i++)
        {
            // As in the parameter rewrite, quoted and commented text is copied whole, so a ';'
            // inside it never splits a statement.
            var skipTo = SkipNonCode(script, i);
            if (skipTo > i)
            {
                buffer.Append(script, i, skipTo - i);
                i = skipTo - 1;
            }
            else if (script[i] == ';')
            {
                // Example: "a; 'x;y'; ;" yields [a, 'x;y'], because Flush trims each piece and
                // drops empty ones.
                Flush(statements, buffer);
            }
            else
            {
                buffer.Append(script[i]);
            }
        }
        // A last statement without a closing ';' is flushed here too.
        Flush(statements, buffer);
        return statements.AsReadOnly();
    }

    /// <summary>주석·문자열·인용 식별자가 <paramref name="index"/> 에서 시작하면 그 끝 위치를, 아니면 <paramref name="index"/> 를 돌려줘요.</summary>
    private static int SkipNonCode(string text, int index)
    {
        // An unterminated construct runs to the end of the text, so an unclosed string or block
        // comment swallows the rest.
        var ch = text[index];
        if (ch == '-' && index + 1 < text.Length && text[index + 1] == '-')
        {
            // The returned position is the newline itself, not the character after it, so the
            // caller treats the newline as ordinary text.
            return IndexOfLineEnd(text, index);
        }
        if (ch == '/' && index + 1 < text.Length && text[index + 1] == '*')
        {
            return EndOfFlatBlockComment(text, index);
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

    /// <summary>
    /// A doubled delimiter is an escaped character, not the end. In 'it''s' the scan skips the pair
    /// and stops after the last quote, returning the index just past it.
    /// </summary>
    private static int EndOfDoubledLiteral(string text, int start, char delimiter)
    {
        for (var i = start + 1; i < text.Length; i++)
        {
            if (text[i] != delimiter)
            {
                continue;
            }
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
        // Only one trailing ';' is removed, and only when nothing but whitespace and comments
        // follows it. So "SELECT 1; -- x" becomes "SELECT 1 -- x", and "a;;" becomes "a;".
        var lastSeparator = -1;
        for (var i = 0; i < trimmed.Length; i++)
        {
            var skipTo = SkipNonCode(trimmed, i);
            if (skipTo > i)
            {
                // A string or quoted identifier after a ';' counts as content, so that ';' is no
                // longer trailing. Comments do not reset it.
                if (trimmed[i] == '\'' || trimmed[i] == '"')
                {
                    lastSeparator = -1;
                }
                i = skipTo - 1;
            }
            else if (trimmed[i] == ';')
            {
                lastSeparator = i;
            }
            else if (!char.IsWhiteSpace(trimmed[i]))
            {
                lastSeparator = -1;
            }
        }
        return lastSeparator >= 0
            ? (trimmed[..lastSeparator] + trimmed[(lastSeparator + 1)..]).TrimEnd()
            : trimmed;
    }

    private static void RequireExpression(string expr, string paramName)
    {
        // Null, empty and whitespace-only expressions are rejected, so generated SQL never gets an
        // empty slot such as COALESCE(, x).
        if (string.IsNullOrWhiteSpace(expr))
        {
            throw new ArgumentException("SQL 식이 비어 있어요.", paramName);
        }
    }
}
