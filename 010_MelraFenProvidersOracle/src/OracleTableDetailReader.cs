/*
 * Reads Oracle data-dictionary facts about one schema-qualified table (comment, unique and check
 * constraints, partitions, storage, statistics, per-column facts and indexes) through
 * parameterized SELECTs run on the injected IDbSession. Each public reader first rejects a name
 * lacking schema or table name via Invalid, binds the trimmed owner and name through Binds, and
 * passes any session failure on as Failed together with its MissingFeature. An empty result set
 * becomes Unknown with the not-found reason, except for constraints and indexes, where the
 * ALL_TABLES presence probe decides between an empty Ok list and Unknown. Row values go through
 * the Text, NullableLong and NullableDate helpers, which read absent columns, DBNull and empty
 * strings as null. The session is the only shared state, so the readers do not depend on each
 * other or on call order.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.Oracle;

/// <summary>
/// Provider-specific dictionary facts for the selected-table read-only browser. The read layer keeps all
/// wording; rows come only from bounded SELECTs against the ALL_*/USER_* dictionary and opaque values (partition
/// bounds, predicates, index expressions, defaults) stay opaque text.
/// </summary>
public sealed class OracleTableDetailReader : ITableDetailReader
{
    /// <summary>Table comment.</summary>
    internal const string CommentSql = @"
SELECT COMMENTS
FROM   ALL_TAB_COMMENTS
WHERE  OWNER = :owner
  AND  TABLE_NAME = :tableName
  AND  TABLE_TYPE = 'TABLE'";

    /// <summary>Unique and check constraints with their columns.</summary>
    internal const string ConstraintsSql = @"
SELECT c.CONSTRAINT_NAME,
       c.CONSTRAINT_TYPE,
       c.STATUS,
       c.SEARCH_CONDITION,
       cc.COLUMN_NAME,
       cc.POSITION
FROM   ALL_CONSTRAINTS  c,
       ALL_CONS_COLUMNS cc
WHERE  c.OWNER = :owner
  AND  c.TABLE_NAME = :tableName
  AND  c.CONSTRAINT_TYPE IN ('U', 'C')
  AND  cc.OWNER (+) = c.OWNER
  AND  cc.CONSTRAINT_NAME (+) = c.CONSTRAINT_NAME
  AND  cc.TABLE_NAME (+) = c.TABLE_NAME
ORDER BY c.CONSTRAINT_TYPE DESC, c.CONSTRAINT_NAME, cc.POSITION, cc.COLUMN_NAME";

    /// <summary>Table presence probe.</summary>
    internal const string TableVisibleSql = @"
SELECT COUNT(*) AS CNT
FROM   ALL_TABLES
WHERE  OWNER = :owner
  AND  TABLE_NAME = :tableName";

    /// <summary>Partition headline.</summary>
    internal const string PartitionHeadSql = @"
SELECT t.PARTITIONED,
       p.PARTITIONING_TYPE,
       p.SUBPARTITIONING_TYPE,
       (SELECT LISTAGG(k.COLUMN_NAME, ', ') WITHIN GROUP (ORDER BY k.COLUMN_POSITION)
        FROM   ALL_PART_KEY_COLUMNS k
        WHERE  k.OWNER = t.OWNER
          AND  k.NAME = t.TABLE_NAME
          AND  k.OBJECT_TYPE = 'TABLE') AS KEY_COLUMNS
FROM   ALL_TABLES t,
       ALL_PART_TABLES p
WHERE  t.OWNER = :owner
  AND  t.TABLE_NAME = :tableName
  AND  p.OWNER (+) = t.OWNER
  AND  p.TABLE_NAME (+) = t.TABLE_NAME";

    /// <summary>Partition rows.</summary>
    internal const string PartitionRowsSql = @"
SELECT PARTITION_NAME,
       PARTITION_POSITION,
       HIGH_VALUE,
       SEGMENT_CREATED
FROM   ALL_TAB_PARTITIONS
WHERE  TABLE_OWNER = :owner
  AND  TABLE_NAME = :tableName
ORDER BY PARTITION_POSITION";

    /// <summary>Storage headline and tablespace.</summary>
    internal const string StorageHeadSql = @"
SELECT t.TABLESPACE_NAME,
       t.SEGMENT_CREATED,
       USER AS SESSION_USERNAME
FROM   ALL_TABLES t
WHERE  t.OWNER = :owner
  AND  t.TABLE_NAME = :tableName";

    /// <summary>Own-segment bytes — rows whose segment lives under the selected table's own schema plus its LOB segments.</summary>
    internal const string StorageBytesSql = @"
SELECT CASE WHEN s.SEGMENT_NAME = :tableName
             AND s.SEGMENT_TYPE IN ('TABLE', 'TABLE PARTITION', 'TABLE SUBPARTITION')
            THEN 'TABLE' ELSE 'LOB' END AS PART,
       SUM(s.BYTES) AS BYTES,
       COUNT(*)     AS SEGMENTS
FROM   USER_SEGMENTS s
WHERE  (s.SEGMENT_NAME = :tableName
        AND s.SEGMENT_TYPE IN ('TABLE', 'TABLE PARTITION', 'TABLE SUBPARTITION'))
   OR  s.SEGMENT_NAME IN (SELECT l.SEGMENT_NAME FROM USER_LOBS l WHERE l.TABLE_NAME = :tableName
                          UNION ALL
                          SELECT l.INDEX_NAME   FROM USER_LOBS l WHERE l.TABLE_NAME = :tableName)
GROUP BY CASE WHEN s.SEGMENT_NAME = :tableName
               AND s.SEGMENT_TYPE IN ('TABLE', 'TABLE PARTITION', 'TABLE SUBPARTITION')
              THEN 'TABLE' ELSE 'LOB' END";

    /// <summary>Count of already-allocated pieces when the head row says segments were deferred.</summary>
    internal const string CreatedPartitionsSql = @"
SELECT (SELECT COUNT(*) FROM ALL_TAB_PARTITIONS
        WHERE TABLE_OWNER = :owner AND TABLE_NAME = :tableName AND SEGMENT_CREATED = 'YES')
     + (SELECT COUNT(*) FROM ALL_TAB_SUBPARTITIONS
        WHERE TABLE_OWNER = :owner AND TABLE_NAME = :tableName AND SEGMENT_CREATED = 'YES') AS CREATED
FROM   DUAL";

    /// <summary>Statistics row.</summary>
    internal const string StatisticsSql = @"
SELECT NUM_ROWS,
       LAST_ANALYZED
FROM   ALL_TABLES
WHERE  OWNER = :owner
  AND  TABLE_NAME = :tableName";

    /// <summary>Per-column dictionary facts.</summary>
    internal const string ColumnFactsSql = @"
SELECT COLUMN_NAME,
       CHAR_LENGTH,
       CHAR_USED,
       DATA_DEFAULT,
       IDENTITY_COLUMN,
       DEFAULT_ON_NULL
FROM   ALL_TAB_COLUMNS
WHERE  OWNER = :owner
  AND  TABLE_NAME = :tableName
ORDER BY COLUMN_ID";

    /// <summary>Legacy fallback for releases whose ALL_TAB_COLUMNS predates the identity/default-on-null columns.</summary>
    internal const string ColumnFactsLegacySql = @"
SELECT COLUMN_NAME,
       CHAR_LENGTH,
       CHAR_USED,
       DATA_DEFAULT
FROM   ALL_TAB_COLUMNS
WHERE  OWNER = :owner
  AND  TABLE_NAME = :tableName
ORDER BY COLUMN_ID";

    /// <summary>Indexes.</summary>
    internal const string IndexesSql = @"
SELECT i.OWNER AS INDEX_OWNER,
       i.INDEX_NAME,
       i.INDEX_TYPE,
       i.UNIQUENESS,
       ic.COLUMN_POSITION,
       ic.COLUMN_NAME,
       ic.DESCEND
FROM   ALL_INDEXES     i,
       ALL_IND_COLUMNS ic
WHERE  i.TABLE_OWNER = :owner
  AND  i.TABLE_NAME = :tableName
  AND  ic.INDEX_OWNER (+) = i.OWNER
  AND  ic.INDEX_NAME (+) = i.INDEX_NAME
ORDER BY i.OWNER, i.INDEX_NAME, ic.COLUMN_POSITION";

    /// <summary>Function-index expressions, one row per index expression.</summary>
    internal const string IndexExpressionsSql = @"
SELECT INDEX_OWNER,
       INDEX_NAME,
       COLUMN_POSITION,
       COLUMN_EXPRESSION
FROM   ALL_IND_EXPRESSIONS
WHERE  TABLE_OWNER = :owner
  AND  TABLE_NAME = :tableName";

    /// <summary>Link from a backing index to the constraint that owns it (PK/UQ).</summary>
    internal const string ConstraintIndexesSql = @"
SELECT CONSTRAINT_NAME,
       INDEX_OWNER,
       INDEX_NAME
FROM   ALL_CONSTRAINTS
WHERE  OWNER = :owner
  AND  TABLE_NAME = :tableName
  AND  CONSTRAINT_TYPE IN ('P', 'U')
  AND  INDEX_NAME IS NOT NULL";

    /// <summary>
    /// Every reader runs its SQL through this session. It is the only instance state and is
    /// assigned once in the constructor.
    /// </summary>
    private readonly IDbSession _session;

    public OracleTableDetailReader(IDbSession session)
    {
        // A null session is refused at construction, so no reader method has to check it later.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Returns the comment as a list of zero or one element. A missing dictionary row gives Unknown
    /// with the not-found reason. A row whose COMMENTS is null or whitespace gives an empty Ok
    /// list.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<string>>> GetTableCommentAsync(ObjectName table, CancellationToken ct = default)
    {
        // Invalid yields a failed outcome for a name without schema or table name and null
        // otherwise. A non-null result is returned as is, so no SQL runs for an incomplete name.
        QueryOutcome<IReadOnlyList<string>>? invalid = Invalid<IReadOnlyList<string>>(table, "테이블 코멘트");
        if (invalid is { } rejected) return rejected;

        QueryOutcome<DataTable> outcome = await _session.ExecuteAsync(CommentSql, Binds(table), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out DataTable rows))
        {
            // FailureOf carries the session's own failure, or a Defect failure when the outcome
            // holds none. MissingFeature is forwarded alongside it.
            return QueryOutcome<IReadOnlyList<string>>.Failed(FailureOf(outcome), outcome.MissingFeature);
        }

        if (rows.Rows.Count == 0)
        {
            return QueryOutcome<IReadOnlyList<string>>.Unknown(TableNotFoundReason(table));
        }

        // Only the first row is read. Text turns DBNull and empty strings into null, so both lead
        // to the empty list below.
        string? comment = Text(rows.Rows[0], "COMMENTS");
        return QueryOutcome<IReadOnlyList<string>>.Ok(string.IsNullOrWhiteSpace(comment)
            ? Array.Empty<string>()
            : new[] { comment! });
    }

    /// <summary>
    /// ConstraintsSql outer-joins ALL_CONS_COLUMNS, so a constraint with no column rows still
    /// returns one row with a null COLUMN_NAME. MapConstraints then groups the rows per constraint
    /// name.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<TableConstraintInfo>>> GetUniqueAndCheckConstraintsAsync(ObjectName table, CancellationToken ct = default)
    {
        QueryOutcome<IReadOnlyList<TableConstraintInfo>>? invalid = Invalid<IReadOnlyList<TableConstraintInfo>>(table, "유니크·체크 제약");
        if (invalid is { } rejected) return rejected;

        QueryOutcome<DataTable> outcome = await _session.ExecuteAsync(ConstraintsSql, Binds(table), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out DataTable rows))
        {
            return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(FailureOf(outcome), outcome.MissingFeature);
        }

        // Zero rows could mean "no unique or check constraints" or "table not visible". The
        // presence probe decides: CNT above 0 gives an empty Ok list, while no row or CNT 0 gives
        // Unknown.
        if (rows.Rows.Count == 0)
        {
            QueryOutcome<DataTable> visible = await _session.ExecuteAsync(TableVisibleSql, Binds(table), ct).ConfigureAwait(false);
            if (!visible.TryGetValue(out DataTable rw))
            {
                return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Failed(FailureOf(visible), visible.MissingFeature);
            }

            return rw.Rows.Count > 0 && Long(rw.Rows[0], "CNT") > 0
                ? QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Ok(Array.Empty<TableConstraintInfo>())
                : QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Unknown(TableNotFoundReason(table));
        }

        return QueryOutcome<IReadOnlyList<TableConstraintInfo>>.Ok(MapConstraints(rows));
    }

    /// <summary>
    /// The head query outer-joins ALL_PART_TABLES onto ALL_TABLES, so a non-partitioned table still
    /// yields one row. Its PARTITIONED value then chooses the path.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<TablePartitionInfo>>> GetPartitionsAsync(ObjectName table, CancellationToken ct = default)
    {
        QueryOutcome<IReadOnlyList<TablePartitionInfo>>? invalid = Invalid<IReadOnlyList<TablePartitionInfo>>(table, "파티션");
        if (invalid is { } rejected) return rejected;

        QueryOutcome<DataTable> head = await _session.ExecuteAsync(PartitionHeadSql, Binds(table), ct).ConfigureAwait(false);
        if (!head.TryGetValue(out DataTable rows))
        {
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(FailureOf(head), head.MissingFeature);
        }

        if (rows.Rows.Count == 0)
        {
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Unknown(TableNotFoundReason(table));
        }

        DataRow row = rows.Rows[0];
        string? partitioned = Text(row, "PARTITIONED");
        // A table marked as not partitioned gets an empty Ok list and skips the partition-row
        // query.
        if (string.Equals(partitioned, "NO", StringComparison.OrdinalIgnoreCase))
        {
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Ok(Array.Empty<TablePartitionInfo>());
        }

        // Any value other than YES or NO, null included, is reported as Unknown with the raw value
        // quoted rather than guessed at.
        if (!string.Equals(partitioned, "YES", StringComparison.OrdinalIgnoreCase))
        {
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Unknown(
                $"{table} 이(가) 파티션 테이블인지 딕셔너리 값으로 가리지 못했습니다 (PARTITIONED='{partitioned}').");
        }

        // The partitioning type is joined with the subpartitioning type. For example, RANGE and
        // HASH give "RANGE-HASH", while a NONE or null subtype leaves "RANGE" alone and a null key
        // stays null.
        string? key = Text(row, "PARTITIONING_TYPE");
        string? sub = Text(row, "SUBPARTITIONING_TYPE");
        if (key is not null && sub is not null && !string.Equals(sub, "NONE", StringComparison.OrdinalIgnoreCase))
        {
            key = key + "-" + sub;
        }

        // KEY_COLUMNS is a LISTAGG of key column names in key-position order, such as "REGION,
        // SALE_DATE". The same text is copied onto every partition row.
        string? columns = Text(row, "KEY_COLUMNS");
        QueryOutcome<DataTable> members = await _session.ExecuteAsync(PartitionRowsSql, Binds(table), ct).ConfigureAwait(false);
        if (!members.TryGetValue(out DataTable piecesRows))
        {
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Failed(FailureOf(members), members.MissingFeature);
        }

        // A table marked partitioned but with no visible partition rows is reported as unreadable,
        // not as having no partitions.
        if (piecesRows.Rows.Count == 0)
        {
            return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Unknown(
                $"{table} 은(는) 파티션 테이블인데 파티션 줄을 읽지 못했습니다. 볼 권한이 모자랄 수 있습니다.");
        }

        var pieces = new List<TablePartitionInfo>(piecesRows.Rows.Count);
        foreach (DataRow piece in piecesRows.Rows)
        {
            string? range = Text(piece, "PARTITION_NAME");
            // Rows with a null partition name are skipped. The position is narrowed to int,
            // HIGH_VALUE stays opaque text, and SEGMENT_CREATED goes through YesNo, so values
            // other than YES or NO become null.
            if (range is not null)
            {
                pieces.Add(new TablePartitionInfo(range, (int?)NullableLong(piece, "PARTITION_POSITION"), Text(piece, "HIGH_VALUE"), key, columns, YesNo(Text(piece, "SEGMENT_CREATED"))));
            }
        }

        return QueryOutcome<IReadOnlyList<TablePartitionInfo>>.Ok(pieces);
    }

    /// <summary>
    /// The head row gives the tablespace, the table-level SEGMENT_CREATED flag and the session's
    /// USER. Byte sizes are read only when the table's schema matches that user, and
    /// SEGMENT_CREATED then decides between allocated, not allocated and Unknown.
    /// </summary>
    public async Task<QueryOutcome<TableStorageInfo>> GetStorageAsync(ObjectName table, CancellationToken ct = default)
    {
        QueryOutcome<TableStorageInfo>? invalid = Invalid<TableStorageInfo>(table, "저장 공간");
        if (invalid is { } rejected) return rejected;

        QueryOutcome<DataTable> head = await _session.ExecuteAsync(StorageHeadSql, Binds(table), ct).ConfigureAwait(false);
        if (!head.TryGetValue(out DataTable rows))
        {
            return QueryOutcome<TableStorageInfo>.Failed(FailureOf(head), head.MissingFeature);
        }

        if (rows.Rows.Count == 0)
        {
            return QueryOutcome<TableStorageInfo>.Unknown(TableNotFoundReason(table));
        }

        DataRow row = rows.Rows[0];
        string? tablespace = Text(row, "TABLESPACE_NAME");
        string? deferred = Text(row, "SEGMENT_CREATED");
        string? sessionUser = Text(row, "SESSION_USERNAME");

        // USER_SEGMENTS only describes segments owned by the session's own schema, so a query for a table
        // in another schema would silently report wrong segments or, worse, zero bytes with no explanation.
        if (!string.Equals(table.Schema.Trim(), sessionUser, StringComparison.Ordinal))
        {
            // The trimmed schema is compared with USER ordinally and case-sensitively. A schema
            // spelled in a different case from USER therefore also ends here.
            return QueryOutcome<TableStorageInfo>.Unknown(OtherSchemaStorageReason(table, sessionUser, tablespace));
        }

        // StorageBytesSql returns at most two grouped rows. PART is 'TABLE' for the table's own
        // table, partition and subpartition segments, and 'LOB' for LOB data and LOB index
        // segments.
        QueryOutcome<DataTable> sizes = await _session.ExecuteAsync(StorageBytesSql, Binds(table), ct).ConfigureAwait(false);
        if (!sizes.TryGetValue(out DataTable pieces))
        {
            return QueryOutcome<TableStorageInfo>.Failed(FailureOf(sizes), sizes.MissingFeature);
        }

        // Totals are summed per PART, and any row whose PART is not exactly TABLE counts as LOB.
        // For example, a TABLE row (65536 bytes, 1 segment) plus a LOB row (131072 bytes, 2
        // segments) give own 65536, lobs 131072, segments 1 and lobSegments 2.
        long own = 0, lobs = 0, segments = 0, lobSegments = 0;
        foreach (DataRow piece in pieces.Rows)
        {
            if (string.Equals(Text(piece, "PART"), "TABLE", StringComparison.Ordinal))
            {
                own += Long(piece, "BYTES");
                segments += Long(piece, "SEGMENTS");
            }
            else
            {
                lobs += Long(piece, "BYTES");
                lobSegments += Long(piece, "SEGMENTS");
            }
        }

        // Any table segment means the table is allocated. Own and LOB bytes are then reported as
        // summed, even when the LOB total is 0.
        if (segments > 0)
        {
            return QueryOutcome<TableStorageInfo>.Ok(new TableStorageInfo(tablespace, TableSpaceAllocation.Allocated, own, lobs));
        }

        // With no table segment and SEGMENT_CREATED of NO, the table is reported as not allocated
        // rather than as zero bytes.
        if (string.Equals(deferred, "NO", StringComparison.OrdinalIgnoreCase))
        {
            return QueryOutcome<TableStorageInfo>.Ok(NotAllocated(tablespace, lobSegments, lobs));
        }

        // For N/A the table-level flag gives no answer. Partitions and subpartitions marked
        // SEGMENT_CREATED='YES' are counted, and a count of zero means nothing has been allocated
        // yet.
        if (string.Equals(deferred, "N/A", StringComparison.OrdinalIgnoreCase))
        {
            QueryOutcome<DataTable> created = await _session.ExecuteAsync(CreatedPartitionsSql, Binds(table), ct).ConfigureAwait(false);
            if (!created.TryGetValue(out DataTable counts))
            {
                return QueryOutcome<TableStorageInfo>.Failed(FailureOf(created), created.MissingFeature);
            }

            // If the count row is missing or CREATED is above zero, control falls through to the
            // Unknown below.
            if (counts.Rows.Count > 0 && Long(counts.Rows[0], "CREATED") == 0)
            {
                return QueryOutcome<TableStorageInfo>.Ok(NotAllocated(tablespace, lobSegments, lobs));
            }
        }

        // Reached when the flag is YES or any other value, or N/A with allocated pieces, yet no
        // table segment row was read.
        return QueryOutcome<TableStorageInfo>.Unknown(
            $"{table} 은(는) 공간이 잡혀 있다고 적혀 있는데(SEGMENT_CREATED='{deferred}') 세그먼트 크기 줄을 읽지 못했습니다.");
    }

    /// <summary>
    /// NUM_ROWS and LAST_ANALYZED are passed through as nullable values, so null statistics still
    /// give Ok. Only a missing row gives Unknown.
    /// </summary>
    public async Task<QueryOutcome<TableStatisticsInfo>> GetStatisticsAsync(ObjectName table, CancellationToken ct = default)
    {
        QueryOutcome<TableStatisticsInfo>? invalid = Invalid<TableStatisticsInfo>(table, "통계");
        if (invalid is { } rejected) return rejected;

        QueryOutcome<DataTable> outcome = await _session.ExecuteAsync(StatisticsSql, Binds(table), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out DataTable rows))
        {
            return QueryOutcome<TableStatisticsInfo>.Failed(FailureOf(outcome), outcome.MissingFeature);
        }

        if (rows.Rows.Count == 0)
        {
            return QueryOutcome<TableStatisticsInfo>.Unknown(TableNotFoundReason(table));
        }

        DataRow row = rows.Rows[0];
        return QueryOutcome<TableStatisticsInfo>.Ok(new TableStatisticsInfo(NullableLong(row, "NUM_ROWS"), NullableDate(row, "LAST_ANALYZED")));
    }

    /// <summary>
    /// The extended query runs first. A failure whose ErrorCode is 904 triggers exactly one retry
    /// with the legacy SQL, after which `extended` is false.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<TableColumnFact>>> GetColumnFactsAsync(ObjectName table, CancellationToken ct = default)
    {
        QueryOutcome<IReadOnlyList<TableColumnFact>>? invalid = Invalid<IReadOnlyList<TableColumnFact>>(table, "컬럼 부가 사실");
        if (invalid is { } rejected) return rejected;

        QueryOutcome<DataTable> outcome = await _session.ExecuteAsync(ColumnFactsSql, Binds(table), ct).ConfigureAwait(false);
        bool extended = true;
        if (!outcome.TryGetValue(out DataTable rows))
        {
            // Only error code 904 leads to the legacy retry. Any other failure, or a failure of
            // the retry itself, is returned as Failed.
            if (outcome.TryGetFailure(out DbFailure? missing) && missing.ErrorCode == 904)
            {
                outcome = await _session.ExecuteAsync(ColumnFactsLegacySql, Binds(table), ct).ConfigureAwait(false);
                if (!outcome.TryGetValue(out rows))
                {
                    return QueryOutcome<IReadOnlyList<TableColumnFact>>.Failed(FailureOf(outcome), outcome.MissingFeature);
                }

                // With the legacy query the identity and default-on-null facts are reported as
                // null (not known) rather than false, because those columns were never read.
                extended = false;
            }
            else
            {
                return QueryOutcome<IReadOnlyList<TableColumnFact>>.Failed(FailureOf(outcome), outcome.MissingFeature);
            }
        }

        if (rows.Rows.Count == 0)
        {
            return QueryOutcome<IReadOnlyList<TableColumnFact>>.Unknown(TableNotFoundReason(table));
        }

        var facts = new List<TableColumnFact>(rows.Rows.Count);
        foreach (DataRow row in rows.Rows)
        {
            string? column = Text(row, "COLUMN_NAME");
            // Rows without a column name are skipped instead of failing the whole list.
            if (column is null)
            {
                continue;
            }

            // A CHAR_LENGTH of 0 or null becomes null, so only positive lengths such as 20 are
            // carried. CHAR_USED and DATA_DEFAULT stay raw text.
            long? length = NullableLong(row, "CHAR_LENGTH");
            facts.Add(new TableColumnFact(column,
                length is > 0 ? (int?)length : null,
                Text(row, "CHAR_USED"),
                Text(row, "DATA_DEFAULT"),
                extended ? YesNo(Text(row, "IDENTITY_COLUMN")) : null,
                extended ? YesNo(Text(row, "DEFAULT_ON_NULL")) : null));
        }

        return QueryOutcome<IReadOnlyList<TableColumnFact>>.Ok(facts);
    }

    /// <summary>
    /// Index rows are grouped per owner.name in the order the query returned them. Each index is
    /// enriched with the PK or UQ constraint it backs and, for function-based indexes, the
    /// expression text per column position.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<TableIndexInfo>>> GetIndexesAsync(ObjectName table, CancellationToken ct = default)
    {
        QueryOutcome<IReadOnlyList<TableIndexInfo>>? invalid = Invalid<IReadOnlyList<TableIndexInfo>>(table, "인덱스");
        if (invalid is { } rejected) return rejected;

        QueryOutcome<DataTable> outcome = await _session.ExecuteAsync(IndexesSql, Binds(table), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out DataTable rows))
        {
            return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Failed(FailureOf(outcome), outcome.MissingFeature);
        }

        if (rows.Rows.Count == 0)
        {
            // No index rows is either "no indexes" or "not visible": distinguish against the table
            // presence probe instead of guessing.
            QueryOutcome<DataTable> visible = await _session.ExecuteAsync(TableVisibleSql, Binds(table), ct).ConfigureAwait(false);
            if (!visible.TryGetValue(out DataTable seen))
            {
                return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Failed(FailureOf(visible), visible.MissingFeature);
            }

            return seen.Rows.Count > 0 && Long(seen.Rows[0], "CNT") > 0
                ? QueryOutcome<IReadOnlyList<TableIndexInfo>>.Ok(Array.Empty<TableIndexInfo>())
                : QueryOutcome<IReadOnlyList<TableIndexInfo>>.Unknown(TableNotFoundReason(table));
        }

        // ConstraintIndexesSql links each backing index to its primary or unique constraint. A
        // failure of this query fails the whole index read.
        QueryOutcome<DataTable> links = await _session.ExecuteAsync(ConstraintIndexesSql, Binds(table), ct).ConfigureAwait(false);
        if (!links.TryGetValue(out DataTable constraintRows))
        {
            return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Failed(FailureOf(links), links.MissingFeature);
        }

        var ownedBy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (DataRow link in constraintRows.Rows)
        {
            string? ownerIndex = Text(link, "INDEX_NAME");
            string? constraint = Text(link, "CONSTRAINT_NAME");
            if (ownerIndex is not null && constraint is not null)
            {
                // The key is "OWNER.INDEX", with a null INDEX_OWNER falling back to the trimmed
                // table schema so it matches the group keys. A repeated key keeps the last
                // constraint name.
                ownedBy[(Text(link, "INDEX_OWNER") ?? table.Schema.Trim()) + "." + ownerIndex] = constraint;
            }
        }

        var expressions = new Dictionary<string, string>(StringComparer.Ordinal);
        // A function-based index is detected either by a hidden column name starting with SYS_NC
        // or by an INDEX_TYPE containing FUNCTION. Only then is ALL_IND_EXPRESSIONS queried.
        bool hasFunctionIndex = rows.Rows.Cast<DataRow>().Any(r =>
            (Text(r, "COLUMN_NAME") ?? string.Empty).StartsWith("SYS_NC", StringComparison.Ordinal)
            || (Text(r, "INDEX_TYPE") ?? string.Empty).Contains("FUNCTION", StringComparison.OrdinalIgnoreCase));
        if (hasFunctionIndex)
        {
            QueryOutcome<DataTable> exprOutcome = await _session.ExecuteAsync(IndexExpressionsSql, Binds(table), ct).ConfigureAwait(false);
            // A failed expression query is ignored rather than returned. The indexes are still
            // listed, just without expression text.
            if (exprOutcome.TryGetValue(out DataTable exprRows))
            {
                foreach (DataRow expr in exprRows.Rows)
                {
                    string? expression = Text(expr, "COLUMN_EXPRESSION");
                    if (expression is not null)
                    {
                        // The key is "OWNER.INDEX#POSITION", such as "APP.IX_NAME#1", which is the
                        // same shape the column loop builds for its lookup.
                        expressions[Text(expr, "INDEX_OWNER") + "." + Text(expr, "INDEX_NAME") + "#" + NullableLong(expr, "COLUMN_POSITION")] = expression;
                    }
                }
            }
        }

        // `order` records the first-seen sequence of index keys, because the dictionary lookup
        // alone does not preserve it. `groups` holds each index's header and its column list.
        var order = new List<string>();
        var groups = new Dictionary<string, (string Owner, string Name, string? Type, bool Unique, List<TableIndexColumn> Columns)>(StringComparer.Ordinal);
        foreach (DataRow row in rows.Rows)
        {
            string? owner = Text(row, "INDEX_OWNER");
            string? name = Text(row, "INDEX_NAME");
            if (owner is null || name is null)
            {
                continue;
            }

            string key = owner + "." + name;
            if (!groups.TryGetValue(key, out var group))
            {
                // The header comes from the first row of each index. UNIQUENESS counts as unique
                // only when it equals UNIQUE, ignoring case.
                group = (owner, name, Text(row, "INDEX_TYPE"), string.Equals(Text(row, "UNIQUENESS"), "UNIQUE", StringComparison.OrdinalIgnoreCase), new List<TableIndexColumn>());
                groups[key] = group;
                order.Add(key);
            }

            string? column = Text(row, "COLUMN_NAME");
            long? position = NullableLong(row, "COLUMN_POSITION");
            // Outer-join rows with a null column or position add no column, so an index without
            // column rows keeps an empty list.
            if (column is not null && position is not null)
            {
                expressions.TryGetValue(key + "#" + position, out string? expression);
                // The position is cast to int, and DESCEND equal to DESC, ignoring case, marks a
                // descending column.
                group.Columns.Add(new TableIndexColumn((int)position, column, expression,
                    string.Equals(Text(row, "DESCEND"), "DESC", StringComparison.OrdinalIgnoreCase)));
            }
        }

        var indexes = new List<TableIndexInfo>(order.Count);
        foreach (string key in order)
        {
            (string owner, string name, string? type, bool unique, List<TableIndexColumn> columns) = groups[key];
            ownedBy.TryGetValue(key, out string? constraint);
            // Columns are re-sorted by position, and the constraint stays null when no backing
            // link exists.
            indexes.Add(new TableIndexInfo(owner, name, type, unique, columns.OrderBy(c => c.Position).ToList(), constraint));
        }

        return QueryOutcome<IReadOnlyList<TableIndexInfo>>.Ok(indexes);
    }

    /// <summary>Fixed USER_SEGMENTS reason for a table named with an owner other than the session schema.</summary>
    public static string OtherSchemaStorageReason(ObjectName table, string? sessionUser, string? tablespace)
        => $"{table.Schema} 은(는) 접속 계정({sessionUser ?? "?"})의 스키마가 아니라서 크기를 읽지 않았습니다."
           + " 일반 계정이 읽을 수 있는 크기 뷰(USER_SEGMENTS)는 자기 스키마 것만 보여 줍니다."
           + (string.IsNullOrWhiteSpace(tablespace) ? string.Empty : " 테이블스페이스: " + tablespace);

    /// <summary>
    /// Table bytes are null rather than 0 because no table segment exists. LOB bytes are kept only
    /// when at least one LOB segment was counted; for example, lobSegments 0 gives null even though
    /// lobs is 0.
    /// </summary>
    private static TableStorageInfo NotAllocated(string? tablespace, long lobSegments, long lobBytes)
        => new(tablespace, TableSpaceAllocation.NotAllocated, null, lobSegments > 0 ? lobBytes : null);

    /// <summary>
    /// This is the shared Unknown reason used whenever a dictionary query finds no row for the
    /// table.
    /// </summary>
    public static string TableNotFoundReason(ObjectName table)
        => $"딕셔너리에서 테이블 {table} 을(를) 찾지 못했습니다. 이름에 따옴표가 필요하거나 볼 권한이 모자랄 수 있습니다.";

    /// <summary>
    /// A name without a schema is refused rather than letting Oracle resolve it against the session
    /// schema. A schema with a blank table name is also refused, and null means the caller may run
    /// its SQL.
    /// </summary>
    private static QueryOutcome<T>? Invalid<T>(ObjectName table, string what) => table.HasSchema
        ? string.IsNullOrWhiteSpace(table.Name) ? QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.NotSupported, null, $"테이블 이름을 모르는 채로 {what} 을(를) 조회하려고 했습니다.")) : null
        : QueryOutcome<T>.Failed(new DbFailure(
            DbFailureKind.NotSupported,
            null,
            $"'{table}' 의 스키마를 모릅니다. 접속 계정 것으로 떨어뜨리지 않으려고 {what} 을(를) 조회하지 않았습니다."));

    /// <summary>
    /// Builds a fresh dictionary per call whose keys match the :owner and :tableName placeholders.
    /// Values are trimmed but not case-folded, so the dictionary compares them exactly as given.
    /// </summary>
    private static Dictionary<string, object> Binds(ObjectName table) => new()
    {
        ["owner"] = table.Schema.Trim(),
        ["tableName"] = table.Name.Trim(),
    };

    /// <summary>
    /// Returns the outcome's own failure when present, otherwise a Defect failure, so callers
    /// always get a reason.
    /// </summary>
    private static DbFailure FailureOf(QueryOutcome<DataTable> outcome)
        => outcome.TryGetFailure(out DbFailure? failure) ? failure! : new DbFailure(DbFailureKind.Defect, null, "사유를 받지 못했습니다.");

    /// <summary>
    /// Groups rows per constraint name in query order, which puts U before C because of the DESC
    /// sort. It drops checks that only state NOT NULL on one quoted column and sorts each
    /// constraint's columns.
    /// </summary>
    private static IReadOnlyList<TableConstraintInfo> MapConstraints(DataTable rows)
    {
        var order = new List<string>();
        var groups = new Dictionary<string, (TableConstraintKind Kind, string? Search, string? Status, List<(long Position, string Name)> Columns)>(StringComparer.Ordinal);
        foreach (DataRow row in rows.Rows)
        {
            string? name = Text(row, "CONSTRAINT_NAME");
            if (name is null)
            {
                continue;
            }

            if (!groups.TryGetValue(name, out var group))
            {
                string? typeText = Text(row, "CONSTRAINT_TYPE");
                // Constraint types other than U or C map to Unknown instead of throwing.
                TableConstraintKind kind = typeText switch
                {
                    "U" => TableConstraintKind.Unique,
                    "C" => TableConstraintKind.Check,
                    _ => TableConstraintKind.Unknown,
                };
                group = (kind, Text(row, "SEARCH_CONDITION"), Text(row, "STATUS"), new List<(long, string)>());
                groups[name] = group;
                order.Add(name);
            }

            string? column = Text(row, "COLUMN_NAME");
            // The same column name is added only once per constraint, guarding against repeated
            // rows from the join.
            if (column is not null && !group.Columns.Any(c => c.Name == column))
            {
                // A null POSITION becomes long.MaxValue, so columns without a position sort after
                // positioned ones.
                group.Columns.Add((NullableLong(row, "POSITION") ?? long.MaxValue, column));
            }
        }

        var constraints = new List<TableConstraintInfo>(order.Count);
        foreach (string name in order)
        {
            (TableConstraintKind kind, string? search, string? status, List<(long Position, string Name)> columns) = groups[name];
            // A SYS_C NOT NULL shell's own condition (`"col" IS NOT NULL`) is the column's
            // own property badge's job, not a second "check constraint" row.
            if (kind == TableConstraintKind.Check && search is not null && NotNullCheck.IsMatch(search))
            {
                continue;
            }

            // Columns are sorted by position, then by name as a tie-break. For example, (2,"B")
            // and (1,"A") give ["A","B"], and two MaxValue entries "Y" and "X" give ["X","Y"].
            IReadOnlyList<string> ordered = columns.OrderBy(c => c.Position).ThenBy(c => c.Name, StringComparer.Ordinal).Select(c => c.Name).ToList();
            // The search condition is kept only for check constraints, and unique constraints get
            // null.
            constraints.Add(new TableConstraintInfo(name, kind, ordered, kind == TableConstraintKind.Check ? search : null, status));
        }

        return constraints;
    }

    /// <summary>
    /// Matches YES or NO in any case, and any other value, null included, gives null.
    /// </summary>
    private static bool? YesNo(string? value) => value?.ToUpperInvariant() switch
    {
        "YES" => true,
        "NO" => false,
        _ => null,
    };

    /// <summary>
    /// An absent column gives null instead of throwing. This is what lets the same readers handle
    /// the legacy column query, which lacks IDENTITY_COLUMN and DEFAULT_ON_NULL.
    /// </summary>
    private static string? Text(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        object value = row[column];
        if (value is null || value == DBNull.Value)
        {
            return null;
        }

        string? text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Absent columns and DBNull give null. Other values are converted through IConvertible.ToInt64
    /// with invariant culture, and values that are not IConvertible give null.
    /// </summary>
    private static long? NullableLong(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        object value = row[column];
        if (value is null || value == DBNull.Value)
        {
            return null;
        }

        return value is IConvertible convertible ? convertible.ToInt64(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Null becomes 0, so a missing count or byte value reads as zero.
    /// </summary>
    private static long Long(DataRow row, string column) => NullableLong(row, column) ?? 0;

    /// <summary>
    /// A DateTime value is returned unchanged. Other values go through Convert.ToDateTime with
    /// invariant culture, while absent columns and DBNull give null.
    /// </summary>
    private static DateTime? NullableDate(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        object value = row[column];
        if (value is null || value == DBNull.Value)
        {
            return null;
        }

        return value is DateTime dateTime ? dateTime : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
    }

    /// <summary>A constraint that is exactly a not-null check on one quoted column.</summary>
    private static readonly Regex NotNullCheck = new(
        "^\\s*\"[^\"]+\"\\s+IS\\s+NOT\\s+NULL\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
