/*
 * Builds Oracle SQL that swaps chosen columns for masked expressions. It can show the first rows
 * before and after masking, or copy a whole table into a new one with the masks applied. Both
 * public methods check every identifier with SqlIdentifierGuard before building any SQL,
 * upper-case owner and table names, and wrap them in double quotes. MaskSqlExpr turns each rule
 * into one SQL expression and is shared by the preview query and the CREATE TABLE AS SELECT, so
 * the preview shows the same transformation the target receives. Preview lets query failures throw
 * through QueryFailureGuard, while apply reports every failure in its result.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

/// <summary>
/// DataMask 서비스: 마스킹 미리보기(SELECT) + 타겟 적용(CTAS).
/// </summary>
public class DataMaskService : IDataMaskService
{
    public async Task<MaskPreviewResult> PreviewAsync(
        string owner, string tableName,
        IReadOnlyList<MaskRule> rules,
        IOracleSession session,
        CancellationToken ct = default)
    {
        // Validation runs before the empty-rules check, so a bad owner or table name throws even
        // when there is nothing to preview.
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(tableName);
        foreach (var r in rules) SqlIdentifierGuard.ValidateQualified(r.ColumnName);

        // Only owner and table are upper-cased; rule column names are quoted exactly as given, and
        // Oracle compares quoted identifiers case-sensitively.
        var ownerUp = owner.ToUpperInvariant();
        var tableUp = tableName.ToUpperInvariant();

        // With no rules no query is sent and an empty result comes back.
        if (rules.Count == 0)
            return new MaskPreviewResult(Array.Empty<MaskPreviewRow>());

        var origCols = string.Join(", ", rules.Select(r => $"\"{r.ColumnName}\""));
        var origSql  = $"SELECT {origCols} FROM \"{ownerUp}\".\"{tableUp}\" WHERE ROWNUM <= 10";
        var origDt = QueryFailureGuard.RequireTable(await session.ExecuteAsync(origSql, ct), ownerUp + "." + tableUp + " 원본값 미리보기");

        // Each masked expression is aliased back to its column name, so both tables are read below
        // with the same rule.ColumnName key.
        var maskCols = string.Join(", ", rules.Select(r =>
        {
            var expr = MaskSqlExpr(r);
            return $"{expr} \"{r.ColumnName}\"";
        }));
        var maskSql = $"SELECT {maskCols} FROM \"{ownerUp}\".\"{tableUp}\" WHERE ROWNUM <= 10";
        var maskDt = QueryFailureGuard.RequireTable(await session.ExecuteAsync(maskSql, ct), ownerUp + "." + tableUp + " 마스킹 결과 미리보기");

        var rows = new List<MaskPreviewRow>();
        var rcount = origDt.Rows.Count;
        // The result is flattened to one entry per column per row, row by row: 3 rules over 10
        // returned rows give 30 entries.
        for (int i = 0; i < rcount; i++)
        {
            var origRow = origDt.Rows[i];
            var maskRow = maskDt.Rows[i];
            foreach (var rule in rules)
            {
                // DBNull becomes a plain null so callers need no DataTable types.
                var orig = origRow[rule.ColumnName] == DBNull.Value ? null : origRow[rule.ColumnName]?.ToString();
                var mask = maskRow[rule.ColumnName] == DBNull.Value ? null : maskRow[rule.ColumnName]?.ToString();
                rows.Add(new MaskPreviewRow(rule.ColumnName, orig, mask));
            }
        }
        return new MaskPreviewResult(rows);
    }

    public async Task<MaskApplyResult> ApplyToTargetAsync(
        string owner,
        string sourceTable,
        string targetTable,
        IReadOnlyList<MaskRule> rules,
        IOracleSession session,
        CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(sourceTable);
        SqlIdentifierGuard.ValidateQualified(targetTable);
        foreach (var r in rules) SqlIdentifierGuard.ValidateQualified(r.ColumnName);

        var ownerUp = owner.ToUpperInvariant();
        var srcUp   = sourceTable.ToUpperInvariant();
        var tgtUp   = targetTable.ToUpperInvariant();

        try
        {
            // Reads the source columns in COLUMN_ID order with bind variables, so the target keeps
            // the source's column order.
            var colSql = @"SELECT COLUMN_NAME FROM ALL_TAB_COLUMNS
 WHERE OWNER = :owner AND TABLE_NAME = :tableName
 ORDER BY COLUMN_ID";
            var pars = new Dictionary<string, object> { ["owner"] = ownerUp, ["tableName"] = srcUp };
            var colDt = QueryFailureGuard.RequireTable(await session.ExecuteAsync(colSql, pars, ct), ownerUp + "." + srcUp + " 컬럼 목록(ALL_TAB_COLUMNS)");

            // Rules are keyed by upper-cased column name; two rules that differ only in case make
            // ToDictionary throw, which the catch below turns into an error result.
            var ruleMap = rules.ToDictionary(r => r.ColumnName.ToUpperInvariant(), r => r);

            var colExprs = new List<string>();
            foreach (DataRow row in colDt.Rows)
            {
                var col = row[0]?.ToString() ?? "";
                // Columns without a rule are copied unchanged.
                if (ruleMap.TryGetValue(col.ToUpperInvariant(), out var rule))
                    colExprs.Add($"{MaskSqlExpr(rule)} \"{col}\"");
                else
                    colExprs.Add($"\"{col}\"");
            }

            var selectList = string.Join(",\n       ", colExprs);
            // Example: owner hr, source emp, target emp_m gives CREATE TABLE "HR"."EMP_M" AS
            // SELECT … FROM "HR"."EMP"; the target is always created under the same owner.
            var ctasSql = $"CREATE TABLE \"{ownerUp}\".\"{tgtUp}\" AS\nSELECT {selectList}\n  FROM \"{ownerUp}\".\"{srcUp}\"";

            var ctasResult = await session.ExecuteAsync(ctasSql, ct);
            // A failed CTAS returns zero rows with the driver's message instead of throwing.
            if (!ctasResult.IsSuccess)
                return new MaskApplyResult(0, ctasResult.ErrorMessage);

            var cntSql = $"SELECT COUNT(*) CNT FROM \"{ownerUp}\".\"{tgtUp}\"";
            var cntResult = await session.ExecuteAsync(cntSql, ct);
            // By this point the target table exists, so this message says it was created even
            // though its row count could not be read.
            if (!cntResult.IsSuccess || cntResult.Data == null || cntResult.Data.Rows.Count == 0)
            {
                var reason = string.IsNullOrWhiteSpace(cntResult.ErrorMessage) ? "드라이버가 오류 메시지를 주지 않았습니다." : cntResult.ErrorMessage!;
                return new MaskApplyResult(0, ownerUp + "." + tgtUp + " 은(는) 만들어졌지만 행 수를 읽지 못했습니다 — " + reason);
            }
            var rowCount = Convert.ToInt64(cntResult.Data.Rows[0]["CNT"]);
            return new MaskApplyResult(rowCount, null);
        }
        catch (Exception ex)
        {
            // Any exception, including guard and duplicate-rule failures, becomes a zero-row
            // result carrying the exception message.
            return new MaskApplyResult(0, ex.Message);
        }
    }

    /// <summary>
    /// Secret salt for the Hash rule, one per run, so a masked value can't be looked up from a
    /// table of hashes of every possible value. Equal values still hash alike within a run.
    /// </summary>
    private static readonly string HashSalt = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    /// <summary>MaskKind → Oracle SQL 표현식</summary>
    private static string MaskSqlExpr(MaskRule rule)
    {
        // Partial keeps the first two and last two characters: 'ABCDEFGH' (length 8) becomes 'AB'
        // + 4 stars + 'GH'. A value of length 4 or less becomes all stars, so 'ABCD' gives '****'.
        // Fixed inserts the value as a quoted literal. A kind not listed leaves the column
        // unchanged.
        return rule.Kind switch
        {
            MaskKind.Redact  => $"'***'",
            MaskKind.Hash    => $"STANDARD_HASH('{HashSalt}' || \"{rule.ColumnName}\", 'SHA256')",
            MaskKind.Partial => $"CASE WHEN LENGTH(\"{rule.ColumnName}\") > 4 THEN " +
                                $"SUBSTR(\"{rule.ColumnName}\",1,2)" +
                                $"||RPAD('*',GREATEST(LENGTH(\"{rule.ColumnName}\")-4,0),'*')" +
                                $"||SUBSTR(\"{rule.ColumnName}\",-2)" +
                                $" ELSE RPAD('*',LENGTH(\"{rule.ColumnName}\"),'*') END",
            MaskKind.Fixed   => $"'{EscapeSingleQuote(rule.FixedValue ?? "")}'",
            // Fake: random letters of the original length, so no real value is copied.
            MaskKind.Fake    => $"DBMS_RANDOM.STRING('U', LENGTH(\"{rule.ColumnName}\"))",
            _                => $"\"{rule.ColumnName}\""
        };
    }

    /// <summary>
    /// Doubling each quote keeps a fixed value inside one SQL string literal, so O'Neil becomes
    /// O''Neil.
    /// </summary>
    private static string EscapeSingleQuote(string s) => s.Replace("'", "''");
}
