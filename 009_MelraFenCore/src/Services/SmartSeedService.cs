/*
 * Builds INSERT scripts of test rows for a chosen table and every table it reaches through foreign
 * keys. GetFkGraphAsync reads the schema's foreign-key column pairs and table names.
 * GenerateSeedSqlAsync orders the needed tables parents first, then reads each table's columns and
 * primary key and writes one INSERT per row. Each table's generated literals are kept in a shared
 * map, so a child's key column copies a value its parent already produced. That only works because
 * parents are handled before children; tables caught in a cycle fall back to NULL or a guessed
 * key, with warnings.
 */
namespace MelraFen.Core.Services;

using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;
using MelraFen.Core.TestData;

/// <summary>
/// ISmartSeedService 의 Oracle 구현 — 스키마의 외래키 그래프를 읽고, 시작 테이블과 그 부모(조상)
/// 테이블들에 부모 먼저 순서로 INSERT 문을 만든다. 외래키 컬럼은 이미 만든 부모 행의 키 값을 가리킨다.
/// </summary>
public class SmartSeedService : ISmartSeedService
{
    private readonly TestDataGenerator _values = new();
    /// <summary>
    /// Drawn once per nullable non-key column per row, so two runs with the same config give
    /// different NULL patterns.
    /// </summary>
    private readonly Random _rng = new();

    public async Task<FkGraph> GetFkGraphAsync(string owner, IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        // The dictionary stores names in upper case, so the bind uses the upper-cased owner and
        // not the text as passed in.
        var ownerUp = owner.ToUpperInvariant();
        var prm = new Dictionary<string, object> { ["owner"] = ownerUp };

        // Child and parent columns are paired by POSITION, so a composite key gives one edge per
        // column pair. Only keys whose parent is in the same schema are part of the graph.
        const string edgeSql =
            "SELECT cc.TABLE_NAME, cc.COLUMN_NAME, rc.TABLE_NAME AS R_TABLE, rcc.COLUMN_NAME AS R_COLUMN " +
            "FROM ALL_CONSTRAINTS c " +
            "JOIN ALL_CONS_COLUMNS cc ON cc.CONSTRAINT_NAME = c.CONSTRAINT_NAME AND cc.OWNER = c.OWNER " +
            "JOIN ALL_CONSTRAINTS rc ON rc.CONSTRAINT_NAME = c.R_CONSTRAINT_NAME AND rc.OWNER = c.R_OWNER " +
            "JOIN ALL_CONS_COLUMNS rcc ON rcc.CONSTRAINT_NAME = rc.CONSTRAINT_NAME AND rcc.OWNER = rc.OWNER AND rcc.POSITION = cc.POSITION " +
            "WHERE c.CONSTRAINT_TYPE = 'R' AND c.OWNER = :owner AND c.R_OWNER = :owner " +
            "ORDER BY cc.TABLE_NAME, c.CONSTRAINT_NAME, cc.POSITION";
        var edgeTable = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(edgeSql, prm, ct), $"{ownerUp} 외래키 목록(ALL_CONSTRAINTS)");
        // An edge with any empty name is dropped, so every edge kept has all four parts.
        var edges = edgeTable.Rows.Cast<DataRow>().Select(r => new FkEdge(
            r["TABLE_NAME"]?.ToString() ?? "", r["COLUMN_NAME"]?.ToString() ?? "",
            r["R_TABLE"]?.ToString() ?? "", r["R_COLUMN"]?.ToString() ?? ""))
            .Where(e => e.ChildTable.Length > 0 && e.ChildColumn.Length > 0 && e.ParentTable.Length > 0 && e.ParentColumn.Length > 0)
            .ToList();

