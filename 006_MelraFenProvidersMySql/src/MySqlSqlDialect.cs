using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Core.Providers;
using MelraFen.Core.Security;
using MelraFen.Core.Text;

namespace MelraFen.Providers.MySql;

/// <summary>
/// MySQL(및 MariaDB) 문장 방언.
/// </summary>
/// <remarks>
/// 이 친구는 <b>무상태(stateless)</b>예요. 연결을 열지 않고, 값은 전부 상수라서
/// <c>new MySqlSqlDialect()</c> 로 만들어 써도 결과가 같아요.
/// </remarks>
public sealed class MySqlSqlDialect : SqlDialectBase
{
    /// <summary>
    /// LIMIT/OFFSET 을 감쌀 때 쓰는 인라인 뷰 별칭. 앞에 <c>soldalor_</c> 를 붙여서
    /// 사용자가 만든 서브쿼리의 별칭과 부딪히지 않게 해요.
    /// </summary>
    internal const string LimitAlias = "soldalor_page";

    /// <summary>
    /// 공유 인스턴스. 무상태라 인스턴스가 하나면 충분해요.
    /// </summary>
    public static MySqlSqlDialect Instance { get; } = new();

    /// <inheritdoc/>
    public override DbProviderId Id => DbProviderId.MySql;

    /// <inheritdoc/>
    public override char QuotePrefix => '`';

    /// <inheritdoc/>
    public override char QuoteSuffix => '`';

    /// <inheritdoc/>
    public override IdentifierCase DefaultCase => IdentifierCase.Lower;

    /// <inheritdoc/>
    protected override int MaxNameParts => 2;

    /// <inheritdoc/>
    public override bool IsValidIdentifier(string raw) => SqlIdentifierGuard.IsValid(raw, 128);

    /// <inheritdoc/>
    public override string ParameterPrefix => "@";

    /// <inheritdoc/>
    public override bool SupportsNamedParameters => true;

    /// <inheritdoc/>
    /// <remarks>
    /// <c>:이름</c> 을 <c>@이름</c> 으로 고쳐요. 문자열·주석·백틱 이름 안의 콜론과
    /// <c>::</c>, <c>:=</c> 은 손대지 않아요.
    /// </remarks>
    public override string RewriteParameters(string sql, IReadOnlyList<string> orderedNames)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(orderedNames);

        // 마커가 없으면 손대지 않아요. 가장 흔한 경로라서 스캔도 할당도 하지 않아요.
        if (sql.Contains(':', StringComparison.Ordinal) == false)
        {
            return sql;
        }

        var builder = new StringBuilder(sql.Length + 8);
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            var skip = SkipNonCode(sql, i);
            if (skip > i)
            {
                builder.Append(sql, i, skip - i);
                // Set to one before the end because the loop's i++ then lands exactly on the first
                // character after the skipped region.
                i = skip - 1;
                continue;
            }

