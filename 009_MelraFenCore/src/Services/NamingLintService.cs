/*
 * Checks naming conventions for one owner's schema by querying the ALL_TABLES, ALL_TAB_COLUMNS,
 * ALL_CONSTRAINTS and ALL_INDEXES views. LintAsync runs the four checks one after another, and
 * each appends to one shared list. Issues therefore come out grouped as tables, columns,
 * constraints and then indexes, each group in its query's ORDER BY. Each issue carries an object
 * kind, a qualified name, a rule code, a message and a suggestion. For tables and columns the
 * suggestion comes from ToUpperSnake; for constraints and indexes it is built from a fixed prefix.
 */
using System.Text.RegularExpressions;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

using System.Data;
using MelraFen.Core.Connection;

public class NamingLintService : INamingLintService
{
    /// <summary>
    /// Requires an uppercase letter first, then only uppercase letters, digits and underscores. It
    /// is case-sensitive, so an empty name, a lowercase letter, a space, $ or # fails, for example
    /// "Order_Items" or "ORDER$LOG".
    /// </summary>
    private const string UpperSnakePattern = @"^[A-Z][A-Z0-9_]*$";

    public async Task<IReadOnlyList<NamingIssue>> LintAsync(
        string owner, IOracleSession session, CancellationToken ct = default)
    {
        // owner는 바인드 파라미터로만 전달되지만, 호출자가 무엇을 넘기든 방어적으로 형식을 검증한다.
        SqlIdentifierGuard.ValidateQualified(owner, maxLength: 128);
        // The checks run in sequence on the same session and list; an exception in one stops the
        // later checks, and the partial list is not returned.
        var issues = new List<NamingIssue>();
        await CheckTablesAsync(owner, session, issues, ct);
        await CheckColumnsAsync(owner, session, issues, ct);
        await CheckConstraintsAsync(owner, session, issues, ct);
        await CheckIndexesAsync(owner, session, issues, ct);
        return issues.AsReadOnly();
    }

