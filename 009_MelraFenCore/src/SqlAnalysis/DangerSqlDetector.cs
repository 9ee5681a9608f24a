/*
 * Scans SQL text for destructive statements and returns them as warnings: blocking for DELETE or
 * UPDATE without WHERE and for TRUNCATE TABLE, non-blocking for DROP TABLE. Analyze first strips
 * line comments, block comments and string literals, then runs one regex pass per statement kind
 * over that copy. NewlyAppearedBlocking compares two warning lists so a caller can pick out the
 * blocking warnings that an edit introduced.
 */
using System.Text.RegularExpressions;

namespace MelraFen.Core.SqlAnalysis;

public record DangerWarning(string Statement, string Reason, bool IsBlocking);

public static class DangerSqlDetector
{
    private static readonly Regex _truncate = new(@"\bTRUNCATE\b\s+TABLE\b\s*([^\s;]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _dropTable = new(@"\bDROP\b\s+TABLE\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<DangerWarning> Analyze(string sql)
    {
        var warnings = new List<DangerWarning>();
        if (string.IsNullOrWhiteSpace(sql)) return warnings;

        var stripped = Regex.Replace(sql, @"--[^\n]*", "");
        stripped = Regex.Replace(stripped, @"/\*.*?\*/", "", RegexOptions.Singleline);
        // Each literal becomes '' so that a WHERE or ';' inside a quoted value can neither satisfy
        // the WHERE check nor end the scanned statement early.
        stripped = Regex.Replace(stripped, @"'(?:[^']|'')*'", "''");

        // The lookbehind skips DELETE after ON, AFTER, BEFORE, FOR, OR, OF or a comma, as in a
        // trigger's "BEFORE DELETE ON". Group 2 runs up to the next ';', so "DELETE FROM t;" gives
        // table "t" and an empty tail, which produces a blocking warning.
        foreach (Match m in Regex.Matches(stripped, @"(?<!(?:\b(?:ON|AFTER|BEFORE|FOR|OR|OF)\s+|,\s*))\bDELETE\b(?:\s+FROM)?\s+(\S+)([^;]*)",
                     RegexOptions.IgnoreCase))
        {
            if (!Regex.IsMatch(m.Groups[2].Value, @"\bWHERE\b", RegexOptions.IgnoreCase))
                warnings.Add(new(m.Value.Trim(),
                    $"WHERE 절 없는 DELETE — 테이블 '{m.Groups[1].Value}' 전체 행이 삭제됩니다!", true));
        }

        foreach (Match m in Regex.Matches(stripped, @"\bUPDATE\b\s+(\S+)\s+SET\b([^;]*)",
                     RegexOptions.IgnoreCase))
        {
            if (!Regex.IsMatch(m.Groups[2].Value, @"\bWHERE\b", RegexOptions.IgnoreCase))
                warnings.Add(new(m.Value.Trim(),
                    $"WHERE 절 없는 UPDATE — 테이블 '{m.Groups[1].Value}' 전체 행이 수정됩니다!", true));
        }

        foreach (Match m in _truncate.Matches(stripped))
            warnings.Add(new(m.Value.Trim(), $"TRUNCATE — 테이블 '{m.Groups[1].Value}' 전체 데이터가 삭제됩니다! (롤백 불가)", true));

        foreach (Match m in _dropTable.Matches(stripped))
            warnings.Add(new(m.Value.Trim(), "DROP TABLE — 테이블이 삭제됩니다!", false));

        return warnings;
    }

    // Sees by the Reason, not the Statement: a fragment rewritten in place has a different
    // Statement but is the same defect.
    public static List<DangerWarning> NewlyAppearedBlocking(
        IEnumerable<DangerWarning> before, IEnumerable<DangerWarning> after)
    {
        var beforeReasons = before
            .Where(w => w.IsBlocking)
            .Select(w => w.Reason)
            .ToHashSet(StringComparer.Ordinal);

        // The Reason embeds the table name, so a second WHERE-less DELETE on a table already
        // flagged before is not reported again.
        return after.Where(w => w.IsBlocking && !beforeReasons.Contains(w.Reason)).ToList();
    }
}