        var tableTable = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync("SELECT TABLE_NAME FROM ALL_TABLES WHERE OWNER = :owner ORDER BY TABLE_NAME", prm, ct),
            $"{ownerUp} 테이블 목록(ALL_TABLES)");
        var tables = tableTable.Rows.Cast<DataRow>().Select(r => r["TABLE_NAME"]?.ToString() ?? "")
            .Where(t => t.Length > 0).ToList();

        return new FkGraph(edges.AsReadOnly(), tables.AsReadOnly());
    }

    public async Task<SeedResult> GenerateSeedSqlAsync(SeedConfig config, IOracleSession session,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(config.Owner);
        SqlIdentifierGuard.ValidateQualified(config.RootTable);
        var ownerUp = config.Owner.ToUpperInvariant();
        var root    = config.RootTable.ToUpperInvariant();
        // A RowCount of zero or less still gives one row per table.
        var rows    = Math.Max(1, config.RowCount);
        var warnings = new List<string>();

        var graph = await GetFkGraphAsync(ownerUp, session, ct);
        // The root must be one of the owner's tables; the name is compared without regard to case.
        if (!graph.Tables.Contains(root, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{ownerUp}.{root} 테이블을 찾을 수 없습니다.");

        var order = OrderParentsFirst(root, graph, warnings);
        var statements = new List<string>();
        // Generated key literals per table and column, by row index, so child rows can point at them.
        var generated = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);

        for (int t = 0; t < order.Count; t++)
        {
            ct.ThrowIfCancellationRequested();
            var table = order[t];
            // Two more queries run for each table in the order, on top of the two graph queries.
            var columns = await GetColumnsAsync(ownerUp, table, session, warnings, ct);
            var pkCols  = await GetPrimaryKeyColumnsAsync(ownerUp, table, session, ct);
            var fkEdges = graph.Edges.Where(e => string.Equals(e.ChildTable, table, StringComparison.OrdinalIgnoreCase)).ToList();
            // Columns other tables point at get row-unique values too, not only the primary key.
            var keyCols = new HashSet<string>(pkCols, StringComparer.OrdinalIgnoreCase);
            // Example: if ORDERS.CUST_ID points at CUSTOMERS.CUST_NO, then CUST_NO gets 1, 2, 3 …
            // in CUSTOMERS even when it is not the primary key.
            foreach (var e in graph.Edges.Where(e => string.Equals(e.ParentTable, table, StringComparison.OrdinalIgnoreCase)))
                keyCols.Add(e.ParentColumn);

            var tableValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in columns) tableValues[c.ColumnName] = new List<string>(rows);
            // The table is registered before its rows are filled, and its lists then grow by one
            // literal per row.
            generated[table] = tableValues;

            var target  = OracleIdentifierQuoter.QuoteQualified(ownerUp, table);
            var colList = string.Join(", ", columns.Select(c => OracleIdentifierQuoter.Quote(c.ColumnName)));

            // Rows count from 1, so the key literals start at 1.
            for (int row = 1; row <= rows; row++)
            {
                // Own values first, so a self-referencing key can point at this row's key.
                var literals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in columns)
                {
                    // Foreign-key columns are skipped in this pass and filled in the second pass
                    // below.
                    if (fkEdges.Any(e => string.Equals(e.ChildColumn, c.ColumnName, StringComparison.OrdinalIgnoreCase))) continue;
                    // Key columns get the row number. A nullable non-key column becomes NULL when
                    // the draw falls below NullableRatio; for example, 0.2 gives NULL about one
                    // time in five. Otherwise the test-data generator supplies the value.
                    literals[c.ColumnName] = keyCols.Contains(c.ColumnName)
                        ? KeyLiteral(c, row)
                        : c.Nullable && _rng.NextDouble() < config.NullableRatio
                            ? "NULL"
                            : _values.PreviewValue(c, row);
                }
                // Only the foreign-key columns are still missing here. A self-reference can now
                // find this row's own key in literals.
                foreach (var c in columns.Where(c => !literals.ContainsKey(c.ColumnName)))
                    literals[c.ColumnName] = ForeignKeyLiteral(table, c, row, fkEdges, generated, literals, warnings);

                // Literals are stored by row index, so a child's row r can pick the parent's row
                // r.
                foreach (var c in columns) tableValues[c.ColumnName].Add(literals[c.ColumnName]);
                statements.Add($"INSERT INTO {target} ({colList}) VALUES ({string.Join(", ", columns.Select(c => literals[c.ColumnName]))})");
            }
            // Progress is a whole percentage of tables done. With 3 tables it reports 33, 66 and
            // then 100.
            progress?.Report((t + 1) * 100 / order.Count);
        }

        // Distinct is needed because a missing parent warning is added once per row.
        return new SeedResult(statements.AsReadOnly(), order.AsReadOnly(), warnings.Distinct().ToList().AsReadOnly());
    }

    /// <summary>
    /// The root and every table it depends on through foreign keys, parents before children.
    /// Tables caught in a cycle are appended in name order with a warning; their keys into tables
    /// not yet generated fall back to NULL where allowed.
    /// </summary>
    private static List<string> OrderParentsFirst(string root, FkGraph graph, List<string> warnings)
    {
        // This is a breadth-first walk from child to parent, so only ancestors of the root are
        // collected and child tables are not.
        var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        var queue  = new Queue<string>(needed);
        while (queue.Count > 0)
        {
            var t = queue.Dequeue();
            foreach (var e in graph.Edges.Where(e => string.Equals(e.ChildTable, t, StringComparison.OrdinalIgnoreCase)))
                if (needed.Add(e.ParentTable)) queue.Enqueue(e.ParentTable);
        }

        var order = new List<string>();
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool progressed = true;
        // Each pass places, in name order, every table whose parents are all placed. A table
        // placed early in a pass can free a later one in the same pass. For ORDERS → CUSTOMERS,
        // CUSTOMERS is placed first and then ORDERS. The loop stops on a pass that places nothing.
        while (order.Count < needed.Count && progressed)
        {
            progressed = false;
            foreach (var t in needed.Where(n => !placed.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList())
            {
                // Self-references do not hold a table back.
                var parents = graph.Edges
                    .Where(e => string.Equals(e.ChildTable, t, StringComparison.OrdinalIgnoreCase)
                             && !string.Equals(e.ParentTable, t, StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.ParentTable);
                if (parents.All(placed.Contains))
                {
                    order.Add(t);
                    placed.Add(t);
                    progressed = true;
                }
            }
        }
        // These are tables in a cycle or tables that depend on one.
        var cyclic = needed.Where(n => !placed.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (cyclic.Count > 0)
        {
            warnings.Add($"외래키 순환이 있어 순서를 정할 수 없는 테이블: {string.Join(", ", cyclic)}");
            order.AddRange(cyclic);
        }
        return order;
    }

    /// <summary>
    /// Binary and LOB-locator types are left out of the INSERT; a mandatory one is reported.
    /// Virtual and identity columns are left to the database.
    /// </summary>
    private static async Task<List<ColumnInfo>> GetColumnsAsync(string owner, string table,
        IOracleSession session, List<string> warnings, CancellationToken ct)
    {
        // HIDDEN_COLUMN = 'NO' keeps system-hidden columns out of the column list.
        const string sql =
            "SELECT COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE, VIRTUAL_COLUMN, IDENTITY_COLUMN " +
            "FROM ALL_TAB_COLS WHERE OWNER = :owner AND TABLE_NAME = :tableName AND HIDDEN_COLUMN = 'NO' " +
            "ORDER BY COLUMN_ID";
        var dt = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(sql, new Dictionary<string, object> { ["owner"] = owner, ["tableName"] = table }, ct),
            $"{owner}.{table} 컬럼 목록(ALL_TAB_COLS)");

        var list = new List<ColumnInfo>();
        foreach (DataRow r in dt.Rows)
        {
            var name = r["COLUMN_NAME"]?.ToString() ?? "";
            var type = r["DATA_TYPE"]?.ToString() ?? "";
            // Only an explicit 'N' marks a column as mandatory; NULL or any other value counts as
            // nullable.
            var nullable = r["NULLABLE"]?.ToString() != "N";
            if (r["VIRTUAL_COLUMN"]?.ToString() == "YES") continue;
            if (r["IDENTITY_COLUMN"]?.ToString() == "YES")
            {
                warnings.Add($"{table}.{name}: ID(IDENTITY) 컬럼은 데이터베이스가 채우도록 비워 둡니다.");
                continue;
            }
            // The type is compared in upper case. A nullable binary column is dropped without a
            // warning, because leaving it out of the INSERT gives it NULL.
            if (type.ToUpperInvariant() is "BLOB" or "RAW" or "LONG RAW" or "BFILE")
            {
                if (!nullable) warnings.Add($"{table}.{name}: {type} 컬럼은 값을 만들 수 없습니다 (NOT NULL 이라 INSERT 가 실패할 수 있습니다).");
                continue;
            }
            list.Add(new ColumnInfo
            {
                ColumnName    = name,
                DataType      = type,
                DataLength    = ReadInt(r, "DATA_LENGTH"),
                DataPrecision = ReadInt(r, "DATA_PRECISION"),
                DataScale     = ReadInt(r, "DATA_SCALE"),
                Nullable      = nullable,
            });
        }
        return list;
    }

    private static async Task<List<string>> GetPrimaryKeyColumnsAsync(string owner, string table,
        IOracleSession session, CancellationToken ct)
    {
        const string sql =
            "SELECT cc.COLUMN_NAME FROM ALL_CONSTRAINTS c " +
            "JOIN ALL_CONS_COLUMNS cc ON cc.CONSTRAINT_NAME = c.CONSTRAINT_NAME AND cc.OWNER = c.OWNER " +
            "WHERE c.OWNER = :owner AND c.TABLE_NAME = :tableName AND c.CONSTRAINT_TYPE = 'P' ORDER BY cc.POSITION";
        var dt = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(sql, new Dictionary<string, object> { ["owner"] = owner, ["tableName"] = table }, ct),
            $"{owner}.{table} 기본키(ALL_CONSTRAINTS)");
        return dt.Rows.Cast<DataRow>().Select(r => r["COLUMN_NAME"]?.ToString() ?? "").Where(n => n.Length > 0).ToList();
    }

    /// <summary>A value unique to the row, so keys never collide: 1, 2, 3 … in the column's type.</summary>
    private static string KeyLiteral(ColumnInfo c, int row)
    {
        var type = c.DataType.ToUpperInvariant();
        // Row 3 gives 3 for numeric types, DATE '2000-01-01' + 3 for date and timestamp types, and
        // '3' for every other type.
        if (type is "NUMBER" or "INTEGER" or "FLOAT" or "BINARY_FLOAT" or "BINARY_DOUBLE")
            return row.ToString();
        if (type == "DATE" || type.StartsWith("TIMESTAMP", StringComparison.Ordinal))
            return $"DATE '2000-01-01' + {row}";
        return "'" + row.ToString() + "'";
    }

    /// <summary>
    /// Child row r points at parent row ((r − 1) mod rows) + 1. A parent not generated yet (a cycle)
    /// gives NULL, or a warning when the column is mandatory.
    /// </summary>
    private static string ForeignKeyLiteral(string table, ColumnInfo c, int row, List<FkEdge> fkEdges,
        Dictionary<string, Dictionary<string, List<string>>> generated, Dictionary<string, string> ownRow,
        List<string> warnings)
    {
        // The caller only passes columns that have an edge, so First finds one. When a column has
        // several edges, the first in edge order wins.
        var edge = fkEdges.First(e => string.Equals(e.ChildColumn, c.ColumnName, StringComparison.OrdinalIgnoreCase));

        if (string.Equals(edge.ParentTable, table, StringComparison.OrdinalIgnoreCase))
        {
            // A self-reference is left empty when it may be; otherwise the row points at itself.
            if (c.Nullable) return "NULL";
            // A mandatory self-reference copies the referenced column's literal from this row if
            // the first pass set it. Otherwise it makes a fresh row key.
            return ownRow.TryGetValue(edge.ParentColumn, out var self) ? self : KeyLiteral(c, row);
        }

        // Parent and child both have rows entries, so the modulo keeps the index in range. With 5
        // rows, child row 3 reads index 2, the parent's third row. A parent column that was left
        // out of the INSERT (identity or binary) has no list and falls through to the cases below.
        if (generated.TryGetValue(edge.ParentTable, out var parent)
            && parent.TryGetValue(edge.ParentColumn, out var parentValues) && parentValues.Count > 0)
            return parentValues[(row - 1) % parentValues.Count];

        // This point is reached when the parent has not been generated yet because of a cycle, or
        // when the parent column has no values.
        if (c.Nullable) return "NULL";
        warnings.Add($"{table}.{c.ColumnName}: 부모 {edge.ParentTable} 행이 아직 없어 외래키 값을 맞출 수 없습니다.");
        // The mandatory column gets a row key that may not exist in the parent, so the insert can
        // break the constraint.
        return KeyLiteral(c, row);
    }

    private static int? ReadInt(DataRow row, string column)
    {
        object? value = row[column];
        if (value is null || value == DBNull.Value) return null;
        // Convert.ToInt32 reads a numeric dictionary value of any boxed type as an int.
        return Convert.ToInt32(value);
    }
}