            if (ch == ':')
            {
                // :: 은 캐스팅 꼴이라 그대로 남겨요.
                if (i + 1 < sql.Length && sql[i + 1] == ':')
                {
                    builder.Append("::");
                    // Consume the second colon too. Otherwise in "a::b" the second ':' would be
                    // seen with 'b' after it and turned into "@b".
                    i++;
                    continue;
                }

                // := 은 MySQL 대입 연산자예요.
                if (i + 1 < sql.Length && sql[i + 1] == '=')
                {
                    builder.Append(":=");
                    i++;
                    continue;
                }

                // :이름 → @이름. 뒤가 이름 시작이 아니면 바꾸지 않고 남겨요.
                if (i + 1 < sql.Length && IsNameStart(sql[i + 1]))
                {
                    // Only the marker changes, and the name characters are copied by later
                    // iterations. For example, ":id" becomes "@id" and the output length equals
                    // the input length.
                    builder.Append('@');
                    continue;
                }
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <inheritdoc/>
    public override string ApplyLimit(string selectSql, int take, int skip = 0)
    {
        if (string.IsNullOrWhiteSpace(selectSql))
        {
            throw new ArgumentException("감쌀 SQL 이 비어 있어요.", nameof(selectSql));
        }

        if (take <= 0)
        {
            // ArgumentOutOfRangeException 이 숫자를 표시해 줘요. 이미 메시지에 쓰지 않아요.
            throw new ArgumentOutOfRangeException(nameof(take), take,
                "가져올 행 수는 1 이상이어야 해요. 0 이나 음수를 조용히 '전체' 나 '0행' 으로 바꾸면 화면에서 두 상황을 구분할 수 없게 돼요.");
        }

        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip), skip, "건너뛸 행 수는 0 이상이어야 해요.");
        }

        // 감싸기 전에 끝의 세미콜론을 떼어내요. (SELECT …; ) AS page LIMIT 30 은 SQL 오류예요.
        var inner = StripTrailingSeparator(selectSql);
        // A line comment (-- or #) on the last line would swallow the closing parenthesis, so it ends there.
        var lastLine = inner[(inner.LastIndexOf('\n') + 1)..];
        if (lastLine.Contains("--", StringComparison.Ordinal) || lastLine.Contains('#'))
        {
            inner += "\n";
        }
        var alias = QuoteIdentifier(LimitAlias);

        // For example, take 30 and skip 60 give "... AS `soldalor_page` LIMIT 30 OFFSET 60".
        // InvariantCulture keeps the numbers as plain ASCII digits.
        return skip == 0
            ? string.Create(CultureInfo.InvariantCulture, $"SELECT * FROM ({inner}) AS {alias} LIMIT {take}")
            : string.Create(CultureInfo.InvariantCulture, $"SELECT * FROM ({inner}) AS {alias} LIMIT {take} OFFSET {skip}");
    }

    /// <inheritdoc/>
    public override string DateLiteral(DateTime value, bool includeTime)
    {
        // Output is fixed to the form '2024-01-31 13:05:09' whatever the thread culture.
        // Fractional seconds are dropped.
        return includeTime
            ? $"'{value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}'"
            : $"'{value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}'";
    }

    /// <inheritdoc/>
    /// <remarks>
    /// 역슬래시도 에스케이프해요. MySQL 기본 모드에서 역슬래시는 에스케이프 문자라서,
    /// 이스케이프하지 않은 단일 역슬래시로 따옴표를 닫고 나올 수 있어요.
    /// </remarks>
    public override string StringLiteral(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // For example, it's\ becomes 'it''s\\'.
        var escaped = value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "''", StringComparison.Ordinal);

        return $"'{escaped}'";
    }

    /// <inheritdoc/>
    public override string NullSafe(string expr, string fallback)
    {
        RequireExpression(expr, nameof(expr));
        RequireExpression(fallback, nameof(fallback));

        return $"IFNULL({expr}, {fallback})";
    }

    /// <inheritdoc/>
    /// <remarks>
    /// <c>a || b</c> 를 쓰지 않아요. MySQL 기본 모드에서 <c>||</c> 는 <b>논리 OR</b> 예요.
    /// </remarks>
    public override string Concat(params string[] operands)
    {
        ArgumentNullException.ThrowIfNull(operands);
        // A single operand is rejected too, not just an empty array.
        if (operands.Length < 2)
        {
            throw new ArgumentException("이어 붙일 식이 두 개 이상이어야 해요.", nameof(operands));
        }

        foreach (var operand in operands)
        {
            RequireExpression(operand, nameof(operands));
        }

        return "CONCAT(" + string.Join(", ", operands) + ")";
    }

    /// <inheritdoc/>
    public override string DualTable => "DUAL";

    /// <inheritdoc/>
    public override string CurrentSchemaExpression => "DATABASE()";

    /// <inheritdoc/>
    public override string CurrentUserExpression => "CURRENT_USER()";

    /// <inheritdoc/>
    public override string CurrentDateTimeExpression => "NOW()";

    /// <inheritdoc/>
    public override string CurrentTimestampExpression => "CURRENT_TIMESTAMP(6)";

    /// <inheritdoc/>
    public override int MaxInListItems => 5000;

    /// <inheritdoc/>
    public override IReadOnlyList<string> CompletionKeywords => MySqlCompletionLists.Keywords;

    /// <inheritdoc/>
    public override IReadOnlyList<SqlSnippet> CompletionSnippets => MySqlCompletionLists.Snippets;

    /// <inheritdoc/>
    public override string StatementSeparator => ";";

    /// <inheritdoc/>
    /// <remarks>
    /// 문자열·주석·백틱 이름 안의 세미콜론은 구분자로 보지 않아요. 빈 문장은 버려요.
    /// </remarks>
    public override IReadOnlyList<string> SplitStatements(string script)
    {
        ArgumentNullException.ThrowIfNull(script);

        var statements = new List<string>();
        var buffer = new StringBuilder(script.Length);
        for (var i = 0; i < script.Length; i++)
        {
            var skip = SkipNonCode(script, i);
            if (skip > i)
            {
                buffer.Append(script, i, skip - i);
                i = skip - 1;
                continue;
            }

            if (script[i] == ';')
            {
                // The ';' itself is never added to any statement.
                Flush(statements, buffer);
                continue;
            }

            buffer.Append(script[i]);
        }

        // Catches a last statement that has no trailing separator.
        Flush(statements, buffer);
        return statements.AsReadOnly();
    }

    /// <summary>
    /// <paramref name="index"/> 에서 주석·문자열·백틱 이름이 시작하면 그 끝 위치를,
    /// 아니면 <paramref name="index"/> 를 그대로 돌려줘요.
    /// </summary>
    private static int SkipNonCode(string text, int index)
    {
        var ch = text[index];
        if (ch == '#')
        {
            // Returns the index of the '\n' itself, not the index past it, so the newline is still
            // copied as code. Without a newline the comment runs to the end of the text.
            return IndexOfLineEnd(text, index);
        }

        if (ch == '-' && index + 1 < text.Length && text[index + 1] == '-')
        {
            // MySQL 은 "-- " 처럼 뒤에 공백이 와야 주석으로 봐요.
            var next = index + 2;
            // "--" at the very end of the text also counts as a comment. "--x" does not, so both
            // dashes stay in the code.
            return next >= text.Length || char.IsWhiteSpace(text[next])
                ? IndexOfLineEnd(text, index)
                : index;
        }

        if (ch == '/' && index + 1 < text.Length && text[index + 1] == '*')
        {
            var close = text.IndexOf("*/", index + 2, StringComparison.Ordinal);
            // An unclosed block comment runs to the end of the text.
            return close >= 0 ? close + 2 : text.Length;
        }

        if (ch == '\'' || ch == '"')
        {
            return EndOfEscapableLiteral(text, index, ch);
        }

        if (ch == '`')
        {
            return EndOfBacktickName(text, index);
        }

        return index;
    }

    private static void Flush(List<string> statements, StringBuilder buffer)
    {
        // Trimming plus the length check means ";;" or a script of only whitespace adds nothing.
        var statement = buffer.ToString().Trim();
        buffer.Clear();
        if (statement.Length > 0)
        {
            statements.Add(statement);
        }
    }

    private static int IndexOfLineEnd(string text, int from)
    {
        var end = text.IndexOf('\n', from);
        return end >= 0 ? end : text.Length;
    }

    private static int EndOfEscapableLiteral(string text, int start, char delimiter)
    {
        for (var i = start + 1; i < text.Length; i++)
        {
            // A backslash escapes the next character, so in 'it\'s' the middle quote does not
            // close the literal.
            if (text[i] == '\\')
            {
                i++;
                continue;
            }

            if (text[i] == delimiter)
            {
                // A doubled delimiter is an escaped quote inside the literal, as in 'it''s'.
                if (i + 1 < text.Length && text[i + 1] == delimiter)
                {
                    i++;
                    continue;
                }

                return i + 1;
            }
        }

        // An unclosed literal swallows the rest of the text, so no later ';' or ':' is treated as
        // code.
        return text.Length;
    }

    private static int EndOfBacktickName(string text, int start)
    {
        for (var i = start + 1; i < text.Length; i++)
        {
            // Backticks are escaped only by doubling, and a backslash has no special meaning
            // inside a name.
            if (text[i] == '`')
            {
                if (i + 1 < text.Length && text[i + 1] == '`')
                {
                    i++;
                    continue;
                }

                return i + 1;
            }
        }

        return text.Length;
    }

    /// <summary>
    /// Digits cannot start a name, so ":1" is left as it is.
    /// </summary>
    private static bool IsNameStart(char ch) => char.IsLetter(ch) || ch == '_';

    private static string StripTrailingSeparator(string sql)
    {
        var trimmed = sql.TrimEnd();
        // A ';' followed by nothing but comments counts as the last character too.
        var last = SqlScrub.StripComments(trimmed.Replace('\r', '\n')).TrimEnd().Length - 1;
        if (last < 0 || trimmed[last] != ';')
        {
            return trimmed;
        }

        // For example, "SELECT 1 ;  " becomes "SELECT 1".
        return (trimmed[..last] + trimmed[(last + 1)..]).TrimEnd();
    }

    private static void RequireExpression(string expr, string paramName)
    {
        // Rejects null, empty and whitespace-only expressions alike.
        if (string.IsNullOrWhiteSpace(expr))
        {
            throw new ArgumentException("SQL 식이 비어 있어요.", paramName);
        }
    }
}
