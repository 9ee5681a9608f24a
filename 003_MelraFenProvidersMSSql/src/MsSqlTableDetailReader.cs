using System.Data;
using System.Globalization;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.MSSql;

/// <summary>
/// The SQL Server counterpart of the Oracle table-detail reader: the table's comment
/// (the <c>MS_Description</c> extended property), its unique / check constraints, its
/// partitions, and its storage, row count and statistics — read from the catalog for the given
/// <see cref="ObjectName"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Who's allowed through, and who isn't.</b> The identifiers are validated first, and a probe
/// runs against <see cref="ObjectName"/> itself (<c>SELECT TOP 0 …</c>) before any catalog query
/// about the table, so a schema or a table the account can't see comes back as a failed
/// <see cref="QueryOutcome{T}"/> and no SQL is built from identifiers the session can't check.
/// Storage is only read for a table in the session's own schema; any other table's storage is
/// <b>Unknown</b>, said plainly, not an approximation dressed up as a fact.
/// </para>
/// <para>
/// <b>Partitions.</b> The partitions are read from the partition function/scheme of the heap or
/// clustered index (<see cref="GetPartitionsAsync"/>), together with the partition key columns
/// in partition-ordinal order. A table that isn't partitioned has none.
/// </para>
/// </remarks>
public sealed class MsSqlTableDetailReader : ITableDetailReader
{
    private const string CommentSql = """
        SELECT CAST(ep.value AS NVARCHAR(MAX)) AS TABLE_COMMENT
        FROM   sys.extended_properties ep
        JOIN   sys.objects o ON o.object_id = ep.major_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        WHERE  ep.class = 1 AND ep.minor_id = 0 AND ep.name = 'MS_Description'
          AND  s.name = @schema AND o.name = @name
        """;

    private const string ConstraintNamesSql = """
        SELECT kc.name AS CONSTRAINT_NAME, 'UNIQUE' AS CONSTRAINT_TYPE, CAST(NULL AS NVARCHAR(MAX)) AS CHECK_DEF,
               CAST(NULL AS NVARCHAR(20)) AS STATUS
        FROM   sys.key_constraints kc
        JOIN   sys.objects o ON o.object_id = kc.parent_object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        WHERE  kc.type = 'UQ' AND s.name = @schema AND o.name = @name
        UNION ALL
        SELECT cc.name, 'CHECK', cc.definition,
               CASE WHEN cc.is_disabled = 1 THEN 'DISABLED' ELSE 'ENABLED' END
        FROM   sys.check_constraints cc
        JOIN   sys.objects o ON o.object_id = cc.parent_object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        WHERE  s.name = @schema AND o.name = @name
        ORDER BY CONSTRAINT_NAME
        """;

    private const string UniqueColumnsSql = """
        SELECT kc.name AS CONSTRAINT_NAME, c.name AS COLUMN_NAME, ic.key_ordinal AS ORDINAL_POSITION
        FROM   sys.key_constraints kc
        JOIN   sys.index_columns ic ON ic.object_id = kc.parent_object_id AND ic.index_id = kc.unique_index_id
        JOIN   sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
        JOIN   sys.objects o ON o.object_id = kc.parent_object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        WHERE  kc.type = 'UQ' AND s.name = @schema AND o.name = @name AND ic.is_included_column = 0
        ORDER BY kc.name, ic.key_ordinal
        """;

    private const string PartitionsSql = """
        SELECT p.partition_number AS PARTITION_NUMBER,
               pf.type_desc       AS PARTITION_METHOD,
               prv.value          AS BOUNDARY_VALUE
        FROM   sys.partitions p
        JOIN   sys.objects o ON o.object_id = p.object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        JOIN   sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
        JOIN   sys.partition_schemes ps ON ps.data_space_id = i.data_space_id
        JOIN   sys.partition_functions pf ON pf.function_id = ps.function_id
        LEFT JOIN sys.partition_range_values prv
               ON prv.function_id = pf.function_id
              AND prv.boundary_id = p.partition_number - pf.boundary_value_on_right
        WHERE  s.name = @schema AND o.name = @name AND i.index_id IN (0, 1)
        ORDER BY p.partition_number
        """;

    private const string PartitionKeySql = """
        SELECT c.name AS KEY_COLUMN
        FROM   sys.indexes i
        JOIN   sys.objects o ON o.object_id = i.object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        JOIN   sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.partition_ordinal > 0
        JOIN   sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
        WHERE  s.name = @schema AND o.name = @name AND i.index_id IN (0, 1)
        ORDER BY ic.partition_ordinal
        """;

