/*
 * Reads metadata for one MySQL table from information_schema through an IDbSession and returns
 * each answer as a QueryOutcome. Each public method first passes the name through TryValidate. It
 * then runs ProbeAsync, a zero-row SELECT against the qualified table, so a missing or unreadable
 * table comes back as the session's failure. Only after that does it run a parameterized
 * information_schema query and map the DataTable rows with Text, NullableNumber and
 * NullableUnsigned. Comment, partition, storage, statistics and column reads report zero rows
 * after a good probe as Unknown, while constraint and index reads treat zero rows as an empty
 * list. GetStorageAsync also requires the session's current database to match the table's schema
 * before it probes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.MySql;

/// <summary>
/// Reads one table's comment, unique and check constraints, partitions, data size, row estimate,
/// column facts and indexes.
/// Every public method validates the name before any SQL runs, and all but GetStorageAsync probe
/// the table first.
/// </summary>
public sealed class MySqlTableDetailReader : ITableDetailReader
{
    /// <summary>
    /// The only state: every query runs through this session, and its Dialect supplies both table
    /// qualification and identifier checks.
    /// </summary>
    private readonly IDbSession _session;

    public MySqlTableDetailReader(IDbSession session)
    {
        // A null session fails at construction, so no method has to check for it later.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    private const string CommentSql = """
        SELECT TABLE_COMMENT
        FROM   information_schema.TABLES
        WHERE  TABLE_SCHEMA = @schema AND TABLE_NAME = @name
        """;

    public async Task<QueryOutcome<IReadOnlyList<string>>> GetTableCommentAsync(
        ObjectName table, CancellationToken ct = default)
    {
        // Validation runs before any SQL, because ProbeAsync inlines the qualified name into its
        // statement.
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<string>>.Failed(rejected);

        // The probe separates a missing or unreadable table from one that simply has no comment.
        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        // The probe's failure and MissingFeature are passed on unchanged.
        if (!probe.IsSuccess) return QueryOutcome<IReadOnlyList<string>>.Failed(probe.Failure, probe.MissingFeature);

        var query = await _session.ExecuteAsync(CommentSql, TableParams(table), ct).ConfigureAwait(false);
        if (!query.TryGetValue(out var table0))
            return QueryOutcome<IReadOnlyList<string>>.Failed(query.Failure, query.MissingFeature);

        // The probe has just seen the table, so an empty result means it vanished or changed
        // between the two queries.
        if (table0.Rows.Count == 0)
            return QueryOutcome<IReadOnlyList<string>>.Unknown(
                $"'{table}' 이(가) 방금 전 접근 확인에서는 보였는데 코멘트를 다시 읽지 못했어요(그 사이 지워졌을 수 있어요).",
                objectName: $"{table}");
        // Text turns an empty TABLE_COMMENT into null, so a table without a comment yields an
        // empty list and one with a comment yields a single-element list.
        var comment = Text(table0.Rows[0], "TABLE_COMMENT");
        return QueryOutcome<IReadOnlyList<string>>.Ok(
            string.IsNullOrEmpty(comment) ? Array.Empty<string>() : [comment]);
    }

    /// <summary>
    /// Only UNIQUE and CHECK rows are read; primary and foreign keys are excluded here.
    /// </summary>
    private const string ConstraintNamesSql = """
        SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE
        FROM   information_schema.TABLE_CONSTRAINTS
        WHERE  TABLE_SCHEMA = @schema AND TABLE_NAME = @name
          AND  CONSTRAINT_TYPE IN ('UNIQUE', 'CHECK')
        ORDER BY CONSTRAINT_NAME
        """;

    /// <summary>
    /// KEY_COLUMN_USAGE also lists primary and foreign key columns. REFERENCED_TABLE_NAME IS NULL
    /// drops foreign keys and the PRIMARY filter drops the primary key, which leaves
    /// unique-constraint columns in ordinal order.
    /// </summary>
    private const string UniqueColumnsSql = """
        SELECT CONSTRAINT_NAME, COLUMN_NAME, ORDINAL_POSITION
        FROM   information_schema.KEY_COLUMN_USAGE
        WHERE  TABLE_SCHEMA = @schema AND TABLE_NAME = @name
          AND  REFERENCED_TABLE_NAME IS NULL
          AND  CONSTRAINT_NAME <> 'PRIMARY'
        ORDER BY CONSTRAINT_NAME, ORDINAL_POSITION
        """;

    /// <summary>
    /// The filter is by schema alone, so clauses of every table in the schema come back; they are
    /// matched to this table's entries by constraint name below.
    /// </summary>
    private const string CheckClausesSql = """
        SELECT CONSTRAINT_NAME, CHECK_CLAUSE
        FROM   information_schema.CHECK_CONSTRAINTS
        WHERE  CONSTRAINT_SCHEMA = @schema
        """;

    public async Task<QueryOutcome<IReadOnlyList<TableConstraintInfo>>> GetUniqueAndCheckConstraintsAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(rejected);

        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess)
            return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(probe.Failure, probe.MissingFeature);

        var namesResult = await _session.ExecuteAsync(ConstraintNamesSql, TableParams(table), ct)
            .ConfigureAwait(false);
        if (!namesResult.TryGetValue(out var names))
            return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(namesResult.Failure, namesResult.MissingFeature);
        // With no constraints, the column and clause queries are skipped entirely.
        if (names.Rows.Count == 0)
            return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Ok(Array.Empty<TableConstraintInfo>());

        // Entries keep the CONSTRAINT_NAME order of the query, and that order is the order of the
        // result.
        var entries = new List<(string Name, TableConstraintKind Kind)>();
        foreach (DataRow row in names.Rows)
        {
            var name = Text(row, "CONSTRAINT_NAME");
            if (string.IsNullOrEmpty(name)) continue;
            // Since the query admits only UNIQUE and CHECK, any type other than CHECK is treated
            // as Unique.
            var kind = string.Equals(Text(row, "CONSTRAINT_TYPE"), "CHECK", StringComparison.OrdinalIgnoreCase)
                ? TableConstraintKind.Check
                : TableConstraintKind.Unique;
            entries.Add((name, kind));
        }

        // Maps a constraint name to its columns, in ORDINAL_POSITION order as they arrive from the
        // query.
        var uniqueColumns = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // The column query runs only when at least one UNIQUE entry exists; if it fails, the whole
        // result fails.
        if (entries.Any(e => e.Kind == TableConstraintKind.Unique))
        {
            var cols = await _session.ExecuteAsync(UniqueColumnsSql, TableParams(table), ct).ConfigureAwait(false);
            if (!cols.TryGetValue(out var columns))
                return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(cols.Failure, cols.MissingFeature);
            foreach (DataRow row in columns.Rows)
            {
                var name = Text(row, "CONSTRAINT_NAME");
                var column = Text(row, "COLUMN_NAME");
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(column)) continue;
                if (!uniqueColumns.TryGetValue(name, out var list))
                    uniqueColumns[name] = list = [];
                list.Add(column);
            }
        }

        // Maps a constraint name to its clause. If a name repeats, the later row overwrites the
        // earlier one, and a null CHECK_CLAUSE is stored as an empty string.
        var checkClauses = new Dictionary<string, string>(StringComparer.Ordinal);
        if (entries.Any(e => e.Kind == TableConstraintKind.Check))
        {
            var clauses = await _session.ExecuteAsync(CheckClausesSql,
                new Dictionary<string, object?> { ["schema"] = table.Schema }, ct).ConfigureAwait(false);
            if (!clauses.TryGetValue(out var clauseTable))
                return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(clauses.Failure, clauses.MissingFeature);
            foreach (DataRow row in clauseTable.Rows)
            {
                var name = Text(row, "CONSTRAINT_NAME");
                if (!string.IsNullOrEmpty(name))
                    checkClauses[name] = Text(row, "CHECK_CLAUSE") ?? string.Empty;
            }
        }

        // Example: a UNIQUE uq_email with one column row for email becomes (uq_email, Unique,
        // [email], null, null). A CHECK with no matching clause gets null, and a UNIQUE with no
        // column rows gets an empty array.
        return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Ok(entries.Select(entry => new TableConstraintInfo(
            entry.Name,
            entry.Kind,
            entry.Kind == TableConstraintKind.Unique && uniqueColumns.TryGetValue(entry.Name, out var cols)
                ? cols : Array.Empty<string>(),
            entry.Kind == TableConstraintKind.Check && checkClauses.TryGetValue(entry.Name, out var clause)
                ? clause : null,
            null)).ToList());
    }

    /// <summary>
    /// PARTITIONS has one row per subpartition. Ordering by partition and then subpartition
    /// position puts each partition's first row ahead of its subpartition rows.
    /// </summary>
    private const string PartitionsSql = """
        SELECT PARTITION_NAME, PARTITION_ORDINAL_POSITION, PARTITION_METHOD, SUBPARTITION_METHOD,
               PARTITION_EXPRESSION, PARTITION_DESCRIPTION
        FROM   information_schema.PARTITIONS
        WHERE  TABLE_SCHEMA = @schema AND TABLE_NAME = @name
        ORDER BY PARTITION_ORDINAL_POSITION, SUBPARTITION_ORDINAL_POSITION
        """;

    public async Task<QueryOutcome<IReadOnlyList<TablePartitionInfo>>> GetPartitionsAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(rejected);

        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess)
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(probe.Failure, probe.MissingFeature);

        var query = await _session.ExecuteAsync(PartitionsSql, TableParams(table), ct).ConfigureAwait(false);
        if (!query.TryGetValue(out var table0))
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(query.Failure, query.MissingFeature);
        // Even a non-partitioned table yields its marker row, so zero rows means the table is
        // gone. A non-partitioned table therefore ends as Ok with an empty list.
        if (table0.Rows.Count == 0)
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Unknown(
                $"'{table}' 이(가) 방금 전 접근 확인에서는 보였는데 파티션 정보를 다시 읽지 못했어요.",
                objectName: $"{table}");

        var partitions = new List<TablePartitionInfo>();
        // Ordinal set that keeps exactly one entry per partition name.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (DataRow row in table0.Rows)
        {
            var name = Text(row, "PARTITION_NAME");
            if (string.IsNullOrEmpty(name)) continue;   // The non-partitioned marker row.
            if (!seen.Add(name)) continue;   // Later subpartition rows of the same partition.
            // The partitioning method is combined below: RANGE with HASH subpartitions becomes
            // "RANGE-HASH", RANGE alone stays "RANGE", and a missing method gives null.
            var method = Text(row, "PARTITION_METHOD");
            var submethod = Text(row, "SUBPARTITION_METHOD");
            partitions.Add(new TablePartitionInfo(
                name,
                NullableNumber(row, "PARTITION_ORDINAL_POSITION") is { } position ? (int)position : null,
                Text(row, "PARTITION_DESCRIPTION"),
                method is null ? null : submethod is null ? method : $"{method}-{submethod}",
                Text(row, "PARTITION_EXPRESSION"),
                true));
        }
        return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Ok(partitions);
    }

    /// <summary>
    /// DATABASE() gives the session's default schema, or NULL when none is selected.
    /// </summary>
    private const string CurrentSchemaSql = "SELECT DATABASE() AS S";

    private const string StorageSql = """
        SELECT DATA_LENGTH
        FROM   information_schema.TABLES
        WHERE  TABLE_SCHEMA = @schema AND TABLE_NAME = @name
        """;

    /// <summary>
    /// Unlike the other readers, this one checks the current schema before it probes.
    /// </summary>
    public async Task<QueryOutcome<TableStorageInfo>> GetStorageAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<TableStorageInfo>.Failed(rejected);

        // A failed query, no rows, a NULL result or a different schema all give Unknown without
        // probing. The compare ignores case: a default of "shop" accepts "Shop.orders" but rejects
        // "audit.orders".
        var schemaResult = await _session.ExecuteAsync(CurrentSchemaSql, ct).ConfigureAwait(false);
        var schemaTable = schemaResult.TryGetValue(out var s) && s.Rows.Count > 0 ? Text(s.Rows[0], "S") : null;
        if (schemaTable is null || !string.Equals(schemaTable, table.Schema, StringComparison.OrdinalIgnoreCase))
            return QueryOutcome<TableStorageInfo>.Unknown(
                "이 계정으로는 남의 스키마 크기를 읽는 방법을 확인하지 않았습니다.",
                objectName: $"{table}");

        // The probe runs only after the schema check has passed.
        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess) return QueryOutcome<TableStorageInfo>.Failed(probe.Failure, probe.MissingFeature);

        var query = await _session.ExecuteAsync(StorageSql, TableParams(table), ct).ConfigureAwait(false);
        if (!query.TryGetValue(out var table0))
            return QueryOutcome<TableStorageInfo>.Failed(query.Failure, query.MissingFeature);
        if (table0.Rows.Count == 0)
            return QueryOutcome<TableStorageInfo>.Unknown(
                $"'{table}' 이(가) 방금 전 접근 확인에서는 보였는데 크기를 다시 읽지 못했어요.",
                objectName: $"{table}");

        // Holds DATA_LENGTH. A NULL value gives Unknown allocation; any number, zero included, is
        // reported as Allocated with that value.
        var rows = NullableNumber(table0.Rows[0], "DATA_LENGTH");
        return QueryOutcome<TableStorageInfo>.Ok(new TableStorageInfo(
            null,
            rows is null ? TableSpaceAllocation.Unknown : TableSpaceAllocation.Allocated,
            rows,
            null));
    }

    private const string StatisticsSql = """
        SELECT TABLE_ROWS
        FROM   information_schema.TABLES
        WHERE  TABLE_SCHEMA = @schema AND TABLE_NAME = @name
        """;

    /// <summary>
    /// The returned row count is TABLE_ROWS as the server reports it, with the second field always
    /// null.
    /// </summary>
    public async Task<QueryOutcome<TableStatisticsInfo>> GetStatisticsAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<TableStatisticsInfo>.Failed(rejected);

        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess) return QueryOutcome<TableStatisticsInfo>.Failed(probe.Failure, probe.MissingFeature);

        // A NULL TABLE_ROWS passes through as null rather than zero.
        var query = await _session.ExecuteAsync(StatisticsSql, TableParams(table), ct).ConfigureAwait(false);
        if (!query.TryGetValue(out var table0))
            return QueryOutcome<TableStatisticsInfo>.Failed(query.Failure, query.MissingFeature);
        if (table0.Rows.Count == 0)
            return QueryOutcome<TableStatisticsInfo>.Unknown(
                $"'{table}' 이(가) 방금 전 접근 확인에서는 보였는데 통계를 다시 읽지 못했어요.",
                objectName: $"{table}");

        return QueryOutcome<TableStatisticsInfo>.Ok(new TableStatisticsInfo(
            NullableNumber(table0.Rows[0], "TABLE_ROWS"), null));
    }

    private const string ColumnFactsSql = """
        SELECT COLUMN_NAME, CHARACTER_MAXIMUM_LENGTH, CHARACTER_SET_NAME, COLUMN_DEFAULT, EXTRA
        FROM   information_schema.COLUMNS
        WHERE  TABLE_SCHEMA = @schema AND TABLE_NAME = @name
        ORDER BY ORDINAL_POSITION
        """;

    public async Task<QueryOutcome<IReadOnlyList<TableColumnFact>>> GetColumnFactsAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<TableColumnFact>>.Failed(rejected!);

        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess)
            return QueryOutcome<IReadOnlyList<TableColumnFact>>.Failed(probe.Failure, probe.MissingFeature);

        var query = await _session.ExecuteAsync(ColumnFactsSql, TableParams(table), ct).ConfigureAwait(false);
        if (!query.TryGetValue(out var table0))
            return QueryOutcome<IReadOnlyList<TableColumnFact>>.Failed(query.Failure, query.MissingFeature);
        // An existing table always has at least one column, so no rows means it changed in between.
        if (table0.Rows.Count == 0)
            return QueryOutcome<IReadOnlyList<TableColumnFact>>.Unknown(
                $"'{table}' 이(가) 방금 전 접근 확인에서는 보였는데 컬럼을 다시 읽지 못했어요.",
                objectName: $"{table}");

        // Capacity is the row count; rows without a column name are skipped, so the list can end
        // shorter.
        var facts = new List<TableColumnFact>(table0.Rows.Count);
        foreach (DataRow row in table0.Rows)
        {
            var column = Text(row, "COLUMN_NAME");
            // A row without a column name produces no fact.
            if (string.IsNullOrEmpty(column)) continue;
            // Only character columns (those with a character set) count their length in
            // characters; binary and numeric columns get no character length. LONGTEXT's length
            // does not fit an int and is reported as unknown.
            var character = Text(row, "CHARACTER_SET_NAME") is not null;
            var length = character ? NullableUnsigned(row, "CHARACTER_MAXIMUM_LENGTH") : null;
            // Example: a VARCHAR(255) with a character set gives length 255 and "C". A LONGTEXT's
            // 4294967295 exceeds int.MaxValue and gives null. A column without a character set
            // gets null for both. Auto-increment is a case-insensitive search for auto_increment
            // in EXTRA.
            facts.Add(new TableColumnFact(
                column,
                length is > 0 and <= int.MaxValue ? (int)length.Value : null,
                character ? "C" : null,
                Text(row, "COLUMN_DEFAULT"),
                (Text(row, "EXTRA") ?? string.Empty).Contains("auto_increment", StringComparison.OrdinalIgnoreCase),
                // MySQL has no DEFAULT ON NULL.
                false));
        }
        return QueryOutcome<IReadOnlyList<TableColumnFact>>.Ok(facts);
    }

    /// <summary>
    /// STATISTICS has one row per index column. A PRIMARY KEY or UNIQUE constraint is always backed
    /// by an index of the same name, which is how the constraint name is found.
    /// </summary>
    private const string IndexesSql = """
        SELECT s.INDEX_SCHEMA, s.INDEX_NAME, s.NON_UNIQUE, s.INDEX_TYPE, s.SEQ_IN_INDEX, s.COLUMN_NAME,
               s.COLLATION, tc.CONSTRAINT_NAME
        FROM   information_schema.STATISTICS s
        LEFT JOIN information_schema.TABLE_CONSTRAINTS tc
               ON tc.TABLE_SCHEMA = s.TABLE_SCHEMA
              AND tc.TABLE_NAME = s.TABLE_NAME
              AND tc.CONSTRAINT_NAME = s.INDEX_NAME
              AND tc.CONSTRAINT_TYPE IN ('PRIMARY KEY', 'UNIQUE')
        WHERE  s.TABLE_SCHEMA = @schema AND s.TABLE_NAME = @name
        ORDER BY s.INDEX_NAME, s.SEQ_IN_INDEX
        """;

    public async Task<QueryOutcome<IReadOnlyList<TableIndexInfo>>> GetIndexesAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Failed(rejected!);

        // The probe tells a table without indexes (zero rows below) from one that is missing or
        // unreadable.
        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        // Any probe failure is returned as it is, before STATISTICS is read.
        if (!probe.IsSuccess)
            return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Failed(probe.Failure, probe.MissingFeature);

        var query = await _session.ExecuteAsync(IndexesSql, TableParams(table), ct).ConfigureAwait(false);
        if (!query.TryGetValue(out var table0))
            return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Failed(query.Failure, query.MissingFeature);

        // Dictionary enumeration order is not guaranteed, so this list records each index name the
        // first time it is seen.
        var order = new List<string>();
        // One group per index name, holding per-index facts plus a growing list of its columns.
        var groups = new Dictionary<string, (string Owner, string? Type, bool Unique, string? Constraint, List<TableIndexColumn> Columns)>(StringComparer.Ordinal);
        foreach (DataRow row in table0.Rows)
        {
            var name = Text(row, "INDEX_NAME");
            if (string.IsNullOrEmpty(name)) continue;
            // Per-index facts come from the index's first row. Owner falls back to the table's
            // schema, Unique holds only when NON_UNIQUE is 0 (NULL counts as not unique), and
            // Constraint is null for plain indexes.
            if (!groups.TryGetValue(name, out var group))
            {
                group = (Text(row, "INDEX_SCHEMA") ?? table.Schema!, Text(row, "INDEX_TYPE"),
                    NullableNumber(row, "NON_UNIQUE") == 0, Text(row, "CONSTRAINT_NAME"), new List<TableIndexColumn>());
                // The tuple is copied by value, but its Columns list is a shared reference, so
                // appends on later rows reach the stored group.
                groups[name] = group;
                order.Add(name);
            }

            var column = Text(row, "COLUMN_NAME");
            // SEQ_IN_INDEX is the column's position within the index. A COLLATION of "D" marks a
            // descending column; "A" or NULL means ascending.
            var position = NullableNumber(row, "SEQ_IN_INDEX");
            // A functional key part (MySQL 8) has no column name; it is left out of the list.
            if (column is not null && position is not null)
                group.Columns.Add(new TableIndexColumn((int)position.Value, column, null,
                    string.Equals(Text(row, "COLLATION"), "D", StringComparison.OrdinalIgnoreCase)));
        }

        // Indexes keep the INDEX_NAME order of the query.
        return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Ok(order.Select(name =>
        {
            // A NULL INDEX_TYPE is reported as an empty string.
            var g = groups[name];
            return new TableIndexInfo(g.Owner, name, g.Type ?? string.Empty, g.Unique, g.Columns, g.Constraint);
        }).ToList());
    }

    /// <summary>
    /// Unsigned lengths such as LONGTEXT's CHARACTER_MAXIMUM_LENGTH (4294967295) exceed int, so they
    /// are read as ulong and the caller decides what fits.
    /// </summary>
    private static ulong? NullableUnsigned(DataRow row, string column)
        => row.Table.Columns.Contains(column) && row[column] is { } value and not DBNull
            ? Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// LIMIT 0 returns no rows but still makes the server resolve the table and check access. The
    /// name is inlined through Dialect.Qualify, which is why TryValidate must pass first.
    /// </summary>
    private Task<QueryOutcome<DataTable>> ProbeAsync(ObjectName table, CancellationToken ct)
        => _session.ExecuteAsync(
            $"SELECT 1 FROM {_session.Dialect.Qualify(table)} LIMIT 0", ct);

    /// <summary>
    /// Every rejection is a NotSupported DbFailure; on success rejected is null. The checks run in
    /// order: schema present, name non-blank, then each part accepted by the dialect.
    /// </summary>
    private bool TryValidate(ObjectName table, out DbFailure? rejected)
    {
        if (!table.HasSchema)
        {
            rejected = new DbFailure(DbFailureKind.NotSupported, Message:
                $"'{table}' 의 스키마를 모르는 채로 조회하려고 했어요. 접속 계정 것으로 떨어뜨리지 않으려고 조회하지 않았어요.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(table.Name))
        {
            rejected = new DbFailure(DbFailureKind.NotSupported, Message: "테이블 이름 없이 조회하려고 했어요.");
            return false;
        }
        foreach (var part in new[] { table.Schema, table.Name })
        {
            // Empty parts are skipped here; the name has already been required non-blank above, so
            // only the schema part can reach this skip.
            if (string.IsNullOrEmpty(part) || _session.Dialect.IsValidIdentifier(part)) continue;
            rejected = new DbFailure(DbFailureKind.NotSupported, Message:
                $"'{part}' 은(는) 식별자로 쓸 수 없는 이름이에요. SQL 에 이어 붙이지 않았어요.");
            return false;
        }
        rejected = null;
        return true;
    }

    private static Dictionary<string, object?> TableParams(ObjectName table) =>
        new() { ["schema"] = table.Schema, ["name"] = table.Name };

    /// <summary>
    /// A missing column, null, DBNull and empty text all come back as null, so callers test only
    /// for null. Values are formatted with the invariant culture.
    /// </summary>
    private static string? Text(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null || value is DBNull) return null;
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// A missing column or DBNull gives null. Otherwise the value is converted to long with the
    /// invariant culture; this is used for positions, counts, sizes and flags.
    /// </summary>
    private static long? NullableNumber(DataRow row, string column)
        => row.Table.Columns.Contains(column) && row[column] is { } value and not DBNull
            ? Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
