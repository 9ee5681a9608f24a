using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.MySql;

/// <summary>
/// MySQL/MariaDB 의 <see cref="IForeignKeyReader"/> — 외래키를
/// <c>information_schema</c> 에서 읽어요 (→ Q-M2).
/// </summary>
/// <remarks>
/// <para><b>켜짐/꺼짐 상태</b> — MySQL 은 FK 를 켜고 끄는 상태를 제약 단위로 두지 않아요 —
/// <c>FOREIGN_KEY_CHECKS</c> 는 세션(= 접속) 단위예요. 그래서 여기서 만드는
/// <see cref="ForeignKeyInfo.State"/> 는 MySQL 에서
/// <see cref="FkConstraintState.Unknown"/> 로 고정이에요.</para>
/// <para><b>쿼리는 <c>SHOW CREATE TABLE</c> 대신 <c>information_schema</c> 로</b> — 행으로 돌려받아서
/// 파서가 없어도 돼요.</para>
/// <para><b>열 순서</b> — <c>KEY_COLUMN_USAGE</c> 는 컬럼마다 행이고 <c>REFERENCED_TABLE_NAME</c> 은 FK 가 아닌 행에선
/// NULL 이에요. 그래서 WHERE 로 추려요. <c>ORDINAL_POSITION</c> 순서의 계약은 <see cref="Map"/> 에서도 다시 지켜요 —
/// 테스트 더블이 쿼리의 <c>ORDER BY</c> 를 흉내 내지 않아서예요.</para>
/// </remarks>
public sealed class MySqlForeignKeyReader : IForeignKeyReader
{
    /// <summary>조회한 시스템 뷰 — 출처 문구예요.</summary>
    public const string SourceLabel = "information_schema.KEY_COLUMN_USAGE + REFERENTIAL_CONSTRAINTS";

    // 세 쿼리가 SELECT·FROM·WHERE 와 ORDER BY 를 공유하고, 조건 줄만 달라요.
    private const string SelectAndFrom = """

        SELECT k.CONSTRAINT_NAME,
               k.TABLE_SCHEMA               AS FROM_SCHEMA,
               k.TABLE_NAME                 AS FROM_TABLE,
               k.COLUMN_NAME                AS FROM_COLUMN,
               k.ORDINAL_POSITION           AS COL_POSITION,
               k.REFERENCED_TABLE_SCHEMA    AS TO_SCHEMA,
               k.REFERENCED_TABLE_NAME      AS TO_TABLE,
               k.REFERENCED_COLUMN_NAME     AS TO_COLUMN,
               r.UPDATE_RULE,
               r.DELETE_RULE,
               r.UNIQUE_CONSTRAINT_NAME
        FROM   information_schema.KEY_COLUMN_USAGE k
        JOIN   information_schema.REFERENTIAL_CONSTRAINTS r
               ON r.CONSTRAINT_SCHEMA = k.CONSTRAINT_SCHEMA
              AND r.CONSTRAINT_NAME   = k.CONSTRAINT_NAME
        WHERE  k.REFERENCED_TABLE_NAME IS NOT NULL

        """;

    private const string OrderBy = @"
ORDER BY k.TABLE_NAME, k.CONSTRAINT_NAME, k.ORDINAL_POSITION";

    /// <summary>
    /// SelectAndFrom ends with a newline and OrderBy starts with one, so each condition and the
    /// ORDER BY land on their own lines.
    /// </summary>
    internal const string SchemaSql = $"{SelectAndFrom}  AND  k.TABLE_SCHEMA = @schema{OrderBy}";

    internal const string OutgoingSql =
        $"{SelectAndFrom}  AND  k.TABLE_SCHEMA = @schema\n  AND  k.TABLE_NAME = @tableName{OrderBy}";

    internal const string IncomingSql =
        $"{SelectAndFrom}  AND  k.REFERENCED_TABLE_SCHEMA = @schema\n  AND  k.REFERENCED_TABLE_NAME = @tableName{OrderBy}";

    private readonly IDbSession _session;