    private const string CurrentSchemaSql = "SELECT SCHEMA_NAME() AS S";

    private const string StorageSql = """
        SELECT
          SUM(CASE WHEN ps.index_id IN (0, 1) THEN ps.in_row_data_page_count + ps.row_overflow_used_page_count ELSE 0 END) * 8192 AS TABLE_BYTES,
          SUM(ps.lob_used_page_count) * 8192 AS LOB_BYTES
        FROM   sys.dm_db_partition_stats ps
        JOIN   sys.objects o ON o.object_id = ps.object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        WHERE  s.name = @schema AND o.name = @name
        """;

    private const string RowCountSql = """
        SELECT SUM(p.rows) AS NUM_ROWS
        FROM   sys.partitions p
        JOIN   sys.objects o ON o.object_id = p.object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        WHERE  s.name = @schema AND o.name = @name AND p.index_id IN (0, 1)
        """;

    private const string LastAnalyzedSql = """
        SELECT MAX(sp.last_updated) AS LAST_UPDATED
        FROM   sys.stats st
        JOIN   sys.objects o ON o.object_id = st.object_id
        JOIN   sys.schemas s ON s.schema_id = o.schema_id
        CROSS APPLY sys.dm_db_stats_properties(st.object_id, st.stats_id) sp
        WHERE  s.name = @schema AND o.name = @name
        """;

    private readonly IDbSession _session;

    /// <summary>
    /// Creates a reader over the given session. The session is used but not
    /// disposed — it belongs to whoever built it.
    /// </summary>
    public MsSqlTableDetailReader(IDbSession session)
        => _session = session ?? throw new ArgumentNullException(nameof(session));

