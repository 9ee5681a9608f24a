/*
 * Takes the text between SELECT and the first FROM outside parentheses, after comments are
 * stripped. It splits that text at commas outside parentheses and gives each column an alias from
 * AS, from a trailing word, or from a name built out of the expression. InferJavaType maps an
 * alias's suffix to a Java type, and RequiredImports turns those types into import lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelraFen.Core.CodeGen;

/// <summary>
/// SELECT 문 파서 — EXEC_DB(DB실행 모드) Java 코드 생성에 사용.
/// 컬럼 alias 추출 및 Java 타입 유추.
/// </summary>
public static class SqlSelectParser
{
    /// <summary>
    /// Parse never sets OracleType, so it stays null.
    /// </summary>
    public record ColumnAlias(string Expression, string Alias, string? OracleType = null);

    /// <summary>SELECT 컬럼 목록에서 alias들 추출</summary>
    public static List<ColumnAlias> Parse(string sql)
    {
        // If the text does not start with SELECT, the body is null and the result is an empty
        // list.
        var body = ExtractSelectBody(Text.SqlScrub.StripComments(sql.Replace("\r", "\n")));
        if (string.IsNullOrWhiteSpace(body)) return [];

        var columns = SplitTopLevel(body);
        var result = new List<ColumnAlias>();

        foreach (var col in columns)
        {
            var trimmed = col.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            // 1) AS 키워드가 있으면 마지막 별칭만 추출
            var asMatch = Regex.Match(trimmed, @"\bAS\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            // For example, "a.USER_ID AS userId" yields userId.
            if (asMatch.Success)
            {
                result.Add(new ColumnAlias(trimmed, asMatch.Groups[1].Value));
                continue;
            }

            // 2) AS 없이 컬럼 별칭만 온 경우 (예: SELECT USER_ID userId)
            //    — 키워드가 아닌 마지막 단어
            var aliasOnly = Regex.Match(trimmed, @"^(.+?)\s+(\w+)\s*$", RegexOptions.Singleline);
            // For example, "USER_ID userId" yields userId. In "CASE ... END" the trailing word is
            // a keyword, so it falls through to the fallback. Singleline lets the expression span
            // lines.
            if (aliasOnly.Success && !IsKeyword(aliasOnly.Groups[2].Value))
            {
                result.Add(new ColumnAlias(trimmed, aliasOnly.Groups[2].Value));
                continue;
            }

            // 3) AS 키워드 없으면 추정 (컬럼명 자체)
            var name = ExtractColumnName(trimmed);
            // Used when there is no alias, or when the last word is a keyword.
            result.Add(new ColumnAlias(trimmed, name));
        }

        return result;
    }

    private static string? ExtractSelectBody(string sql)
    {
        var trimmed = sql.Trim();
        // Only a statement that starts with SELECT is parsed, so a query that begins with WITH
        // yields nothing.
        if (!Regex.IsMatch(trimmed, @"^\s*SELECT\b", RegexOptions.IgnoreCase)) return null;
        // SELECT ... FROM 사이 추출
        var afterSelect = Regex.Replace(trimmed, @"^\s*SELECT\s+", "", RegexOptions.IgnoreCase);
        // depth 0 에서 FROM 찾기
        var depth = 0;
        // FROM must have a non-word character on both sides. Since i + 4 < Length, a FROM that
        // ends the text is not matched.
        for (var i = 0; i < afterSelect.Length; i++)
        {
            var c = afterSelect[i];
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && i + 4 < afterSelect.Length
                     && string.Equals(afterSelect.Substring(i, 4), "FROM", System.StringComparison.OrdinalIgnoreCase)
                     && (i == 0 || (!char.IsLetterOrDigit(afterSelect[i - 1]) && afterSelect[i - 1] != '_'))
                     && !char.IsLetterOrDigit(afterSelect[i + 4]) && afterSelect[i + 4] != '_')
            {
                return afterSelect[..i].Trim();
            }
        }
        // With no FROM outside parentheses, the whole rest of the text is the column list.
        return afterSelect.Trim();
    }

    private static List<string> SplitTopLevel(string body)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        // Commas inside parentheses stay together. For example, "A, NVL(B, C)" splits into "A" and
        // " NVL(B, C)".
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0)
            {
                parts.Add(body[start..i]);
                start = i + 1;
            }
        }
        // The last segment is always added. A trailing comma gives an empty part, and Parse skips
        // it.
        parts.Add(body[start..]);
        return parts;
    }

    /// <summary>
    /// Tried in order. A function call gives its name plus _COL. Otherwise the word after the last
    /// dot is used, then a bare word. Anything else has each non-word character replaced with an
    /// underscore, e.g. "A + B" becomes "A___B".
    /// </summary>
    private static string ExtractColumnName(string expr)
    {
        // 함수 호출이면 함수명 기반
        var fnMatch = Regex.Match(expr, @"^(\w+)\s*\(", RegexOptions.IgnoreCase);
        // For example, "COUNT(*)" gives COUNT_COL, which InferJavaType maps to Integer.
        if (fnMatch.Success) return fnMatch.Groups[1].Value.ToUpper() + "_COL";

        // table.column 형식
        var dotMatch = Regex.Match(expr, @"\.(\w+)\s*$");
        // For example, "a.user_id" gives USER_ID.
        if (dotMatch.Success) return dotMatch.Groups[1].Value.ToUpper();

        // 단순 컬럼
        if (Regex.Match(expr.Trim(), @"^\w+$").Success) return expr.Trim().ToUpper();

        // 나머지는 그대로 normalized
        return Regex.Replace(expr, @"[^\w]", "_").Trim('_').ToUpper();
    }

    /// <summary>
    /// Used only to reject a trailing word as an alias without AS.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS",
        "JOIN", "ON", "HAVING", "GROUP", "ORDER", "BY", "UNION", "ALL",
        "DISTINCT", "CASE", "WHEN", "THEN", "ELSE", "END", "NULL"
    };

    private static bool IsKeyword(string word) => Keywords.Contains(word);

    /// <summary>컬럼 alias → Java 타입 유추</summary>
    public static string InferJavaType(string alias)
    {
        // Uppercasing makes the suffix checks case-insensitive, and the first matching rule wins.
        // For example, ORDER_NO gives Long and USER_CNT gives Integer.
        var upper = alias.ToUpperInvariant();

        // 숫자 계열
        if (upper.EndsWith("_ID") || upper == "ID" || upper.EndsWith("_SEQ") || upper.EndsWith("_NO"))
            return "Long";
        if (upper.EndsWith("_CNT") || upper == "CNT" || upper.EndsWith("_COUNT") || upper == "COUNT_COL")
            return "Integer";
        if (upper.EndsWith("_AMT") || upper.EndsWith("_AMOUNT") || upper.EndsWith("_PRICE")
            || upper.EndsWith("_COST") || upper.EndsWith("_RATE") || upper.EndsWith("_RATIO"))
            return "BigDecimal";

        // 날짜/시간 계열
        if (upper.EndsWith("_DT") || upper.EndsWith("_DATE") || upper.EndsWith("_YMD"))
            return "LocalDate";
        // For example, CREATED_AT and UPD_DTM give LocalDateTime.
        if (upper.EndsWith("_DTM") || upper.EndsWith("_DATETIME") || upper.EndsWith("_AT"))
            return "LocalDateTime";

        // 문자열 계열
        if (upper.EndsWith("_YN") || upper.EndsWith("_FLAG"))
            return "String";  // Y/N

        // 기본값은 String
        return "String";
    }

    /// <summary>Java import가 필요한 타입 목록</summary>
    public static IEnumerable<string> RequiredImports(IEnumerable<string> javaTypes)
    {
        // Duplicate types collapse. String, Long and Integer need no import, and the imports are
        // returned in a fixed order.
        var set = javaTypes.ToHashSet();
        if (set.Contains("BigDecimal")) yield return "import java.math.BigDecimal;";
        if (set.Contains("LocalDate")) yield return "import java.time.LocalDate;";
        if (set.Contains("LocalDateTime")) yield return "import java.time.LocalDateTime;";
    }
}