    public MySqlForeignKeyReader(IDbSession session)
        => _session = session ?? throw new System.ArgumentNullException(nameof(session));

    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetOutgoingForeignKeysAsync(
        ObjectName table, CancellationToken ct = default)
        => QueryTableAsync(OutgoingSql, table, ct);

    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetIncomingForeignKeysAsync(
        ObjectName table, CancellationToken ct = default)
        => QueryTableAsync(IncomingSql, table, ct);

    public async Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetForeignKeysForSchemaAsync(
        string schema, CancellationToken ct = default)
    {
        // A null, empty or whitespace schema fails before any query is run.
        if (string.IsNullOrWhiteSpace(schema))
            return MissingSchema("스키마 이름 없이 외래키를 조회하려고 했어요.");
        return await RunAsync(SchemaSql,
                new Dictionary<string, object?> { ["schema"] = schema }, ct)
            .ConfigureAwait(false);
    }

    private Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> QueryTableAsync(string sql, ObjectName table, CancellationToken ct)
    {
        // Without a schema, no query is sent and the call fails with MissingObject. This stops the
        // lookup from falling back to the connection account's schema.
        if (!table.HasSchema)
            return Task.FromResult<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>>(MissingSchema(
                $"'{table}' 의 스키마를 모르는 채로 외래키를 조회하려고 했어요. " +
                "접속 계정 것으로 떨어뜨리지 않으려고 조회를 하지 않았어요."));
        // A blank table name also goes through MissingSchema, so the caller sees the same failure
        // kind for both.
        if (string.IsNullOrWhiteSpace(table.Name))
            return Task.FromResult<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>>(
                MissingSchema("테이블 이름 없이 외래키를 조회하려고 했어요."));

        // These keys must match @schema and @tableName in the SQL.
        return RunAsync(sql, new Dictionary<string, object?>
        {
            ["schema"] = table.Schema,
            ["tableName"] = table.Name,
        }, ct);
    }