    /// <inheritdoc />
    public async Task<QueryOutcome<IReadOnlyList<string>>> GetTableCommentAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<string>>.Failed(rejected);
        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess)
            return QueryOutcome<IReadOnlyList<string>>.Failed(probe.Failure!, probe.MissingFeature);

        var result = await _session.ExecuteAsync(CommentSql, TableParams(table), ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var data)) return QueryOutcome<IReadOnlyList<string>>.Failed(result.Failure!, result.MissingFeature);
        // A table without MS_Description gives an empty list. An empty description is treated the
        // same way.
        if (data.Rows.Count == 0) return QueryOutcome<IReadOnlyList<string>>.Ok(Array.Empty<string>());
        var comment = Text(data.Rows[0], "TABLE_COMMENT");
        return QueryOutcome<IReadOnlyList<string>>.Ok(
            string.IsNullOrEmpty(comment) ? [] : [comment]);
    }

    /// <inheritdoc />
    public async Task<QueryOutcome<IReadOnlyList<TableConstraintInfo>>> GetUniqueAndCheckConstraintsAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(rejected);
        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess)
            return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(probe.Failure!, probe.MissingFeature);

        var names = await _session.ExecuteAsync(ConstraintNamesSql, TableParams(table), ct).ConfigureAwait(false);
        if (!names.TryGetValue(out var nameRows)) return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(names.Failure!, names.MissingFeature);
        if (nameRows.Rows.Count == 0) return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Ok(Array.Empty<TableConstraintInfo>());

        var rows = new List<(string Name, TableConstraintKind Kind, string? CheckDef, string? Status)>();
        foreach (DataRow row in nameRows.Rows)
        {
            var name = Text(row, "CONSTRAINT_NAME") ?? "";
            // Rows without a name are dropped, because the name is the key that joins them to
            // their unique columns.
            if (string.IsNullOrEmpty(name)) continue;
            var isCheck = string.Equals(Text(row, "CONSTRAINT_TYPE"), "CHECK", StringComparison.OrdinalIgnoreCase);
            rows.Add((name,
                      isCheck ? TableConstraintKind.Check : TableConstraintKind.Unique,
                      isCheck ? Text(row, "CHECK_DEF") : null,
                      isCheck ? Text(row, "STATUS") : null));
        }

        // The unique keys' columns come from a second read, made only when the table
        // has at least one unique constraint, grouped by the constraint's own name.
        var uniqueColumns = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Check constraints carry no columns here, so the second read is skipped when every
        // constraint is a check.
        if (rows.Any(r => r.Kind == TableConstraintKind.Unique))
        {
            var cols = await _session.ExecuteAsync(UniqueColumnsSql, TableParams(table), ct).ConfigureAwait(false);
            if (!cols.TryGetValue(out var colRows)) return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(cols.Failure!, cols.MissingFeature);
            foreach (DataRow row in colRows.Rows)
            {
                var name = Text(row, "CONSTRAINT_NAME");
                var column = Text(row, "COLUMN_NAME");
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(column)) continue;
                if (!uniqueColumns.TryGetValue(name, out var list)) uniqueColumns[name] = list = [];
                list.Add(column);
            }
        }

        return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Ok(rows
            .Select(r => new TableConstraintInfo(
                r.Name, r.Kind,
                r.Kind == TableConstraintKind.Unique && uniqueColumns.TryGetValue(r.Name, out var c)
                    ? c : Array.Empty<string>(),
                r.CheckDef, r.Status))
            .ToList());
    }

    /// <inheritdoc />
    // One row per partition of the heap or clustered index (a table that isn't partitioned has
    // none) and, when there is at least one, the partition key columns in partition-ordinal order.
    public async Task<QueryOutcome<IReadOnlyList<TablePartitionInfo>>> GetPartitionsAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(rejected);
        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess)
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(probe.Failure!, probe.MissingFeature);

        var parts = await _session.ExecuteAsync(PartitionsSql, TableParams(table), ct).ConfigureAwait(false);
        if (!parts.TryGetValue(out var partRows))
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(parts.Failure!, parts.MissingFeature);
        if (partRows.Rows.Count == 0)
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Ok(Array.Empty<TablePartitionInfo>());

        // Key columns are only read once at least one partition exists. The same key text is
        // attached to every partition.
        var keys = await _session.ExecuteAsync(PartitionKeySql, TableParams(table), ct).ConfigureAwait(false);
        if (!keys.TryGetValue(out var keyRows)) return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(keys.Failure!, keys.MissingFeature);
        var keyNames = keyRows.Rows.Cast<DataRow>().Select(r => Text(r, "KEY_COLUMN"))
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!).ToList();
        var keyText = keyNames.Count > 0 ? string.Join(", ", keyNames) : null;

        var list = new List<TablePartitionInfo>();
        foreach (DataRow row in partRows.Rows)
        {
            var number = NullableNumber(row, "PARTITION_NUMBER");
            list.Add(new TablePartitionInfo(
                number.HasValue ? $"P{number.Value}" : "P?",
                number.HasValue ? (int)number.Value : null,
                Text(row, "BOUNDARY_VALUE"),
                Text(row, "PARTITION_METHOD"),
                keyText, true));
        }
        return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Ok(list);
    }

    /// <summary>
    /// The table's storage from <c>dm_db_partition_stats</c>: the in-row and row-overflow bytes of
    /// the heap or clustered index, and the LOB bytes. It is only read for a table in the
    /// session's own schema; any other table's storage comes back <b>unknown</b> rather than a
    /// fabricated number.
    /// </summary>
    public async Task<QueryOutcome<TableStorageInfo>> GetStorageAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<TableStorageInfo>.Failed(rejected);
        // The schema check comes before the probe. A table in another schema returns Unknown
        // without any query being run against it.
        var current = await _session.ExecuteAsync(CurrentSchemaSql, ct).ConfigureAwait(false);
        // A failed or empty SCHEMA_NAME() read leaves actorSchema null, which also leads to
        // Unknown rather than Failed.
        var actorSchema = current.TryGetValue(out var c) && c.Rows.Count > 0 ? Text(c.Rows[0], "S") : null;
        if (actorSchema is null || !string.Equals(actorSchema, table.Schema,
                StringComparison.OrdinalIgnoreCase))
        {
            return QueryOutcome<TableStorageInfo>.Unknown(
                "이 계정으로는 남의 스키마 크기를 읽는 방법을 확인하지 않았습니다.", null, table.ToString());
        }

        var access = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!access.IsSuccess)
            return QueryOutcome<TableStorageInfo>.Failed(access.Failure!, access.MissingFeature);
        var st = await _session.ExecuteAsync(StorageSql, TableParams(table), ct).ConfigureAwait(false);
        if (!st.TryGetValue(out var data)) return QueryOutcome<TableStorageInfo>.Failed(st.Failure!, st.MissingFeature);
        if (data.Rows.Count == 0)
        {
            return QueryOutcome<TableStorageInfo>.Unknown(
                $"'{table}' 이(가) 방금 전 접근 확인에서는 보였는데 크기를 다시 읽지 못했어요.", null, table.ToString());
        }

        var tableBytes = NullableNumber(data.Rows[0], "TABLE_BYTES");
        var lobBytes = NullableNumber(data.Rows[0], "LOB_BYTES");

        // SUM over no matching stats rows is NULL, so a null tableBytes is reported as Unknown
        // rather than zero.
        return QueryOutcome<TableStorageInfo>.Ok(new TableStorageInfo(null,
            tableBytes.HasValue
                ? TableSpaceAllocation.Allocated : TableSpaceAllocation.Unknown,
            tableBytes, lobBytes));
    }

    /// <summary>
    /// <c>NumRows</c> is the live sum over the table's own heap or clustered-index
    /// <c>sys.partitions</c> rows, scoped to the table; <c>LastAnalyzed</c> is the most recent
    /// update of the table's statistics objects (<c>sys.dm_db_stats_properties</c>). Both may
    /// be <see langword="null"/> when the account can't see the rows or statistics — never an
    /// invented zero. Judging freshness against the live rows is left to the caller.
    /// </summary>
    public async Task<QueryOutcome<TableStatisticsInfo>> GetStatisticsAsync(
        ObjectName table, CancellationToken ct = default)
    {
        if (!TryValidate(table, out var rejected)) return QueryOutcome<TableStatisticsInfo>.Failed(rejected);
        var probe = await ProbeAsync(table, ct).ConfigureAwait(false);
        if (!probe.IsSuccess)
            return QueryOutcome<TableStatisticsInfo>.Failed(probe.Failure!, probe.MissingFeature);

        var rows = await _session.ExecuteAsync(RowCountSql, TableParams(table), ct).ConfigureAwait(false);
        if (!rows.TryGetValue(out var rowData)) return QueryOutcome<TableStatisticsInfo>.Failed(rows.Failure!, rows.MissingFeature);
        // Without visible partitions the count stays null, never zero.
        var numRows = rowData.Rows.Count > 0 ? NullableNumber(rowData.Rows[0], "NUM_ROWS") : null;

        var last = await _session.ExecuteAsync(LastAnalyzedSql, TableParams(table), ct).ConfigureAwait(false);
        if (!last.TryGetValue(out var lastData)) return QueryOutcome<TableStatisticsInfo>.Failed(last.Failure!, last.MissingFeature);
        // MAX over no statistics objects is NULL, which arrives as DBNull. The pattern match turns
        // that into null rather than throwing on a cast.
        DateTime? lastAnalyzed = lastData.Rows.Count > 0 && lastData.Rows[0]["LAST_UPDATED"] is DateTime dt
            ? dt : null;
        return QueryOutcome<TableStatisticsInfo>.Ok(new TableStatisticsInfo(numRows, lastAnalyzed));
    }

    // --- internals ------------------------------------------------------------------

    private Task<QueryOutcome<DataTable>> ProbeAsync(ObjectName table, CancellationToken ct)
        => _session.ExecuteAsync($"SELECT TOP 0 1 AS PROBE FROM {_session.Dialect.Qualify(table)}", ct);

    private bool TryValidate(ObjectName table, out DbFailure? rejected)
    {
        // An unqualified name would resolve against the session's default schema, so a schema is
        // required rather than letting the lookup fall back to the account's own.
        if (!table.HasSchema)
        {
            rejected = new DbFailure(DbFailureKind.InvalidRequest, null,
                $"'{table}' 의 스키마를 모르는 채로 조회하려고 했어요. 접속 계정 것으로 떨어뜨리지 않으려고 조회하지 않았어요.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(table.Name))
        {
            rejected = new DbFailure(DbFailureKind.InvalidRequest, null,
                "테이블 이름 없이 조회하려고 했어요.");
            return false;
        }
        foreach (var part in new[] { table.Schema, table.Name })
        {
            // Each part must pass the dialect's identifier check before Qualify puts it into the
            // probe text. Every catalog query afterwards takes the names as parameters.
            if (!string.IsNullOrEmpty(part) && !_session.Dialect.IsValidIdentifier(part))
            {
                rejected = new DbFailure(DbFailureKind.InvalidRequest, null,
                    $"'{part}' 은(는) 식별자로 쓸 수 없는 이름이에요. SQL 에 이어 붙이지 않았어요.");
                return false;
            }
        }
        rejected = null;
        return true;
    }

    private static Dictionary<string, object?> TableParams(ObjectName table) => new()
    {
        ["schema"] = table.Schema,
        ["name"] = table.Name
    };

    /// <summary>
    /// A column missing from the result and an empty string both come back null, so callers can't
    /// tell NULL, empty and absent apart.
    /// </summary>
    private static string? Text(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null or DBNull) return null;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static long? NullableNumber(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        // Convert.ToInt64 throws when the value isn't numeric or doesn't fit in 64 bits. A null or
        // DBNull value comes back null instead.
        return value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
}
