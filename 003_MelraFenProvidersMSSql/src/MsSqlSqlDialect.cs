/*
 * Supplies the SQL Server flavour of the shared dialect contract: bracket quoting, '@' parameters,
 * three-part names, row limiting through TOP over a derived table, literals, built-in expressions
 * and completion lists. RewriteParameters and SplitStatements share one scanner, SkipNonCode,
 * which jumps over line comments, nested block comments, quoted literals and bracketed names, so
 * any ':' or ';' inside them is left alone. ApplyLimit relies on StripTrailingSeparator to drop a
 * final ';' before it wraps the query. The class holds no instance state, which is why the single
 * Instance can be shared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Core.Providers;
using MelraFen.Core.Security;
using MelraFen.Core.Text;

namespace MelraFen.Providers.MSSql
{
    /// <summary>SQL Server(MSSQL) 방언.</summary>
    public sealed class MsSqlSqlDialect : SqlDialectBase
    {
        /// <summary>인스턴스 하나를 돌려줘요 — 방언은 상태가 없어서 공유해도 돼요.</summary>
        public static MsSqlSqlDialect Instance { get; } = new MsSqlSqlDialect();

        /// <summary>TOP 으로 감싼 파생 테이블에 붙이는 별칭이에요.</summary>
        internal const string LimitAlias = "soldalor_page";

        /// <inheritdoc />
        public override DbProviderId Id => DbProviderId.SqlServer;

        /// <inheritdoc />
        public override char QuotePrefix => '[';

        /// <inheritdoc />
        public override char QuoteSuffix => ']';

        /// <inheritdoc />
        public override IdentifierCase DefaultCase => IdentifierCase.Preserve;

        /// <inheritdoc />
        protected override int MaxNameParts => 3;

        /// <inheritdoc />
        public override bool IsValidIdentifier(string raw)
        {
            // Validity is delegated to SqlIdentifierGuard, with 128 passed in as the length limit.
            return SqlIdentifierGuard.IsValid(raw, 128);
        }

        /// <inheritdoc />
        public override string ParameterPrefix => "@";

        /// <inheritdoc />
        public override bool SupportsNamedParameters => true;

        /// <inheritdoc />
        public override string RewriteParameters(
            string sql,
            IReadOnlyList<string> orderedNames)
        {
            ArgumentNullException.ThrowIfNull(sql);
            ArgumentNullException.ThrowIfNull(orderedNames);

            // Without any ':' there can be no ':name' to rewrite, so the input is returned
            // unchanged and no builder is allocated.
            if (!sql.Contains(':', StringComparison.Ordinal))
            {
                return sql;
            }

            var result = new StringBuilder(sql.Length + 8);
            for (int i = 0; i < sql.Length; i++)
            {
                char ch = sql[i];
                // SkipNonCode returns i itself when code starts here, or else the index just past
                // a comment, literal or bracketed name; that whole range is copied so a ':' inside
                // it is never rewritten, and i is set to skip - 1 because the loop's i++ then
                // lands on skip.
                int skip = SkipNonCode(sql, i);
                if (skip > i)
                {
                    result.Append(sql, i, skip - i);
                    i = skip - 1;
                    continue;
                }

                if (ch == ':')
                {
                    // "::" 는 손대지 않고 그대로 내보내요.
                    if (i + 1 < sql.Length && sql[i + 1] == ':')
                    {
                        // The '::' pair is copied and both characters are consumed, so the second
                        // ':' is not taken as a parameter marker.
                        result.Append("::");
                        i++;
                        continue;
                    }

                    // Only the ':' is replaced; later iterations copy the name's characters, so
                    // ':id' becomes '@id'.
                    if (i + 1 < sql.Length && IsNameStart(sql[i + 1]))
                    {
                        // ":name" → "@name" 이예요.
                        result.Append('@');
                        continue;
                    }
                }

                result.Append(ch);
            }

            return result.ToString();
        }

        /// <inheritdoc />
        public override string ApplyLimit(
            string selectSql,
            int take,
            int skip = 0)
        {
            // Blank SQL, a zero or negative take and a negative skip are all rejected with
            // exceptions rather than mapped to a default.
            if (string.IsNullOrWhiteSpace(selectSql))
            {
                throw new ArgumentException(
                    "감쌀 SQL 이 비어 있어요.",
                    nameof(selectSql));
            }

            if (take <= 0)
            {
                // 0 이나 음수를 조용히 "전체" 나 "0행" 으로 바꾸면
                // 화면에서 데이터가 없는 것과 설정이 잘못된 것을 구분할 수 없게 돼요.
                throw new ArgumentOutOfRangeException(
                    nameof(take),
                    take,
                    "가져올 행 수는 1 이상이어야 해요."
                    + " 0 이나 음수를 조용히 '전체' 나 '0행' 으로 바꾸면"
                    + " 화면에서 두 상황을 구분할 수 없게 돼요.");
            }

            if (skip < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(skip),
                    skip,
                    "건너뛸 행 수는 0 이상이어야 해요.");
            }

            // Any positive skip throws, so the only SQL this method produces is a TOP wrapper over
            // the whole query.
            if (skip > 0)
            {
                // 여기서 OFFSET/FETCH 를 붙여 주면 정확해 보이지만 정렬이 사라져요.
                throw new NotSupportedException(
                    $"SQL Server 에서는 이 방식으로 {skip}행을 건너뛸 수 없어요."
                    + " MSSQL 의 OFFSET/FETCH 는 ORDER BY 가 문법상 필수인데,"
                    + " 원문을 파생 테이블로 감싸는 순간 그 안의 ORDER BY 가"
                    + " 무효(Msg 1033)가 되어 정렬이 사라져요."
                    + " ORDER BY (SELECT NULL) 로 문법만 만족시키면"
                    + " 오류 없이 페이지마다 행이 겹치거나 빠져요 —"
                    + " 그건 화면에 '데이터가 좀 이상한데' 로만 보이는 조용한 오답이라 넣지 않았어요."
                    + " 오프셋 페이징이 필요하면 정렬 기준을 함께 받는 계약이 먼저 있어야 해요.");
            }

            // The final ';' is removed first because a statement separator inside the derived
            // table's parentheses would not parse.
            string inner = StripTrailingSeparator(selectSql);
            // A line comment on the last line would swallow the closing parenthesis, so it ends there.
            if (inner[(inner.LastIndexOf('\n') + 1)..].Contains("--", StringComparison.Ordinal))
            {
                // For example 'SELECT a FROM t -- note' gains a trailing newline, so the appended
                // ')' lands on a fresh line after the comment.
                inner += "\n";
            }

            string alias = QuoteIdentifier(LimitAlias);
            // The alias is required because SQL Server rejects a derived table without one;
            // take=50 on "SELECT a FROM t" yields "SELECT TOP (50) * FROM (SELECT a FROM t) AS
            // [soldalor_page]".
            return string.Create(
                CultureInfo.InvariantCulture,
                $"SELECT TOP ({take}) * FROM ({inner}) AS {alias}");
        }

        /// <inheritdoc />
        public override string DateLiteral(DateTime value, bool includeTime)
        {
            // Without time, the format writes a fixed 'T00:00:00', so the time part of value is
            // dropped rather than rounded; the invariant culture keeps the separators independent
            // of the current locale.
            string format = includeTime
                ? "yyyy-MM-dd'T'HH:mm:ss"
                : "yyyy-MM-dd'T'00:00:00";
            return "'" + value.ToString(format, CultureInfo.InvariantCulture) + "'";
        }

        /// <inheritdoc />
        public override string StringLiteral(string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            // N'…' 형식 — 다른 DB 의 문자열 값을 그대로 넣을 때 유니코드가 깨지지 않아요.
            string escaped = value.Replace("'", "''", StringComparison.Ordinal);
            // Only single quotes need doubling inside N'…', so "it's" becomes N'it''s'.
            return "N'" + escaped + "'";
        }

        /// <inheritdoc />
        public override string NullSafe(string expr, string fallback)
        {
            // Both sides must be non-blank, since ISNULL with an empty argument would be invalid
            // SQL.
            RequireExpression(expr, nameof(expr));
            RequireExpression(fallback, nameof(fallback));
            return $"ISNULL({expr}, {fallback})";
        }

        /// <inheritdoc />
        public override string Concat(params string[] operands)
        {
            ArgumentNullException.ThrowIfNull(operands);
            // At least two operands are required and each must be non-blank; Concat("a", "b")
            // returns "a + b", using T-SQL's '+' string operator.
            if (operands.Length < 2)
            {
                throw new ArgumentException(
                    "이어 붙일 식이 두 개 이상이어야 해요.",
                    nameof(operands));
            }

            for (int i = 0; i < operands.Length; i++)
            {
                RequireExpression(operands[i], nameof(operands));
            }

            return string.Join(" + ", operands);
        }

        /// <inheritdoc />
        public override string DualTable
        {
            get
            {
                // DUAL 같은 단일 행 가상 테이블이 없어요 — 빈 문자열을 돌려주면
                // "FROM" 만 덩그러니 남아 보기에 이유 없는 오류가 돼요.
                throw new NotSupportedException(
                    "SQL Server 에는 DUAL 같은 한 줄짜리 상수 표가 없어요."
                    + " Oracle·MySQL 은 'DUAL' 을 받아 주지만 MSSQL 은 Msg 208(Invalid object name)로 막아요."
                    + " 여기서 'DUAL' 을 돌려주면 그 208 이 오류 분류표에서 '권한 없음' 으로 읽혀 우리 실수가 위장돼요."
                    + " MSSQL 에서는 FROM 절 자체를 쓰지 마세요 — 'SELECT 1' 만으로 한 줄이 나와요.");
            }
        }

        /// <inheritdoc />
        public override string CurrentSchemaExpression => "SCHEMA_NAME()";

        /// <inheritdoc />
        public override string CurrentUserExpression => "SYSTEM_USER";

        /// <inheritdoc />
        public override string CurrentDateTimeExpression => "GETDATE()";

        /// <inheritdoc />
        public override string CurrentTimestampExpression => "SYSDATETIME()";

        /// <inheritdoc />
        public override int MaxInListItems => 2100;

        /// <inheritdoc />
        public override IReadOnlyList<string> CompletionKeywords
            => MsSqlCompletionLists.Keywords;

        /// <inheritdoc />
        public override IReadOnlyList<SqlSnippet> CompletionSnippets
            => MsSqlCompletionLists.Snippets;

        /// <inheritdoc />
        public override string StatementSeparator => ";";

        /// <inheritdoc />
        public override IReadOnlyList<string> SplitStatements(string script)
        {
            ArgumentNullException.ThrowIfNull(script);

            var result = new List<string>();
            var buffer = new StringBuilder(script.Length);

            for (int i = 0; i < script.Length; i++)
            {
                // Comments, literals and bracketed names are copied into the current statement
                // intact, so a ';' inside them does not split the script.
                int skip = SkipNonCode(script, i);
                if (skip > i)
                {
                    buffer.Append(script, i, skip - i);
                    i = skip - 1;
                    continue;
                }

                char ch = script[i];
                // Each ';' outside those ranges ends the current statement, and the ';' itself is
                // not kept.
                if (ch == ';')
                {
                    Flush(result, buffer);
                    continue;
                }

                buffer.Append(ch);
            }

            // Text after the last ';' is flushed too, so a script without a closing ';' still
            // yields its final statement; 'a; ;b' yields ["a", "b"] because blank pieces are
            // dropped.
            Flush(result, buffer);
            return result.AsReadOnly();
        }

        /// <summary>
        /// 구분자로 보면 안 되는 코드 밖 구간의 끝 다음 위치를 돌려줘요.
        /// </summary>
        private static int SkipNonCode(string text, int index)
        {
            // The checks look only at the current character and the next one, and return index
            // unchanged when none matches, which callers read as ordinary code.
            char ch = text[index];

            if (ch == '-' && index + 1 < text.Length && text[index + 1] == '-')
            {
                // A line comment ends at the '\n' itself, which is left for the caller to copy, or
                // at the end of the text when there is no newline.
                return IndexOfLineEnd(text, index);
            }

            if (ch == '/' && index + 1 < text.Length && text[index + 1] == '*')
            {
                return EndOfNestedBlockComment(text, index);
            }

            if (ch == '\'')
            {
                return EndOfDoubledLiteral(text, index, '\'');
            }

            if (ch == '"')
            {
                return EndOfDoubledLiteral(text, index, '"');
            }

            if (ch == '[')
            {
                return EndOfBracketName(text, index);
            }

            return index;
        }

        private static void Flush(List<string> statements, StringBuilder buffer)
        {
            // Each statement is trimmed and empty ones are discarded, so runs of ';' or
            // whitespace-only pieces produce nothing.
            string statement = buffer.ToString().Trim();
            buffer.Clear();

            if (statement.Length > 0)
            {
                statements.Add(statement);
            }
        }

        private static int IndexOfLineEnd(string text, int from)
        {
            int lineEnd = text.IndexOf('\n', from);
            return lineEnd >= 0 ? lineEnd : text.Length;
        }

        /// <summary>
        /// T-SQL 의 중첩 가능한 블록 주석 뒤 위치를 돌려줘요.
        /// "/* … /* … */ … */" 에서 안쪽 "*/" 가 바깥을 닫는 일을 막는 핵심이예요.
        /// </summary>
        private static int EndOfNestedBlockComment(string text, int start)
        {
            int depth = 0;
            for (int i = start; i < text.Length - 1; i++)
            {
                if (text[i] == '/' && text[i + 1] == '*')
                {
                    depth++;
                    i++;
                    continue;
                }

                if (text[i] == '*' && text[i + 1] == '/')
                {
                    depth--;
                    i++;
                    if (depth == 0)
                    {
                        return i + 1;
                    }
                }
            }

            return text.Length;
        }

        /// <summary>
        /// 두 번 이어 쓴 따옴표(''), ("")는 리터럴 안의 문자라서 닫힘이 아니예요.
        /// </summary>
        private static int EndOfDoubledLiteral(string text, int start, char delimiter)
        {
            for (int i = start + 1; i < text.Length; i++)
            {
                if (text[i] == delimiter)
                {
                    // A doubled delimiter is one escaped character, so for 'it''s' the scan skips
                    // the pair and stops after the final quote; an unterminated literal runs to
                    // the end of the text.
                    if (i + 1 < text.Length && text[i + 1] == delimiter)
                    {
                        i++;
                        continue;
                    }

                    return i + 1;
                }
            }

            return text.Length;
        }

        /// <summary>대괄호 이름 안에서는 ']' 가 "]]"로 이중 표현돼요.</summary>
        private static int EndOfBracketName(string text, int start)
        {
            for (int i = start + 1; i < text.Length; i++)
            {
                if (text[i] == ']')
                {
                    // For [a]]b] the ']]' pair is skipped and the name ends after the last ']'.
                    if (i + 1 < text.Length && text[i + 1] == ']')
                    {
                        i++;
                        continue;
                    }

                    return i + 1;
                }
            }

            return text.Length;
        }

        private static bool IsNameStart(char ch)
        {
            // Only a letter or '_' after ':' starts a parameter name, so ':1' and ': ' are left
            // unchanged.
            return char.IsLetter(ch) || ch == '_';
        }

        private static string StripTrailingSeparator(string sql)
        {
            string trimmed = sql.TrimEnd();
            // A ';' followed by nothing but comments counts as the last character too.
            int last = SqlScrub.StripComments(trimmed.Replace('\r', '\n')).TrimEnd().Length - 1;
            // last indexes the final non-space character of a comment-stripped copy in which '\r'
            // is turned into '\n', and the same index is then checked in the trimmed text; when it
            // holds ';', only that character is cut and the rest is trimmed again.
            if (last >= 0 && trimmed[last] == ';')
            {
                return (trimmed[..last] + trimmed[(last + 1)..]).TrimEnd();
            }

            return trimmed;
        }

        private static void RequireExpression(string expr, string paramName)
        {
            // Null, empty and whitespace-only expressions are all rejected, and the caller's
            // parameter name is reported.
            if (string.IsNullOrWhiteSpace(expr))
            {
                throw new ArgumentException("SQL 식이 비어 있어요.", paramName);
            }
        }
    }
}
