/*
 * Turns grid edits into DML text and runs it on one IOracleSession. GetPrimaryKeysAsync supplies
 * the key columns that GenerateUpdateDml and GenerateDeleteDml put in their WHERE clauses. The
 * three generators only build strings, and nothing reaches the database until ExecuteDmlAsync
 * sends a preview's Sql. Every cell value is rendered by SqlLiteral, which leaves numbers bare,
 * quotes text and turns "(NULL)" into NULL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;
namespace MelraFen.Core.Services
{
    public class LiveGridService : ILiveGridService
    {
        private readonly IOracleSession _session;
        public LiveGridService(IOracleSession session) { _session = session; }

        public async Task<IReadOnlyList<string>> GetPrimaryKeysAsync(string tableName, CancellationToken ct = default)
        {
            SqlIdentifierGuard.ValidateQualified(tableName, 128); // SQL 인젝션 방어

            // Splits on the last dot, so "HR.EMP" gives owner "HR" and name "EMP", while "EMP"
            // alone gives an empty owner.
            var dot = tableName.LastIndexOf('.');
            var owner = dot >= 0 ? tableName.Substring(0, dot) : "";
            var bareName = dot >= 0 ? tableName.Substring(dot + 1) : tableName;
            // Both names are upper-cased because the dictionary views store unquoted identifiers
            // in upper case, and ORDER BY POSITION keeps a composite key's columns in key order.
            var result = await _session.ExecuteAsync(
                "SELECT cols.COLUMN_NAME FROM ALL_CONSTRAINTS con " +
                "JOIN ALL_CONS_COLUMNS cols   ON con.CONSTRAINT_NAME=cols.CONSTRAINT_NAME AND con.OWNER=cols.OWNER " +
                "WHERE con.CONSTRAINT_TYPE='P' AND con.OWNER = NVL(:owner, SYS_CONTEXT('USERENV','CURRENT_SCHEMA')) AND con.TABLE_NAME = :tableName " +
                "ORDER BY cols.POSITION",
                new Dictionary<string, object?> { ["owner"] = owner.ToUpper(), ["tableName"] = bareName.ToUpper() }, ct);
            var dt = QueryFailureGuard.RequireTable(result, $"{tableName} 기본키 컬럼(ALL_CONSTRAINTS)");
            // Null or blank column names are dropped, and a table with no primary-key constraint
            // yields an empty list.
            return dt.Rows.Cast<System.Data.DataRow>()
                     .Select(r => r["COLUMN_NAME"]?.ToString() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList().AsReadOnly();
        }

        public DmlPreview GenerateUpdateDml(string tableName, IReadOnlyList<string> pkColumns, Dictionary<string, string> oldRow, Dictionary<string, string> newRow)
        {
            // A SET entry is made only for non-key columns whose new value differs from the old
            // one by ordinal string equality; key names are matched ignoring case, and a column
            // absent from oldRow compares as null, so it counts as changed.
            var sets = newRow
                .Where(kv => !pkColumns.Contains(kv.Key, StringComparer.OrdinalIgnoreCase) && oldRow.GetValueOrDefault(kv.Key) != kv.Value)
                .Select(kv => $"{kv.Key} = {SqlLiteral(kv.Value)}").ToList();
            // With no changed column the preview's Sql is a comment line instead of an UPDATE.
            if (!sets.Any()) return new DmlPreview("-- 변경 없음", DmlKind.Update, oldRow, newRow);

            // Key values are read from oldRow, so the WHERE clause targets the row as it was
            // loaded even if a key cell was edited.
            var whereClauses = pkColumns.Select(pk => $"{pk} = {SqlLiteral(oldRow.GetValueOrDefault(pk))}").ToList();
            var sql = $"UPDATE {tableName}\nSET {string.Join(",\n    ", sets)}\nWHERE {string.Join(" AND ", whereClauses)};";
            return new DmlPreview(sql, DmlKind.Update, oldRow, newRow);
        }

        public DmlPreview GenerateInsertDml(string tableName, Dictionary<string, string> newRow)
        {
            var cols = string.Join(", ", newRow.Keys);
            var vals = string.Join(", ", newRow.Values.Select(SqlLiteral));
            var sql = $"INSERT INTO {tableName} ({cols})\nVALUES ({vals});";
            return new DmlPreview(sql, DmlKind.Insert, new Dictionary<string, string>(), newRow);
        }

        public DmlPreview GenerateDeleteDml(string tableName, IReadOnlyList<string> pkColumns, Dictionary<string, string> row)
        {
            // Key values come from the row being deleted, and a key missing from it is rendered
            // through SqlLiteral as NULL.
            var whereClauses = pkColumns.Select(pk => $"{pk} = {SqlLiteral(row.GetValueOrDefault(pk))}").ToList();
            var sql = $"DELETE FROM {tableName}\nWHERE {string.Join(" AND ", whereClauses)};";
            return new DmlPreview(sql, DmlKind.Delete, row, new Dictionary<string, string>());
        }

        public async Task<bool> ExecuteDmlAsync(DmlPreview preview, CancellationToken ct = default)
        {
            // Only IsSuccess is passed back, and no affected-row count is returned.
            var result = await _session.ExecuteAsync(preview.Sql, ct);
            return result.IsSuccess;
        }

        private static string SqlLiteral(string? v)
        {
            // For example, null or "(NULL)" gives NULL, "42" gives 42, "3.5e2" stays unquoted, and
            // "O'Brien" gives 'O''Brien' with the quote doubled.
            if (v == null || v == "(NULL)") return "NULL";
            // The double check uses invariant culture with NumberStyles.Float, so "1,5" is quoted
            // as text, and the finiteness test keeps "NaN" and "Infinity" quoted; a numeric value
            // is returned exactly as typed, so "007" stays 007.
            if (long.TryParse(v, out _) || (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d))) return v;
            return $"'{v.Replace("'", "''")}'";
        }
    }
}
