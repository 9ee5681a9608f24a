/*
 * Loads a detailed snapshot of one Oracle table from dictionary views, and executes generated
 * statements or a precheck query on a caller-supplied session. LoadSnapshotAsync runs its queries
 * one after another (columns, column comments, table comment, primary key, other constraints,
 * indexes, then child foreign keys). Each query is scoped to an explicit owner or to the current
 * USER by the local Owner helper. The child-FK query runs only when a primary key was found,
 * because it matches on that key's name. ApplyAsync runs statements strictly in list order. The
 * class keeps no state between calls.
 */
using System.Data;
using System.Linq;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.SqlBuilder;

namespace MelraFen.Core.Services;

/// <summary>테이블 스냅샷 조회 + diff 로 생성한 DDL 문장들을 순차 실행하는 서비스.</summary>
public sealed class TableAlterService : ITableAlterService
{
    /// <inheritdoc />
    public async Task<TableSnapshot> LoadSnapshotAsync(
        IOracleSession session, string? owner, string tableName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);

        // A null or blank owner becomes null, meaning the current USER. Otherwise the owner is
        // trimmed and uppercased, so " hr " becomes "HR", and the table name gets the same
        // treatment.
        var ownerUp = string.IsNullOrWhiteSpace(owner) ? null : owner.Trim().ToUpperInvariant();
        var nameUp = tableName.Trim().ToUpperInvariant();

        // Each call returns a fresh dictionary, so every query gets its own parameter set. The
        // column argument differs because each view names its owner column differently (OWNER,
        // c.OWNER, i.TABLE_OWNER, R_OWNER). A null owner emits "= USER" and binds nothing.
        static (string clause, Dictionary<string, object?> prm) Owner(string? o, string column)
        {
            var prm = new Dictionary<string, object?>();
            if (o is null)
                return ($"AND {column} = USER", prm);
            prm["owner"] = o;
            return ($"AND {column} = :owner", prm);
        }

        // 컬럼 목록 — 숨김(HIDDEN) 컬럼은 주로 시스템이 만드는 것이라 생성 대상에서 제외한다.
        var (colOwner, colParams) = Owner(ownerUp, "OWNER");
        colParams["tableName"] = nameUp;
        var colSql =
            $"SELECT COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE, DATA_DEFAULT, " +
            $"CHAR_USED, CHAR_LENGTH, VIRTUAL_COLUMN, HIDDEN_COLUMN, IDENTITY_COLUMN " +
            $"FROM ALL_TAB_COLS WHERE TABLE_NAME = :tableName {colOwner} AND HIDDEN_COLUMN = 'NO' " +
            $"ORDER BY COLUMN_ID";
        var colTable = QueryFailureGuard.RequireTable(await session.ExecuteAsync(colSql, colParams, ct), $"{nameUp} 컬럼 목록(ALL_TAB_COLS)");