    private async Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> RunAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, CancellationToken ct)
    {
        var executed = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        // A session failure is handed back as is, together with its failure and missing-feature
        // details, and no mapping happens.
        if (!executed.TryGetValue(out var rows))
            return QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Failed(executed.Failure, executed.MissingFeature);

        return QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(Map(rows));
    }

    private static QueryOutcome<IReadOnlyList<ForeignKeyInfo>> MissingSchema(string why)
        => QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Failed(
            new DbFailure(DbFailureKind.MissingObject, null, why));

    // -------------------------------------------------------------------------------------------
    // WHERE — 외래키 행만 추린 행에서
    // -------------------------------------------------------------------------------------------

    /// <summary>외래키 행을 <see cref="ForeignKeyInfo"/> 로 묶어요. 컬럼 순서는 <c>ORDINAL_POSITION</c> 기준.</summary>
    public static IReadOnlyList<ForeignKeyInfo> Map(DataTable rows)
    {
        // Keys are compared with Ordinal, so names that differ only in case become separate
        // constraints.
        var byConstraint = new Dictionary<string, (ForeignKeyInfo Info, List<ForeignKeyColumnPair> Columns)>(System.StringComparer.Ordinal);
        // The constraint order follows the first row seen for each one, which follows the query's
        // ORDER BY. The dictionary's own enumeration order is not relied on.
        var order = new List<string>();

        foreach (DataRow row in rows.Rows)
        {
            var fromSchema = Text(row, "FROM_SCHEMA");
            var fromTable = Text(row, "FROM_TABLE");
            var name = Text(row, "CONSTRAINT_NAME") ?? string.Empty;
            var key = $"{fromSchema}\u0001{fromTable}\u0001{name}";

            if (!byConstraint.TryGetValue(key, out var pending))
            {
                // The target table, the rules and the referenced name come only from the first row
                // seen for each constraint. Later rows add columns but never change these.
                pending = (new ForeignKeyInfo(
                    ConstraintName: name,
                    FromTable: new ObjectName(fromSchema, fromTable ?? string.Empty),
                    ToTable: new ObjectName(Text(row, "TO_SCHEMA"), Text(row, "TO_TABLE") ?? string.Empty),
                    Columns: System.Array.Empty<ForeignKeyColumnPair>(),
                    DeleteRule: ParseDeleteRule(Text(row, "DELETE_RULE")),
                    UpdateRule: ParseUpdateRule(Text(row, "UPDATE_RULE")),
                    State: FkConstraintState.Unknown,
                    ReferencedConstraintName: Text(row, "UNIQUE_CONSTRAINT_NAME")),
                    new List<ForeignKeyColumnPair>());
                byConstraint[key] = pending;
                order.Add(key);
            }

            var position = Number(row, "COL_POSITION");
            var pair = new ForeignKeyColumnPair(
                Text(row, "FROM_COLUMN") ?? string.Empty,
                Text(row, "TO_COLUMN") ?? string.Empty,
                position);
            // If a constraint gets two rows with the same position, the first one is kept and
            // later ones are dropped. A missing COL_POSITION reads as 0, so several such rows
            // collapse into one pair.
            if (!pending.Columns.Exists(p => p.Position == pair.Position))
                pending.Columns.Add(pair);
        }

        var result = new List<ForeignKeyInfo>(order.Count);
        foreach (var key in order)
        {
            var (info, columns) = byConstraint[key];
            // 테스트 더블은 쿼리의 ORDER BY 를 흉내 내지 않아요 — 여기서도 지켜요.
            columns.Sort((x, y) => x.Position.CompareTo(y.Position));
            // The record's Columns stays empty until here, and the sorted list is set through a
            // `with` copy.
            result.Add(info with { Columns = columns });
        }

        return result;
    }

    // MySQL 은 RESTRICT 와 NO ACTION 이 사실상 같지만, 문구 그대로 구분해 돌려줘요.

    /// <summary>MySQL <c>REFERENTIAL_CONSTRAINTS.DELETE_RULE</c> 문구를 뜻으로 — NULL·모르는 문구는 Unknown.</summary>
    public static FkDeleteRule ParseDeleteRule(string? raw) => (raw?.Trim().ToUpperInvariant()) switch
    {
        "CASCADE" => FkDeleteRule.Cascade,
        "SET NULL" => FkDeleteRule.SetNull,
        "SET DEFAULT" => FkDeleteRule.SetDefault,
        "RESTRICT" => FkDeleteRule.Restrict,   // MySQL 은 RESTRICT 와 NO ACTION 이 사실상 같아요
        "NO ACTION" => FkDeleteRule.NoAction,  // MySQL 기본값
        _ => FkDeleteRule.Unknown          // NULL(메타데이터 접근 불가/부분 권한) · 미래 엔진의 낯선 문구
    };

    /// <summary>MySQL <c>REFERENTIAL_CONSTRAINTS.UPDATE_RULE</c> 문구를 뜻으로 — NULL·모르는 문구는 Unknown.</summary>
    public static FkUpdateRule ParseUpdateRule(string? raw) => (raw?.Trim().ToUpperInvariant()) switch
    {
        "CASCADE" => FkUpdateRule.Cascade,
        "SET NULL" => FkUpdateRule.SetNull,
        "SET DEFAULT" => FkUpdateRule.SetDefault,
        "RESTRICT" => FkUpdateRule.Restrict,   // MySQL 은 RESTRICT 와 NO ACTION 이 사실상 같아요
        "NO ACTION" => FkUpdateRule.NoAction,  // MySQL 기본값
        _ => FkUpdateRule.Unknown          // NULL(메타데이터 접근 불가/부분 권한) · 미래 엔진의 낯선 문구
    };

    private static string? Text(DataRow row, string column)
    {
        // A missing column gives null instead of throwing, so row sets that lack some columns
        // still map.
        if (!row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null || value == System.DBNull.Value) return null;
        var text = value.ToString();
        // An empty string counts as null, the same as DBNull.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static int Number(DataRow row, string column)
    {
        // A missing or NULL position reads as 0.
        if (!row.Table.Columns.Contains(column)) return 0;
        var value = row[column];
        if (value is null || value == System.DBNull.Value) return 0;
        // Values that don't implement IConvertible give 0. A value outside the int range makes
        // ToInt32 throw OverflowException.
        return value is System.IConvertible c ? c.ToInt32(CultureInfo.InvariantCulture) : 0;
    }
}
