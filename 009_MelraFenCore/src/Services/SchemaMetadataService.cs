/*
 * Reads Oracle data dictionary views through an IOracleSession to produce table, column,
 * primary-key, foreign-key and DDL metadata. GetTablesAsync runs three queries in order (tables,
 * columns, primary-key columns) and joins them in memory: columns by an "OWNER.TABLE" key and key
 * flags by a "TABLE.COLUMN" key. Each query result is passed to QueryFailureGuard.RequireTable
 * with a descriptive label before its rows are read. The other two methods each issue one query
 * and map its rows directly.
 */
using System.Data;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public class SchemaMetadataService : ISchemaMetadataService
{
    private readonly IOracleSession _session;

    public SchemaMetadataService(IOracleSession session) => _session = session;

    public async Task<IReadOnlyList<TableMeta>> GetTablesAsync(string? tableFilter = null, CancellationToken ct = default)
    {
        // The filter is bound as a parameter to LIKE, so callers supply the pattern themselves,
        // for example "EMP%". A null filter gives "1=1" with no parameter, which selects every
        // visible table.
        var whereClause = tableFilter != null ? "t.TABLE_NAME LIKE :tableFilter" : "1=1";
        var param = new Dictionary<string, object>();
        if (tableFilter != null) param["tableFilter"] = tableFilter;

        var tablesResult = await _session.ExecuteAsync(
            $"SELECT t.OWNER, t.TABLE_NAME, NVL(tc.COMMENTS,'') AS COMMENTS " +
            $"FROM ALL_TABLES t LEFT JOIN ALL_TAB_COMMENTS tc " +
            $"ON t.OWNER = tc.OWNER AND t.TABLE_NAME = tc.TABLE_NAME AND tc.TABLE_TYPE = 'TABLE' " +
            $"WHERE {whereClause} ORDER BY t.TABLE_NAME", param, ct);

        // Rows with an empty table name are dropped. Owner and comment default to "" when missing.
        var tableNames = QueryFailureGuard.RequireTable(tablesResult, "테이블 목록(ALL_TABLES)").Rows.Cast<System.Data.DataRow>()
            .Select(r => new { Owner = r["OWNER"]?.ToString() ?? "", TableName = r["TABLE_NAME"]?.ToString() ?? "", Comments = r["COMMENTS"]?.ToString() ?? "" })
            .Where(t => !string.IsNullOrEmpty(t.TableName)).ToList();

        // With no tables there is nothing to attach, so the column and key queries are skipped.
        if (tableNames.Count == 0) return Array.Empty<TableMeta>();

        // The same WHERE clause is reused with its alias rewritten from t to c, together with the
        // same parameter dictionary, so the filter also limits the columns. Ordering by COLUMN_ID
        // keeps each table's columns in definition order.
        var c = await _session.ExecuteAsync(
            "SELECT c.OWNER, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, " +
            "       NVL(TO_CHAR(c.DATA_LENGTH),'') AS DATA_LENGTH, " +
            "       c.NULLABLE, c.DATA_DEFAULT, " +
            "       NVL(cc.COMMENTS,'') AS COMMENTS " +
            "FROM ALL_TAB_COLUMNS c " +
            "LEFT JOIN ALL_COL_COMMENTS cc " +
            "  ON c.OWNER=cc.OWNER AND c.TABLE_NAME=cc.TABLE_NAME AND c.COLUMN_NAME=cc.COLUMN_NAME " +
            $"WHERE {whereClause.Replace("t.TABLE_NAME", "c.TABLE_NAME")} ORDER BY c.TABLE_NAME, c.COLUMN_ID", param, ct);

        // The key is "OWNER.TABLE" (for example "HR.EMP") and is compared case-insensitively, so
        // same-named tables in different schemas keep separate column lists.
        var colsByTable = new Dictionary<string, List<(string Name, string Type, string Len, string Nullable, string Default, string Comment)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in QueryFailureGuard.RequireTable(c, "컬럼 목록(ALL_TAB_COLUMNS)").Rows.Cast<System.Data.DataRow>())
        {
            var tbl = row["TABLE_NAME"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(tbl)) continue;
            var key = (row["OWNER"]?.ToString() ?? "") + "." + tbl;
            // The first row seen for a table creates its list. Later rows append to that list in
            // query order.
            if (!colsByTable.TryGetValue(key, out var list)) { list = new(); colsByTable[key] = list; }
            list.Add((row["COLUMN_NAME"]?.ToString() ?? "", row["DATA_TYPE"]?.ToString() ?? "",
                      row["DATA_LENGTH"]?.ToString() ?? "", row["NULLABLE"]?.ToString() ?? "",
                      row["DATA_DEFAULT"]?.ToString() ?? "", row["COMMENTS"]?.ToString() ?? ""));
        }

        // This query has no table filter and binds no parameters. It returns the primary-key
        // columns of every constraint the session can see.
        var pk = await _session.ExecuteAsync(
            "SELECT cols.TABLE_NAME, cols.COLUMN_NAME " +
            "FROM ALL_CONSTRAINTS con JOIN ALL_CONS_COLUMNS cols " +
            "  ON con.CONSTRAINT_NAME=cols.CONSTRAINT_NAME AND con.OWNER=cols.OWNER " +
            "WHERE con.CONSTRAINT_TYPE='P'", ct);
        // Entries look like "EMP.EMP_ID" and are matched case-insensitively when the columns are
        // built below.
        var pkSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in QueryFailureGuard.RequireTable(pk, "기본키 목록(ALL_CONSTRAINTS/ALL_CONS_COLUMNS)").Rows.Cast<System.Data.DataRow>())
        {
            var tbl = row["TABLE_NAME"]?.ToString() ?? "";
            var col = row["COLUMN_NAME"]?.ToString() ?? "";
            if (!string.IsNullOrEmpty(tbl) && !string.IsNullOrEmpty(col)) pkSet.Add($"{tbl}.{col}");
        }

        var result = new List<TableMeta>(tableNames.Count);
        foreach (var t in tableNames)
        {
            var cols = new List<ColumnMeta>();
            // A table with no matching column rows still produces a TableMeta, with an empty
            // column list.
            if (colsByTable.TryGetValue(t.Owner + "." + t.TableName, out var cs))
                cols.AddRange(cs.Select(c => new ColumnMeta(c.Name, c.Type, c.Len, c.Nullable, c.Default, c.Comment, pkSet.Contains($"{t.TableName}.{c.Name}"))));
            result.Add(new TableMeta(t.TableName, t.Comments, cols.AsReadOnly()));
        }
        return result.AsReadOnly();
    }

    public async Task<IReadOnlyList<ForeignKeyMeta>> GetForeignKeysAsync(CancellationToken ct = default)
    {
        // The referencing constraint a is joined to its target b through
        // R_CONSTRAINT_NAME/R_OWNER. Columns are paired by POSITION, so a two-column key yields
        // two rows, each mapping one source column to its matching target column.
        var r = await _session.ExecuteAsync(
            "SELECT a.CONSTRAINT_NAME AS FK_NAME, " +
            "       a.TABLE_NAME AS FROM_TABLE, ac.COLUMN_NAME AS FROM_COLUMN, " +
            "       b.TABLE_NAME AS TO_TABLE, bc.COLUMN_NAME AS TO_COLUMN " +
            "FROM ALL_CONSTRAINTS a " +
            "JOIN ALL_CONS_COLUMNS ac ON a.CONSTRAINT_NAME=ac.CONSTRAINT_NAME AND a.OWNER=ac.OWNER " +
            "JOIN ALL_CONSTRAINTS b ON a.R_CONSTRAINT_NAME=b.CONSTRAINT_NAME AND a.R_OWNER=b.OWNER " +
            "JOIN ALL_CONS_COLUMNS bc ON b.CONSTRAINT_NAME=bc.CONSTRAINT_NAME AND b.OWNER=bc.OWNER AND ac.POSITION=bc.POSITION " +
            "WHERE a.CONSTRAINT_TYPE='R' ORDER BY a.TABLE_NAME, a.CONSTRAINT_NAME", ct);

        return QueryFailureGuard.RequireTable(r, "외래키 목록(ALL_CONSTRAINTS)").Rows.Cast<System.Data.DataRow>()
            .Select(row => new ForeignKeyMeta(
                row["FK_NAME"]?.ToString() ?? "", row["FROM_TABLE"]?.ToString() ?? "",
                row["FROM_COLUMN"]?.ToString() ?? "", row["TO_TABLE"]?.ToString() ?? "",
                row["TO_COLUMN"]?.ToString() ?? ""))
            .ToList().AsReadOnly();
    }

    public async Task<string> GetTableDdlAsync(string tableName, CancellationToken ct = default)
    {
        var sql = "SELECT DBMS_METADATA.GET_DDL('TABLE', :tableName) AS DDL FROM DUAL";
        // The name is uppercased before binding, so "emp" is looked up as "EMP".
        var prm = new Dictionary<string, object> { ["tableName"] = tableName.ToUpperInvariant() };
        var r = await _session.ExecuteAsync(sql, prm, ct);
        var table = QueryFailureGuard.RequireTable(r, $"{tableName} 테이블 DDL(DBMS_METADATA.GET_DDL)");
        // No row gives an empty string, and a null DDL value also ends as empty.
        if (table.Rows.Count == 0) return string.Empty;
        return table.Rows[0]["DDL"]?.ToString() ?? string.Empty;
    }
}
