/*
 * Builds a table specification document. For each requested table it reads the columns, column
 * comments, primary key, indexes, triggers, foreign keys, DDL and the optional detail sections,
 * and wraps each read in a section that holds either the data or the reason it is missing.
 * BuildAsync walks the tables in request order and calls BuildTableAsync, which runs most reads
 * one after another through ReadAsync or ReadOutcomeAsync. Those two turn thrown errors into
 * classified outcomes but still let cancellation escape. The Map helpers turn raw rows or records
 * into spec rows, and Carry moves a failure across result types unchanged. After each table,
 * CollectNotes adds a note for every section that is neither Ok nor Empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;

namespace MelraFen.Core.Report;

/// <summary>
/// `SpecBuilder` 의 진짜 빌더 — `ObjectRepository` 가 읽어 오는 조각들을
/// 받아 `TableSpec` 묶음으로 만들어요.
///
/// 외래키 리더가 없는 빌더는 외래키 항목을 `NotImplemented` + 제품 이름이 든 사유로 만들어요.
/// 테이블 코멘트·제약·파티션·저장 공간·통계는 `ITableDetailReader` 가 없으면
/// `NotCollected` + `NotCollectedThisRelease` 사유로 남아요.
/// </summary>
public sealed class TableSpecBuilder : ISpecBuilder
{
    /// <summary>이 DB 제품에서 읽는 조회가 연결되지 않은 칸의 사유.</summary>
    public const string NotCollectedThisRelease = "이 DB 제품에서는 이 칸을 읽는 조회가 연결되지 않아 읽지 않았습니다.";

    /// <summary>컬럼을 읽은 조회가 0행으로 돌아온 이유.</summary>
    public const string ColumnsZeroRowsReason = "컬럼을 읽지 못했습니다. 이름에 따옴표가 필요하거나, 볼 권한이 모자라거나, 오브젝트가 사라졌을 수 있습니다.";

    /// <summary>
    /// Required source for the column, comment, key, index, trigger and DDL reads on every table.
    /// </summary>
    private readonly IObjectRepository _objects;
    /// <summary>
    /// Optional. When it is null, neither foreign key section is read; both become NotImplemented
    /// with a reason that names the provider.
    /// </summary>
    private readonly IForeignKeyReader? _foreignKeys;
    /// <summary>
    /// Used only by FromErrorCode to turn a caught error code into a failure kind.
    /// </summary>
    private readonly IDbErrorClassifier _classifier;
    private readonly string _providerName;
    /// <summary>
    /// Optional. When it is null, the table comment, constraint, partition, storage and statistics
    /// sections stay NotCollected.
    /// </summary>
    private readonly ITableDetailReader? _details;
    /// <summary>
    /// Takes effect only for names that carry a schema; BuildTableAsync combines it with
    /// ObjectName.HasSchema.
    /// </summary>
    private readonly bool _exactNames;

    /// <summary>테이블의 코멘트를 화면에 쓰는 조각을 적은 곳.</summary>
    public const string TableCommentSource = "ALL_TAB_COMMENTS";

    /// <summary>제약 조건을 화면에 쓰는 조각을 적은 곳.</summary>
    public const string ConstraintSource = "ALL_CONSTRAINTS + ALL_CONS_COLUMNS (NOT NULL 체크는 컬럼 표에 있어 뺌)";

    /// <summary>파티션을 화면에 쓰는 조각을 적은 곳.</summary>
    public const string PartitionSource = "ALL_PART_TABLES + ALL_TAB_PARTITIONS";

    /// <summary>저장 공간을 화면에 쓰는 조각을 적은 곳.</summary>
    public const string StorageSource = "ALL_TABLES + USER_SEGMENTS (테이블·파티션 세그먼트 합 · LOB 따로 · 인덱스 뺌)";

    /// <summary>통계를 화면에 쓰는 조각을 적은 곳.</summary>
    public const string StatisticsSource = "ALL_TABLES.NUM_ROWS + LAST_ANALYZED";

    /// <summary>외래키(나가는·들어오는)를 화면에 쓰는 조각을 적은 곳.</summary>
    public const string ForeignKeySource = "ALL_CONSTRAINTS + ALL_CONS_COLUMNS";

    /// <summary>
    /// <paramref name="exactNames"/> — 스키마가 붙은 이름을 적힌 그대로 찾을 때 써요.
    /// </summary>
    public TableSpecBuilder(IObjectRepository objects, IForeignKeyReader? foreignKeys, IDbErrorClassifier classifier, string providerName = "이 DB", ITableDetailReader? details = null, bool exactNames = false)
    {
        // The repository and the classifier are used for every table, so a null one fails here at
        // construction instead of partway through a build. Both readers may be null.
        _objects = objects ?? throw new ArgumentNullException(nameof(objects));
        _foreignKeys = foreignKeys;
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
        // A null, empty or blank provider name falls back to the default label, so the foreign key
        // reason never shows a blank product name.
        _providerName = string.IsNullOrWhiteSpace(providerName) ? "이 DB" : providerName;
        _details = details;
        _exactNames = exactNames;
    }

    /// <inheritdoc />
    public async Task<SpecDocument> BuildAsync(
        SpecBuildRequest request,
        IProgress<SpecBuildProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Capacity is the table count because exactly one entry is added per table, in request
        // order.
        var entries = new List<SpecEntry>(request.Tables.Count);
        var notes = new List<SpecNote>();
        var total = request.Tables.Count;
        var done = 0;

        foreach (var table in request.Tables)
        {
            // Checked before each table, so cancellation between tables throws instead of
            // returning a partial document. The reads inside a table also rethrow cancellation.
            ct.ThrowIfCancellationRequested();
            // Progress is reported twice per table: first with the count done so far, then with it
            // incremented. For 3 tables the pairs are 0/3, 1/3, 1/3, 2/3, 2/3, 3/3, each labelled
            // with the current table.
            progress?.Report(new SpecBuildProgress(done, total, table.ToString()));

            // A section that fails inside a table does not stop the loop; it is recorded in that
            // table's spec and the next table is still built.
            var spec = await BuildTableAsync(table, ct).ConfigureAwait(false);
            entries.Add(spec);
            // Notes are gathered right after each spec is built, so they come out in the same
            // order as the entries.
            CollectNotes(spec, notes);
            done++;

            progress?.Report(new SpecBuildProgress(done, total, table.ToString()));
        }

        // Stamped with local time from DateTime.Now. The figure list is always empty in this
        // builder.
        return new SpecDocument(
            request.Title,
            request.Provider,
            request.ConnectionLabel,
            DateTime.Now,
            request.ToolName,
            request.ToolVersion,
            entries,
            Array.Empty<SpecFigure>(),
            notes);
    }

    // ------------------------------------------------------------------------------
    // 테이블 하나

    private async Task<TableSpec> BuildTableAsync(ObjectName table, CancellationToken ct)
    {
        // 스키마가 붙은 이름이고 `exactNames` 인 빌더만 `*ExactAsync` 조회를 써요.
        var owner = table.Schema;
        // The owner is passed even when the name has no schema; in that case only the ordinary,
        // non-exact lookups are used.
        var name = table.Name;
        // Exact lookups need both the builder flag and a schema on the name. For example, a bare
        // name with exactNames true still uses the ordinary lookups.
        var exact = _exactNames && table.HasSchema;

        // Each read is awaited in turn, not in parallel. Each is wrapped so that a failure becomes
        // an outcome for this section alone instead of aborting the whole table.
        var columnsOutcome = await ReadAsync<IReadOnlyList<ColumnInfo>>(async () => exact
            ? await _objects.GetColumnsExactAsync(name, owner, ct).ConfigureAwait(false)
            : await _objects.GetColumnsAsync(name, owner, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

        var commentsOutcome = await ReadAsync<IReadOnlyDictionary<string, string>>(async () => exact
            ? await _objects.GetColumnCommentsExactAsync(name, owner, ct).ConfigureAwait(false)
            : await _objects.GetColumnCommentsAsync(name, owner, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

        var pkOutcome = await ReadAsync<IReadOnlyList<string>>(async () => exact
            ? await _objects.GetPrimaryKeyColumnsExactAsync(name, owner, ct).ConfigureAwait(false)
            : await _objects.GetPrimaryKeyColumnsAsync(name, owner, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

        // The index and trigger lookups return row tables, which MapIndexes and MapTriggers later
        // read by column name.
        var indexOutcome = await ReadAsync(() => exact
            ? _objects.GetIndexesExactAsync(name, owner, ct)
            : _objects.GetIndexesAsync(name, owner, ct), ct).ConfigureAwait(false);

        var triggerOutcome = await ReadAsync(() => exact
            ? _objects.GetTriggersExactAsync(name, owner, ct)
            : _objects.GetTriggersAsync(name, owner, ct), ct).ConfigureAwait(false);

        // 외래키 리더가 없으면 제품 이름이 든 사유와 함께 `NotImplemented` 로 표시해요.
        var outgoingSection = _foreignKeys is null
            ? SpecSection<ForeignKeyInfo>.NotImplemented(ForeignKeyNotImplementedReason(_providerName))
            : SpecSection<ForeignKeyInfo>.From(await _foreignKeys.GetOutgoingForeignKeysAsync(table, ct).ConfigureAwait(false), ForeignKeySource);
        // Incoming keys use the same reader and the same provider reason as outgoing keys, so the
        // two sections are either both read or both NotImplemented.
        var incomingSection = _foreignKeys is null
            ? SpecSection<ForeignKeyInfo>.NotImplemented(ForeignKeyNotImplementedReason(_providerName))
            : SpecSection<ForeignKeyInfo>.From(await _foreignKeys.GetIncomingForeignKeysAsync(table, ct).ConfigureAwait(false), ForeignKeySource);

        // DDL 은 `DBMS_METADATA.GET_DDL` — 빈 본문은 빈 목록으로 남겨요.
        var ddlOutcome = await ReadAsync<IReadOnlyList<string>>(async () =>
        {
            // The DDL is read through the same exact or ordinary choice as the other lookups, with
            // the object type fixed to a table.
            var text = exact
                ? await _objects.GetDdlExactAsync(OracleObjectType.Table, name, owner, ct).ConfigureAwait(false)
                : await _objects.GetDdlAsync(OracleObjectType.Table, name, owner, ct).ConfigureAwait(false);
            // Null, empty or all-whitespace text gives an empty list; otherwise the whole DDL
            // becomes a single list item.
            return string.IsNullOrWhiteSpace(text) ? Array.Empty<string>() : new[] { text };
        }, ct).ConfigureAwait(false);

        // 기본키의 컬럼 목록 — 컬럼 표 보강에 써요.
        var pkColumns = pkOutcome.TryGetValue(out var pkList) ? pkList : Array.Empty<string>();
        // A failed comment read leaves null here, and LookupComment then falls back to each
        // column's own comment.
        var comments = commentsOutcome.TryGetValue(out var commentMap) ? commentMap : null;
        // 나가는 외래키에 든 컬럼 이름 — 컬럼 표의 외래키 표시에 써요.
        var fkColumns = OutgoingColumnNames(outgoingSection);

        // These five sections start as NotCollected with the release reason. They are replaced
        // only when a detail reader was supplied.
        var tableComment = SpecSection<string>.NotCollected(NotCollectedThisRelease);
        var constraints = SpecSection<ConstraintSpec>.NotCollected(NotCollectedThisRelease);
        var partitions = SpecSection<PartitionSpec>.NotCollected(NotCollectedThisRelease);
        var storage = SpecSection<StorageSpec>.NotCollected(NotCollectedThisRelease);
        var statistics = SpecSection<StatisticsSpec>.NotCollected(NotCollectedThisRelease);

        // Each detail read already returns an outcome, so ReadOutcomeAsync only converts thrown
        // exceptions. The outcome is then mapped into spec rows before it becomes a section.
        if (_details is not null)
        {
            var commentOutcome = await ReadOutcomeAsync(() => _details.GetTableCommentAsync(table, ct)).ConfigureAwait(false);
            tableComment = SpecSection<string>.From(commentOutcome, TableCommentSource);

            var constraintsOutcome = await ReadOutcomeAsync(() => _details.GetUniqueAndCheckConstraintsAsync(table, ct)).ConfigureAwait(false);
            constraints = SpecSection<ConstraintSpec>.From(MapConstraints(constraintsOutcome), ConstraintSource);

            var partitionsOutcome = await ReadOutcomeAsync(() => _details.GetPartitionsAsync(table, ct)).ConfigureAwait(false);
            partitions = SpecSection<PartitionSpec>.From(MapPartitions(partitionsOutcome), PartitionSource);

            var storageOutcome = await ReadOutcomeAsync(() => _details.GetStorageAsync(table, ct)).ConfigureAwait(false);
            storage = SpecSection<StorageSpec>.From(MapStorage(storageOutcome), StorageSource);

            var statisticsOutcome = await ReadOutcomeAsync(() => _details.GetStatisticsAsync(table, ct)).ConfigureAwait(false);
            statistics = SpecSection<StatisticsSpec>.From(MapStatistics(statisticsOutcome), StatisticsSource);
        }

        // The column section is built here because it needs the comment map, the primary key
        // positions and the outgoing foreign key columns gathered above.
        return new TableSpec(
            table,
            tableComment,
            SpecSection<ColumnSpec>.From(MapColumns(columnsOutcome, comments, pkColumns, fkColumns), "ALL_TAB_COLUMNS"),
            SpecSection<IndexSpec>.From(MapIndexes(indexOutcome), "ALL_INDEXES + ALL_IND_COLUMNS"),
            outgoingSection,
            incomingSection,
            SpecSection<string>.From(pkOutcome, ForeignKeySource),
            SpecSection<TriggerSpec>.From(MapTriggers(triggerOutcome), "ALL_TRIGGERS"),
            constraints,
            partitions,
            storage,
            statistics,
            SpecSection<string>.From(ddlOutcome, "DBMS_METADATA.GET_DDL"));
    }

    /// <summary>
    /// 외래키를 읽는 조회가 연결되지 않은 DB 제품에서 그 사실을 알리는 사유예요.
    /// </summary>
    public static string ForeignKeyNotImplementedReason(string providerName)
        => $"{providerName} 에서는 외래키를 읽는 조회가 연결되지 않아 읽지 않았어요. 외래키를 읽는 DB 제품은 Oracle 이에요. 이 DB 제품에 외래키가 없다는 뜻이 아니에요.";

    // 조회 하나를 부르고, 성공이면 값을, 실패면 오류 분류에 맞는 결과를 돌려줘요. 취소는 그대로 던져요.

    private async Task<QueryOutcome<T>> ReadAsync<T>(Func<Task<T>> read, CancellationToken ct)
        where T : class
    {
        // A successful read is wrapped as Ok even when its value is empty; deciding what emptiness
        // means is left to the mappers and to SpecSection.From.
        try
        {
            return QueryOutcome<T>.Ok(await read().ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // This handler sits before the general Exception handler, so cancellation propagates
            // and stops BuildAsync instead of being recorded as an Unknown failure.
            throw; // 취소는 결과로 바꾸지 않아요
        }
        catch (OracleQueryException ex)
        {
            // Errors that carry a database error code go through the classifier. Any other
            // exception becomes Unknown with only its message and no code.
            return FromErrorCode<T>(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            return QueryOutcome<T>.Unknown(ex.Message);
        }
    }

    // 이미 `QueryOutcome` 을 돌려주는 조회를 부르고, 던져진 예외만 같은 규칙으로 바꿔요.
    private async Task<QueryOutcome<T>> ReadOutcomeAsync<T>(Func<Task<QueryOutcome<T>>> read)
    {
        try
        {
            // This uses the same catch order and rules as ReadAsync, but an outcome returned by
            // the reader, failed or not, passes through untouched.
            return await read().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // 취소는 결과로 바꾸지 않아요
        }
        catch (OracleQueryException ex)
        {
            return FromErrorCode<T>(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            return QueryOutcome<T>.Unknown(ex.Message);
        }
    }

    private QueryOutcome<T> FromErrorCode<T>(int? errorCode, string message)
    {
        // Only NotPermitted and Timeout get their own outcome. Every other kind the classifier
        // returns becomes Unknown, keeping both the code and the message.
        var kind = _classifier.Classify(errorCode);
        return kind switch
        {
            DbFailureKind.NotPermitted => QueryOutcome<T>.NotPermitted("딕셔너리", errorCode, message),
            DbFailureKind.Timeout => QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.Timeout, errorCode, message)),
            _ => QueryOutcome<T>.Unknown(message, errorCode)
        };
    }

    // ------------------------------------------------------------------------------
    // 조각 → 칸

    private static QueryOutcome<IReadOnlyList<ColumnSpec>> MapColumns(
        QueryOutcome<IReadOnlyList<ColumnInfo>> outcome,
        IReadOnlyDictionary<string, string>? comments,
        IReadOnlyList<string> primaryKeyColumns,
        IReadOnlySet<string> foreignKeyColumns)
    {
        // A failed column read is carried over unchanged, so the section shows the original
        // failure and reason.
        if (!outcome.TryGetValue(out var columns))
        {
            return Carry<IReadOnlyList<ColumnInfo>, IReadOnlyList<ColumnSpec>>(outcome);
        }
        // 0행은 `Ok(빈 목록)` 이 아니라 이유가 붙은 결과로 돌려줘요.
        if (columns.Count == 0)
        {
            // Because this is not Ok or Empty, CollectNotes writes a note for it instead of the
            // document showing a table with no columns.
            return QueryOutcome<IReadOnlyList<ColumnSpec>>.Unknown(ColumnsZeroRowsReason);
        }

        // 기본키의 순번(1부터).
        var pkPositions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Positions follow list order and match case-insensitively. For key columns ID and SEQ the
        // map is ID→1 and SEQ→2; a repeated name keeps its last position.
        for (var i = 0; i < primaryKeyColumns.Count; i++)
        {
            pkPositions[primaryKeyColumns[i]] = i + 1;
        }

        var list = new List<ColumnSpec>(columns.Count);
        // Columns keep the order the read returned them in. The comment, the key flag and the
        // foreign key flag are looked up per column by name.
        foreach (var column in columns)
        {
            var comment = LookupComment(comments, column);
            // PrimaryKeyPosition is set only for key columns; every other column gets null rather
            // than 0.
            var isPk = pkPositions.TryGetValue(column.ColumnName, out var position);
            list.Add(new ColumnSpec(
                new DbColumnInfo(
                    column.ColumnName,
                    column.DataType,
                    column.ColumnId,
                    column.Nullable,
                    column.DataLength,
                    column.DataPrecision,
                    column.DataScale,
                    column.DefaultValue,
                    null, // `ColumnInfo` 에는 없는 칸이에요.
                    null),
                comment,
                IsPrimaryKey: isPk,
                PrimaryKeyPosition: isPk ? position : null,
                IsForeignKey: foreignKeyColumns.Contains(column.ColumnName)));
        }

        return QueryOutcome<IReadOnlyList<ColumnSpec>>.Ok(list);
    }

    private static string? LookupComment(IReadOnlyDictionary<string, string>? comments, ColumnInfo column)
    {
        // An entry in the comment map wins even when it is empty. An empty entry yields null and
        // does not fall back to the column's own comment.
        if (comments is not null && comments.TryGetValue(column.ColumnName, out var comment))
        {
            return string.IsNullOrEmpty(comment) ? null : comment;
        }
        // 코멘트 사전에 없으면 `ColumnInfo.Comment` 를 써요.
        return string.IsNullOrEmpty(column.Comment) ? null : column.Comment;
    }

    private static IReadOnlySet<string> OutgoingColumnNames(SpecSection<ForeignKeyInfo> outgoing)
    {
        // Case-insensitive like the primary key map, so a column is flagged whatever case the
        // foreign key reader used.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fk in outgoing.Values)
        {
            // Every column of a composite key is added; a key on (A, B) flags both A and B as
            // foreign key columns.
            foreach (var pair in fk.Columns)
            {
                names.Add(pair.FromColumn);
            }
        }
        return names;
    }

    private static QueryOutcome<IReadOnlyList<IndexSpec>> MapIndexes(QueryOutcome<DataTable> outcome)
    {
        if (!outcome.TryGetValue(out var table))
        {
            return Carry<DataTable, IReadOnlyList<IndexSpec>>(outcome);
        }

        // ALL_IND_COLUMNS 조각 또는 (표현식 색인 등에서 ALL_IND_COLUMNS 에 안 나오는 색인을 위한) COLUMNS 조각.
        var byName = new Dictionary<string, (string Type, bool Unique, string Status, List<IndexColumnSpec> Columns)>(StringComparer.Ordinal);
        // Keeps the names in the order they were first seen, because the dictionary gives no order
        // guarantee when enumerated.
        var order = new List<string>();
        // Checked once for the whole table. The two flags decide which row shape is read: one
        // column per row, or a comma-separated list.
        var hasColumnName = table.Columns.Contains("COLUMN_NAME");
        var hasColumns = table.Columns.Contains("COLUMNS");

        foreach (DataRow row in table.Rows)
        {
            // The name comes from INDEX_NAME, then NAME, and rows with neither are skipped. Names
            // compare ordinally, so names that differ only in case count as separate indexes.
            var indexName = Text(row, "INDEX_NAME") ?? Text(row, "NAME") ?? "";
            if (indexName.Length == 0)
            {
                continue;
            }

            // Type, uniqueness and status are taken from the first row of each index only; later
            // rows just add columns. Unique is true only when the text is UNIQUE, in any case.
            if (!byName.TryGetValue(indexName, out var info))
            {
                info = (
                    Text(row, "INDEX_TYPE") ?? "",
                    string.Equals(Text(row, "UNIQUENESS"), "UNIQUE", StringComparison.OrdinalIgnoreCase),
                    Text(row, "STATUS"),
                    new List<IndexColumnSpec>());
                byName[indexName] = info;
                order.Add(indexName);
            }

            // When the per-column shape exists but its value is null, the row falls through to the
            // comma-list shape if that column is also present.
            var colName = hasColumnName ? Text(row, "COLUMN_NAME") : null;
            if (colName is not null)
            {
                // DESC in any case means descending, any other text means ascending, and a missing
                // value stays null as unknown. A missing or null position reads as 0.
                var descend = Text(row, "DESCEND");
                info.Columns.Add(new IndexColumnSpec(
                    colName,
                    Number(row, "COLUMN_POSITION"),
                    descend is null ? null : string.Equals(descend, "DESC", StringComparison.OrdinalIgnoreCase)));
            }
            else if (hasColumns)
            {
                var csv = Text(row, "COLUMNS");
                if (csv is not null)
                {
                    // Positions continue from the columns already held. "A, B" gives positions 1
                    // and 2, and a second such row for the same index would continue at 3. Blank
                    // pieces are dropped, and no sort direction is set.
                    foreach (var piece in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        info.Columns.Add(new IndexColumnSpec(piece, info.Columns.Count + 1, null));
                    }
                }
            }
        }

        var list = new List<IndexSpec>(order.Count);
        var unreadable = new List<string>(); // 컬럼을 하나도 읽지 못한 인덱스 — 숨기지 않아요
        foreach (var name in order)
        {
            var info = byName[name];
            // Sorted by position because the rows may arrive out of order; a position read as 0
            // sorts first.
            info.Columns.Sort(static (x, y) => x.Position.CompareTo(y.Position));
            // An index with no columns is still built, but its name is recorded for the failure
            // below.
            if (info.Columns.Count == 0)
            {
                unreadable.Add(name);
            }
            list.Add(new IndexSpec(name, info.Type, info.Unique, info.Columns, info.Status));
        }

        // If any index has no columns, the whole section fails with those names listed and the
        // readable indexes are dropped. For example, index A with two columns and index B with
        // none give a failure that names only B.
        if (unreadable.Count > 0)
        {
            return QueryOutcome<IReadOnlyList<IndexSpec>>.Failed(new DbFailure(
                DbFailureKind.Unknown, null,
                $"인덱스의 컬럼을 읽지 못했어요 (조회 결과의 COLUMN_NAME·COLUMNS 칸을 알아보지 못함): {string.Join(", ", unreadable)}"));
        }

        return QueryOutcome<IReadOnlyList<IndexSpec>>.Ok(list);
    }

    private static QueryOutcome<IReadOnlyList<TriggerSpec>> MapTriggers(QueryOutcome<DataTable> outcome)
    {
        if (!outcome.TryGetValue(out var table))
        {
            return Carry<DataTable, IReadOnlyList<TriggerSpec>>(outcome);
        }

        var list = new List<TriggerSpec>(table.Rows.Count);
        foreach (DataRow row in table.Rows)
        {
            // The name is TRIGGER_NAME, else NAME, and a row with neither is skipped. Type, event
            // and status may each be null.
            var name = Text(row, "TRIGGER_NAME") ?? Text(row, "NAME");
            if (name is null)
            {
                continue;
            }
            list.Add(new TriggerSpec(name, Text(row, "TRIGGER_TYPE"), Text(row, "TRIGGERING_EVENT"), Text(row, "STATUS")));
        }

        return QueryOutcome<IReadOnlyList<TriggerSpec>>.Ok(list);
    }

    private static QueryOutcome<IReadOnlyList<ConstraintSpec>> MapConstraints(QueryOutcome<IReadOnlyList<TableConstraintInfo>> outcome)
    {
        if (!outcome.TryGetValue(out var constraints))
        {
            return Carry<IReadOnlyList<TableConstraintInfo>, IReadOnlyList<ConstraintSpec>>(outcome);
        }

        return QueryOutcome<IReadOnlyList<ConstraintSpec>>.Ok(constraints.Select(static c =>
        {
            // Kinds other than Unique and Check appear as a question mark rather than being
            // dropped from the list.
            var type = c.Kind switch
            {
                TableConstraintKind.Unique => "UNIQUE",
                TableConstraintKind.Check => "CHECK",
                _ => "?"
            };
            return new ConstraintSpec(c.Name, type, c.Condition, c.Status, c.Columns);
        }).ToList());
    }

    private static QueryOutcome<IReadOnlyList<PartitionSpec>> MapPartitions(QueryOutcome<IReadOnlyList<TablePartitionInfo>> outcome)
    {
        if (!outcome.TryGetValue(out var partitions))
        {
            return Carry<IReadOnlyList<TablePartitionInfo>, IReadOnlyList<PartitionSpec>>(outcome);
        }

        // Each partition record is copied field for field into a spec row. A failed read is
        // carried over unchanged.
        return QueryOutcome<IReadOnlyList<PartitionSpec>>.Ok(partitions
            .Select(static p => new PartitionSpec(p.Name, p.HighValue, p.Position, p.Method, p.KeyColumns, p.SegmentCreated))
            .ToList());
    }

    private static QueryOutcome<IReadOnlyList<StorageSpec>> MapStorage(QueryOutcome<TableStorageInfo> outcome)
    {
        // A successful read whose value is null is passed to Carry as well, which supplies the
        // reason-unknown failure if none can be taken from the outcome.
        if (!outcome.TryGetValue(out var storage) || storage is null)
        {
            return Carry<TableStorageInfo, IReadOnlyList<StorageSpec>>(outcome);
        }
        // Any allocation other than the two known states leaves space allocated as null, meaning
        // unknown, instead of guessing.
        var spaceAllocated = storage.Allocation switch
        {
            TableSpaceAllocation.Allocated => (bool?)true,
            TableSpaceAllocation.NotAllocated => false,
            _ => null
        };
        // When storage is read successfully, the section always holds exactly one row.
        return QueryOutcome<IReadOnlyList<StorageSpec>>.Ok(new[]
        {
            new StorageSpec(storage.Tablespace, storage.TableBytes, storage.LobBytes, spaceAllocated)
        });
    }

    private static QueryOutcome<IReadOnlyList<StatisticsSpec>> MapStatistics(QueryOutcome<TableStatisticsInfo> outcome)
    {
        if (!outcome.TryGetValue(out var statistics) || statistics is null)
        {
            return Carry<TableStatisticsInfo, IReadOnlyList<StatisticsSpec>>(outcome);
        }
        // When both the row count and the analysis time are null there is nothing to show, so the
        // result is an empty Ok list. If only one of them is known, one row is still produced with
        // the other left null.
        if (statistics.NumRows is null && statistics.LastAnalyzed is null)
        {
            return QueryOutcome<IReadOnlyList<StatisticsSpec>>.Ok(Array.Empty<StatisticsSpec>());
        }
        return QueryOutcome<IReadOnlyList<StatisticsSpec>>.Ok(new[]
        {
            new StatisticsSpec(statistics.NumRows, statistics.LastAnalyzed)
        });
    }

    // 실패한 결과를 다른 `T` 의 결과로 옮겨요 — 사유와 분류는 그대로예요.
    private static QueryOutcome<TOut> Carry<TIn, TOut>(QueryOutcome<TIn> outcome)
    {
        // The failure is used if present; otherwise a generic Unknown failure is used, so the
        // result is never Ok. The missing-feature marker is kept either way.
        outcome.TryGetFailure(out var failure);
        return QueryOutcome<TOut>.Failed(
            failure ?? new DbFailure(DbFailureKind.Unknown, null, "사유를 알 수 없어요."),
            outcome.MissingFeature);
    }

    // ------------------------------------------------------------------------------
    // 안 읽힌 칸의 표시 — 없음과 읽지 못함·연결되지 않음을 구분해요

    private static void CollectNotes(TableSpec spec, List<SpecNote> notes)
    {
        // Twelve sections are checked in a fixed order. Each one that is neither Ok nor Empty adds
        // one note, so a single table can add up to twelve notes.
        Check(notes, spec, "테이블 코멘트", spec.TableComment);
        Check(notes, spec, "컬럼", spec.Columns);
        Check(notes, spec, "인덱스", spec.Indexes);
        Check(notes, spec, "나가는 외래키", spec.OutgoingForeignKeys);
        Check(notes, spec, "들어오는 외래키", spec.IncomingForeignKeys);
        Check(notes, spec, "기본키", spec.PrimaryKeyColumns);
        Check(notes, spec, "트리거", spec.Triggers);
        Check(notes, spec, "유니크·체크 제약", spec.UniqueAndCheckConstraints);
        Check(notes, spec, "파티션", spec.Partitions);
        Check(notes, spec, "저장 공간", spec.Storage);
        Check(notes, spec, "통계", spec.Statistics);
        Check(notes, spec, "DDL", spec.Ddl);
    }

    /// <summary>명세서 본문과 부록의 빈 칸·미수집 표시·오류 봉투에 쓰는 상태 낱말이에요.</summary>
    public static string StateWord(SpecSectionState state) => state switch
    {
        SpecSectionState.Ok => "읽었습니다.",
        SpecSectionState.Empty => "없습니다.",
        SpecSectionState.NotCollected => NotCollectedThisRelease,
        SpecSectionState.NotPermitted => "계정이 못 봅니다.",
        SpecSectionState.NotSupported => "이 DB 제품에 그 개념이 아예 빠져 있습니다.",
        SpecSectionState.NotImplemented => "이 DB 제품에서는 이 칸을 읽지 못합니다.",
        SpecSectionState.Failed => "조회가 실패했습니다.",
        _ => "무엇 때문인지 모릅니다."
    };

    // ------------------------------------------------------------------------------

    private static string? Text(DataRow row, string column)
    {
        // A missing column, null, DBNull or an empty string all become null, which lets callers
        // chain fallbacks with ??.
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }
        var value = row[column];
        if (value is null || ReferenceEquals(value, DBNull.Value))
        {
            return null;
        }
        var text = value.ToString();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static int Number(DataRow row, string column)
    {
        // A missing column, null, DBNull or a value that is not IConvertible all give 0.
        // Conversion uses the invariant culture.
        if (!row.Table.Columns.Contains(column))
        {
            return 0;
        }
        var value = row[column];
        if (value is null || ReferenceEquals(value, DBNull.Value))
        {
            return 0;
        }
        return value is IConvertible convertible ? convertible.ToInt32(System.Globalization.CultureInfo.InvariantCulture) : 0;
    }

    private static void Check<T>(List<SpecNote> notes, TableSpec spec, string what, SpecSection<T> section)
    {
        // Ok and Empty are real answers, so no note is written for them; every other state is
        // flagged.
        if (section.State is SpecSectionState.Ok or SpecSectionState.Empty)
        {
            return;
        }
        // The title is the table name plus the section. The reason and the source label each fall
        // back to the state's wording; for example, a NotPermitted section with no reason gets the
        // text saying the account cannot see it.
        notes.Add(new SpecNote($"{spec.Name} 의 {what}", section.Reason ?? StateWord(section.State), section.SourceLabel ?? StateWord(section.State)));
    }
}