        // 컬럼 코멘트
        var (cmOwner, cmParams) = Owner(ownerUp, "OWNER");
        cmParams["tableName"] = nameUp;
        var commentTable = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            "SELECT COLUMN_NAME, COMMENTS FROM ALL_COL_COMMENTS WHERE TABLE_NAME = :tableName " + cmOwner, cmParams, ct), $"{nameUp} 컬럼 코멘트(ALL_COL_COMMENTS)");
        var comments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Column comments are keyed case-insensitively by column name. A repeated name keeps the
        // last comment, and a column with no row later gets null from GetValueOrDefault.
        foreach (DataRow r in commentTable.Rows)
            comments[r["COLUMN_NAME"]?.ToString() ?? ""] = r["COMMENTS"]?.ToString() ?? "";

        // 테이블 코멘트
        var (tcOwner, tcParams) = Owner(ownerUp, "OWNER");
        tcParams["tableName"] = nameUp;
        var tcTable = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            "SELECT COMMENTS FROM ALL_TAB_COMMENTS WHERE TABLE_NAME = :tableName " + tcOwner, tcParams, ct), $"{nameUp} 테이블 코멘트(ALL_TAB_COMMENTS)");
        // No row gives null. A row whose COMMENTS is DBNull gives "", because DBNull converts to
        // an empty string.
        string? tableComment = tcTable.Rows.Count > 0 ? tcTable.Rows[0]["COMMENTS"]?.ToString() : null;

        // PK
        var (pkOwner, pkParams) = Owner(ownerUp, "c.OWNER");
        pkParams["tableName"] = nameUp;
        var pkTable = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            $"SELECT c.CONSTRAINT_NAME, cc.COLUMN_NAME FROM ALL_CONS_COLUMNS cc " +
            $"JOIN ALL_CONSTRAINTS c ON cc.CONSTRAINT_NAME = c.CONSTRAINT_NAME AND cc.OWNER = c.OWNER " +
            $"WHERE c.TABLE_NAME = :tableName AND c.CONSTRAINT_TYPE = 'P' {pkOwner} " +
            $"ORDER BY cc.POSITION", pkParams, ct), $"{nameUp} PK(ALL_CONSTRAINTS)");
        string? pkName = null;
        var pkCols = new List<string>();
        // Rows arrive ordered by POSITION, so pkCols follows the key's column order. The name
        // comes from the first row because a table has at most one primary key.
        foreach (DataRow r in pkTable.Rows)
        {
            pkName ??= r["CONSTRAINT_NAME"]?.ToString();
            pkCols.Add(r["COLUMN_NAME"]?.ToString() ?? "");
        }

        // PK/UQ/CHECK/FK 제약조건 전체 (자식 FK 측 + 명시적 제약 의도 기록용)
        var (cnOwner, cnParams) = Owner(ownerUp, "c.OWNER");
        cnParams["tableName"] = nameUp;
        // 'P' is left out here because the primary key is added separately from the query above.
        // LISTAGG joins each constraint's columns with ',' in position order. REF_TABLE becomes
        // "R_OWNER.TABLE" only when a referenced constraint exists, and is null otherwise.
        var col = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            $"SELECT c.CONSTRAINT_NAME, c.CONSTRAINT_TYPE, " +
            $"LISTAGG(cc.COLUMN_NAME,',') WITHIN GROUP(ORDER BY cc.POSITION) AS COLS, " +
            $"NVL2(rc.TABLE_NAME, c.R_OWNER||'.'||rc.TABLE_NAME, NULL) AS REF_TABLE " +
            $"FROM ALL_CONSTRAINTS c " +
            $"JOIN ALL_CONS_COLUMNS cc ON c.CONSTRAINT_NAME = cc.CONSTRAINT_NAME AND c.OWNER = cc.OWNER " +
            $"LEFT JOIN ALL_CONSTRAINTS rc ON c.R_CONSTRAINT_NAME = rc.CONSTRAINT_NAME AND c.R_OWNER = rc.OWNER " +
            $"WHERE c.TABLE_NAME = :tableName AND c.CONSTRAINT_TYPE IN ('U','R','C') {cnOwner} " +
            $"GROUP BY c.CONSTRAINT_NAME, c.CONSTRAINT_TYPE, c.R_OWNER, rc.TABLE_NAME " +
            $"ORDER BY c.CONSTRAINT_TYPE, c.CONSTRAINT_NAME", cnParams, ct), $"{nameUp} 제약조건(ALL_CONSTRAINTS)");
        var constraints = new List<SnapshotConstraint>();
        // When present, the primary key is always the first constraint in the list.
        if (pkName is not null)
            constraints.Add(new SnapshotConstraint(pkName, "P", pkCols, null));
        foreach (DataRow r in col.Rows)
        {
            // "A,B" becomes ["A","B"], and a null or empty list gives no columns.
            var cols = (r["COLS"]?.ToString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var refTable = r["REF_TABLE"]?.ToString();
            constraints.Add(new SnapshotConstraint(
                r["CONSTRAINT_NAME"]?.ToString() ?? "", r["CONSTRAINT_TYPE"]?.ToString() ?? "", cols,
                string.IsNullOrEmpty(refTable) ? null : refTable));
        }

        // 인덱스
        var (ixOwner, ixParams) = Owner(ownerUp, "i.TABLE_OWNER");
        ixParams["tableName"] = nameUp;
        // This LISTAGG separates with ", ", which is why the split below uses ", " rather than
        // ",". Owner scoping is on TABLE_OWNER, so indexes owned by another schema on this table
        // are included, each with its own OWNER.
        var indexTable = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            $"SELECT i.INDEX_NAME, i.OWNER, i.UNIQUENESS, " +
            $"LISTAGG(ic.COLUMN_NAME,', ') WITHIN GROUP(ORDER BY ic.COLUMN_POSITION) AS COLS " +
            $"FROM ALL_INDEXES i " +
            $"JOIN ALL_IND_COLUMNS ic ON i.INDEX_NAME = ic.INDEX_NAME AND i.OWNER = ic.INDEX_OWNER " +
            $"WHERE i.TABLE_NAME = :tableName {ixOwner} " +
            $"GROUP BY i.INDEX_NAME, i.OWNER, i.UNIQUENESS ORDER BY i.INDEX_NAME", ixParams, ct), $"{nameUp} 인덱스(ALL_INDEXES)");
        var indexes = indexTable.Rows.Cast<DataRow>().Select(r =>
            new SnapshotIndex(
                r["INDEX_NAME"]?.ToString() ?? "",
                r["OWNER"]?.ToString(),
                string.Equals(r["UNIQUENESS"]?.ToString(), "UNIQUE", StringComparison.OrdinalIgnoreCase),
                (r["COLS"]?.ToString() ?? "").Split(", ", StringSplitOptions.RemoveEmptyEntries).ToList()))
            .ToList();

        // 이 테이블의 PK 를 참조하는 자식 FK
        var childFks = new List<ChildForeignKey>();
        // The owner clause goes on R_OWNER, meaning the schema of the referenced key. Child tables
        // in other schemas are therefore returned with their own OWNER.
        if (pkName is not null)
        {
            var prm = new Dictionary<string, object?> { ["pkName"] = pkName };
            var (cfOwner, cfParams) = Owner(ownerUp, "R_OWNER");
            // The owner parameter, if any, is merged into the dictionary that already holds
            // pkName.
            foreach (var kv in cfParams) prm[kv.Key] = kv.Value;
            childFks = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
                "SELECT CONSTRAINT_NAME, OWNER, TABLE_NAME FROM ALL_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'R' AND R_CONSTRAINT_NAME = :pkName " + cfOwner,
                prm, ct), $"{nameUp} PK 를 참조하는 자식 외래키(ALL_CONSTRAINTS)").Rows.Cast<DataRow>()
                .Select(r => new ChildForeignKey(r["CONSTRAINT_NAME"]?.ToString() ?? "", r["TABLE_NAME"]?.ToString() ?? "", r["OWNER"]?.ToString()))
                .ToList();
        }

        var snapshotColumns = colTable.Rows.Cast<DataRow>().Select(r =>
        {
            var name = r["COLUMN_NAME"]?.ToString() ?? "";
            var dataType = r["DATA_TYPE"]?.ToString() ?? "";
            // Only decimal values are converted, with any fraction dropped. DBNull and any other
            // type become null.
            int? Int(object? v) => v is decimal d ? (int)d : null;

            var charLength = Int(r["DATA_LENGTH"]);
            var charLengthSemantics = r["CHAR_USED"]?.ToString();
            var precision = Int(r["DATA_PRECISION"]);
            var scale = Int(r["DATA_SCALE"]);
            var nullable = r["NULLABLE"]?.ToString() == "N";
            // DBNull becomes "" here rather than null. Surrounding whitespace is trimmed.
            var defaultExpr = r["DATA_DEFAULT"]?.ToString()?.Trim();

            return new SnapshotColumn(
                name, dataType, charLength, Int(r["CHAR_LENGTH"]), charLengthSemantics,
                precision, scale, nullable, defaultExpr, comments.GetValueOrDefault(name),
                IsVirtual: r["VIRTUAL_COLUMN"]?.ToString() == "YES",
                IsHidden: r["HIDDEN_COLUMN"]?.ToString() == "YES",
                IsIdentity: r["IDENTITY_COLUMN"]?.ToString() == "YES");
        }).ToList();

        // The snapshot carries the uppercased owner, or null when scoped to the current USER.
        return new TableSnapshot(ownerUp, nameUp, snapshotColumns, constraints, indexes, childFks, tableComment);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<StatementExecutionResult>> ApplyAsync(
        IOracleSession session, IReadOnlyList<AlterStatement> statements,
        bool stopOnFirstFailure = true, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(statements);

        var results = new List<StatementExecutionResult>();
        var stopped = false;
        foreach (var stmt in statements)
        {
            // Cancellation is checked before every statement. It throws instead of marking the
            // remaining statements as skipped, so the caller receives no partial results.
            ct.ThrowIfCancellationRequested();
            // After a stop, each remaining statement is recorded as Skipped, so there is one
            // result per input statement in input order. For example, with three statements where
            // the second fails, the results are success, failure, skipped.
            if (stopped)
            {
                results.Add(StatementExecutionResult.Skipped(stmt));
                continue;
            }

            // This is the parameterless overload, so each statement's SQL must be complete on its
            // own.
            var r = await session.ExecuteAsync(stmt.Sql, ct);
            if (r.IsSuccess)
            {
                results.Add(new StatementExecutionResult(stmt, Executed: true, Success: true, ErrorMessage: null, ErrorCode: null));
            }
            else
            {
                results.Add(new StatementExecutionResult(stmt, Executed: true, Success: false, r.ErrorMessage, r.ErrorCode));
                // With stopOnFirstFailure false, failures are recorded and execution continues
                // with the next statement.
                if (stopOnFirstFailure) stopped = true;
            }
        }
        return results;
    }

    /// <inheritdoc />
    public async Task<PrecheckResult> RunPrecheckAsync(
        IOracleSession session, string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // Parameters may be null and are passed through unchanged. Turning the raw result into a
        // verdict is left entirely to PrecheckInterpreter.
        var r = await session.ExecuteAsync(sql, parameters, ct);
        return new PrecheckResult(PrecheckInterpreter.Interpret(r));
    }
}
