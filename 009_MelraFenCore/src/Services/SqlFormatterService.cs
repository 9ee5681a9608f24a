using System.Linq;
using System.Text.RegularExpressions;

namespace MelraFen.Core.Services;

public class SqlFormatterService : ISqlFormatterService
{
    public string Format(string sql)
    {
        // Null, empty or whitespace-only input comes back unchanged, so null stays null here,
        // unlike Minify.
        if (string.IsNullOrWhiteSpace(sql))
        {
            return sql;
        }

        // String literals, quoted identifiers and comments are set aside first and put back at the
        // end, so no pattern below changes them; a line comment keeps the line break after it.
        var kept = new List<string>();
        var result = Regex.Replace(sql.Trim(), @"'(?:[^']|'')*'|""[^""]*""|--[^\r\n]*|/\*.*?\*/", m =>
        {
            kept.Add(m.Value);
            return $"\u0001{kept.Count - 1}\u0001";
        }, RegexOptions.Singleline);

        // Collapses every whitespace run, newlines included, to one space, so the later patterns
        // only meet single spaces between words.
        result = Regex.Replace(result, @"\s+", " ");

        // Normalize keyword case
        foreach (var keyword in _newlineBefore.Concat(new[]
                 {
                     "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP",
                     "AND", "OR", "ON", "AS", "WITH", "DISTINCT", "ALL"
                 }))
        {
            // Spaces inside multi-word keywords become \s+ and \b guards both ends, so "order  by"
            // matches but "FROMDATE" does not. Each match is rewritten in the listed uppercase
            // spelling.
            result = Regex.Replace(result, @$"\b{keyword.Replace(" ", @"\s+")}\b", keyword, RegexOptions.IgnoreCase);
        }

        // Add newlines before major clauses
        foreach (var keyword in _newlineBefore.OrderByDescending(k => k.Length))
        {
            // Whitespace on both sides is absorbed, so each clause starts its own line with
            // exactly one space after the keyword. For example, "a from t" becomes "a\nFROM t".
            result = Regex.Replace(
                result,
                @$"{(keyword == "JOIN" ? @"(?<!\b(?:LEFT|RIGHT|INNER|OUTER)\s*)" : "")}\s*\b{keyword.Replace(" ", @"\s+")}\b\s*",
                _ => $"\n{keyword} ",
                RegexOptions.IgnoreCase);
        }

        // Case-sensitive, so this relies on the case pass above having already uppercased AND and
        // OR.
        result = Regex.Replace(result, @"\s*\bAND\b\s*", "\n    AND ");
        result = Regex.Replace(result, @"\s*\bOR\b\s*", "\n    OR ");

        result = Regex.Replace(result, @"\bSELECT\b\s*", "SELECT\n    ");
        // The lookahead needs a word character after the comma, so a comma followed by "(" or a
        // quote stays on its line.
        result = Regex.Replace(result, @",\s*(?=\w)", ",\n    ");

        result = Regex.Replace(result, "\u0001(\\d+)\u0001(\n?)", m =>
        {
            var text = kept[int.Parse(m.Groups[1].Value)];
            return text + (text.StartsWith("--", StringComparison.Ordinal) ? "\n" : m.Groups[2].Value);
        });

        // Drops the leading newline left when the text begins with a clause keyword such as FROM.
        return result.Trim();
    }

    public string Minify(string sql)
    {
        // Null yields an empty string. Only runs of CR, LF, tab and space collapse to one space.
        return Regex.Replace(sql?.Trim() ?? "", @"[\r\n\t ]+", " ");
    }

    /// <summary>
    /// Multi-word entries are matched with any whitespace between their words. The newline pass
    /// sorts these longest first, and equal lengths keep this order.
    /// </summary>
    private static readonly string[] _newlineBefore = new[]
    {
        "FROM",
        "WHERE",
        "LEFT OUTER JOIN",
        "RIGHT OUTER JOIN",
        "FULL OUTER JOIN",
        "LEFT JOIN",
        "RIGHT JOIN",
        "INNER JOIN",
        "JOIN",
        "ORDER BY",
        "GROUP BY",
        "HAVING",
        "UNION ALL",
        "UNION",
        "SET",
        "VALUES"
    };

    // SQL keywords recognized by the editor.
    public static readonly string[] EditorKeywords =
    {
        // DML / DQL
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS",
        "INSERT", "INTO", "VALUES",
        "UPDATE", "SET",
        "DELETE",
        // DDL
        "CREATE", "ALTER", "DROP", "TABLE", "VIEW", "INDEX", "SEQUENCE",
        // Joins & ordering
        "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS",
        "ON", "GROUP BY", "ORDER BY", "HAVING", "DISTINCT", "AS", "UNION", "ALL",
        // CTE / hierarchical / Oracle pseudo-columns
        "WITH", "CONNECT BY", "START WITH", "PRIOR", "ROWNUM", "ROWID",
        // Conditional expression
        "CASE", "WHEN", "THEN", "ELSE", "END", "IF", "BEGIN", "END",
        // Transaction / control
        "COMMIT", "ROLLBACK", "SAVEPOINT",
        // Procedural
        "PROCEDURE", "FUNCTION", "PACKAGE", "TRIGGER", "CURSOR", "DECLARE", "IS",
        "AS", "RETURN", "RETURNS",
        // Null handling / constraints
        "NULL", "NOT NULL", "DEFAULT",
        "CONSTRAINT", "PRIMARY KEY", "FOREIGN KEY", "REFERENCES", "UNIQUE", "CHECK",
        // Privileges / execution
        "GRANT", "REVOKE", "EXECUTE", "EXEC", "CALL",
        // Common Oracle functions (highlight as keywords)
        "COUNT", "SUM", "AVG", "MIN", "MAX",
        "NVL", "DECODE", "COALESCE", "TO_DATE", "TO_CHAR", "TO_NUMBER",
        "SYSDATE", "TRUNC", "ROUND", "SUBSTR", "INSTR", "TRIM", "UPPER",
        "LOWER", "LENGTH", "REPLACE",
        // Comparison
        "BETWEEN", "LIKE", "IS NULL", "IS NOT NULL"
    };

    /// <summary>
    /// Pretty-print a SQL batch for the SQL editor with the default options.
    /// </summary>
    public static string FormatForEditor(string sql)
        => SqlPrettyFormatter.Format(sql, SqlFormatOptions.Default).Text;

    /// <summary>
    /// Pretty-print a SQL batch for the SQL editor with explicit style /
    /// keyword-case / indent options.
    /// </summary>
    public static string FormatForEditor(string sql, SqlFormatOptions options)
        => SqlPrettyFormatter.Format(sql, options).Text;

    /// <summary>
    /// Tuple form exposing the <see cref="SqlFormatOutcome.Skipped"/> bit.
    /// </summary>
    public static SqlFormatOutcome FormatForEditorEx(string sql, SqlFormatOptions? options = null)
        => SqlPrettyFormatter.Format(sql, options ?? SqlFormatOptions.Default);
}