    private static async Task CheckTablesAsync(string owner, IOracleSession session,
        List<NamingIssue> issues, CancellationToken ct)
    {
        DataTable tablesResult = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                "SELECT TABLE_NAME FROM ALL_TABLES WHERE OWNER = :owner ORDER BY TABLE_NAME",
                new Dictionary<string, object?> { ["owner"] = owner.ToUpperInvariant() }, ct),
            $"{owner} 스키마 테이블 목록(ALL_TABLES)");
        foreach (DataRow row in tablesResult.Rows)
        {
            ct.ThrowIfCancellationRequested();
            string name = row["TABLE_NAME"]?.ToString() ?? "";
            // The match is case-sensitive, so table names stored in mixed or lower case fail.
            if (!Regex.IsMatch(name, UpperSnakePattern))
            {
                issues.Add(new NamingIssue("TABLE", name, "RULE-N001",
                    "테이블명은 UPPER_SNAKE_CASE여야 합니다",
                    $"RULE-N001: '{name}' → '{ToUpperSnake(name)}' (UPPER_SNAKE_CASE)"));
            }
        }
    }

    private static async Task CheckColumnsAsync(string owner, IOracleSession session,
        List<NamingIssue> issues, CancellationToken ct)
    {
        DataTable colsResult = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                "SELECT TABLE_NAME, COLUMN_NAME FROM ALL_TAB_COLUMNS WHERE OWNER = :owner ORDER BY TABLE_NAME, COLUMN_ID",
                new Dictionary<string, object?> { ["owner"] = owner.ToUpperInvariant() }, ct),
            $"{owner} 스키마 컬럼 목록(ALL_TAB_COLUMNS)");
        foreach (DataRow row in colsResult.Rows)
        {
            ct.ThrowIfCancellationRequested();
            string table = row["TABLE_NAME"]?.ToString() ?? "";
            string col   = row["COLUMN_NAME"]?.ToString() ?? "";
            if (!Regex.IsMatch(col, UpperSnakePattern))
            {
                // The column is reported as TABLE.COLUMN, so the same column name in different
                // tables stays distinguishable.
                issues.Add(new NamingIssue("COLUMN", $"{table}.{col}", "RULE-N002",
                    "컬럼명은 UPPER_SNAKE_CASE여야 합니다",
                    $"RULE-N002: '{col}' → '{ToUpperSnake(col)}' (UPPER_SNAKE_CASE)"));
            }
        }
    }

    private static async Task CheckConstraintsAsync(string owner, IOracleSession session,
        List<NamingIssue> issues, CancellationToken ct)
    {
        // Only primary key (P) and foreign key (R) constraints are read; unique and check
        // constraints are not examined.
        DataTable consResult = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                "SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE, TABLE_NAME FROM ALL_CONSTRAINTS WHERE OWNER = :owner AND CONSTRAINT_TYPE IN ('P','R') ORDER BY TABLE_NAME, CONSTRAINT_NAME",
                new Dictionary<string, object?> { ["owner"] = owner.ToUpperInvariant() }, ct),
            $"{owner} 스키마 제약조건 목록(ALL_CONSTRAINTS)");
        foreach (DataRow row in consResult.Rows)
        {
            ct.ThrowIfCancellationRequested();
            string name  = row["CONSTRAINT_NAME"]?.ToString() ?? "";
            string type  = row["CONSTRAINT_TYPE"]?.ToString() ?? "";
            string table = row["TABLE_NAME"]?.ToString() ?? "";

            // Unlike the UPPER_SNAKE_CASE checks, this prefix test ignores case, so pk_orders
            // passes.
            if (type == "P" && !name.StartsWith("PK_", StringComparison.OrdinalIgnoreCase))
                issues.Add(new NamingIssue("PK_CONSTRAINT", $"{table}.{name}", "RULE-N003",
                    "PK 제약조건명은 'PK_'로 시작해야 합니다",
                    $"RULE-N003: '{name}' → 'PK_{table}' (PK_ 접두사 필요)"));

            if (type == "R" && !name.StartsWith("FK_", StringComparison.OrdinalIgnoreCase))
                issues.Add(new NamingIssue("FK_CONSTRAINT", $"{table}.{name}", "RULE-N004",
                    "FK 제약조건명은 'FK_'로 시작해야 합니다",
                    $"RULE-N004: '{name}' → 'FK_{table}_...' (FK_ 접두사 필요)"));
        }
    }

    private static async Task CheckIndexesAsync(string owner, IOracleSession session,
        List<NamingIssue> issues, CancellationToken ct)
    {
        // GENERATED = 'N' leaves out indexes with system-generated names. TABLE_OWNER selects
        // indexes by the owner of their table, not the owner of the index.
        DataTable idxResult = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                "SELECT INDEX_NAME, TABLE_NAME FROM ALL_INDEXES WHERE TABLE_OWNER = :owner AND GENERATED = 'N' ORDER BY TABLE_NAME, INDEX_NAME",
                new Dictionary<string, object?> { ["owner"] = owner.ToUpperInvariant() }, ct),
            $"{owner} 스키마 인덱스 목록(ALL_INDEXES)");
        // One pattern object is reused for every index row, and its prefix test ignores case.
        var validPrefix = new Regex(@"^(PK_|UK_|IX_)", RegexOptions.IgnoreCase);
        foreach (DataRow row in idxResult.Rows)
        {
            ct.ThrowIfCancellationRequested();
            string name  = row["INDEX_NAME"]?.ToString() ?? "";
            string table = row["TABLE_NAME"]?.ToString() ?? "";
            if (!validPrefix.IsMatch(name))
                issues.Add(new NamingIssue("INDEX", $"{table}.{name}", "RULE-N005",
                    "인덱스명은 'PK_', 'UK_', 'IX_' 중 하나로 시작해야 합니다",
                    $"RULE-N005: '{name}' → 'IX_{table}_...' (PK_/UK_/IX_ 접두사 필요)"));
        }
    }

    /// <summary>
    /// Builds the suggested name by inserting an underscore at each lowercase-to-uppercase
    /// boundary, uppercasing the result, then turning spaces and hyphens into underscores. For
    /// example, "orderItems" becomes "order_Items" and then "ORDER_ITEMS", and "my-table" becomes
    /// "MY_TABLE". Leading digits and other characters are kept, so the suggestion need not match
    /// UpperSnakePattern.
    /// </summary>
    private static string ToUpperSnake(string name)
        => Regex.Replace(name, @"([a-z])([A-Z])", "$1_$2")
               .ToUpperInvariant()
               .Replace(' ', '_')
               .Replace('-', '_');
}
