/*
 * Reads SQL Server foreign keys from the catalog views and turns the result rows into one
 * ForeignKeyInfo per constraint. The outgoing, incoming and whole-schema lookups share one
 * SELECT/FROM text and one ORDER BY, and differ only in the WHERE filters placed between them. The
 * table lookups pass through QueryTableAsync, which checks the schema and table name before
 * RunAsync sends the SQL through the injected session. RunAsync passes a failure through
 * unchanged, or hands the returned DataTable to Map. Map groups the rows per constraint, and the
 * Parse, Text, Number and Flag helpers read the loosely typed cell values.
 */
using MelraFen.Abstractions;
using Microsoft.Data.SqlClient;

namespace MelraFen.Providers.MSSql;

/// <summary>
/// SQL Server 외래키 조회기.
///
/// <para>
/// SQL Server 에는 Oracle 의 <c>ALL_CONSTRAINTS</c> / <c>ALL_CONS_COLUMNS</c> 에 해당하는 단일 조회 지점이 없어요.
/// 한 외래키는 <c>sys.foreign_keys</c>(부모·참조 테이블과 삭제/갱신 규칙)와 <c>sys.foreign_key_columns</c>
/// (자식·참조 열의 순서쌍)로 갈라져요. 그래서 이 조회기는 둘을 묶고 <c>sys.columns</c> 로 열 이름을, 
/// <c>sys.schemas</c> 로 스키마 이름을 해석해 한 외래키를 한 줄로 묶어요 — 복합키인 외래키의 열은 순번 오름차순으로 정렬돼요.
/// </para>
/// </summary>
public sealed class MsSqlForeignKeyReader : IForeignKeyReader
{
    /// <summary>조회 출처 라벨.</summary>
    public const string SourceLabel = "sys.foreign_keys + sys.foreign_key_columns + sys.columns";

    /// <summary>
    /// The text ends with WHERE 1 = 1 and a trailing empty line, so each variant can append "  AND
    /// ..." filters that start on a fresh line without checking whether a WHERE clause exists yet.
    /// </summary>
    private const string SelectAndFrom = """

        SELECT fk.name                              AS CONSTRAINT_NAME,
               sch1.name                            AS FROM_SCHEMA,
               o1.name                              AS FROM_TABLE,
               c1.name                              AS FROM_COLUMN,
               fkc.constraint_column_id             AS COL_POSITION,
               sch2.name                            AS TO_SCHEMA,
               o2.name                              AS TO_TABLE,
               c2.name                              AS TO_COLUMN,
               fk.update_referential_action_desc    AS UPDATE_RULE,
               fk.delete_referential_action_desc    AS DELETE_RULE,
               fk.is_disabled                       AS IS_DISABLED,
               fk.is_not_trusted                    AS IS_NOT_TRUSTED,
               rk.name                              AS UNIQUE_CONSTRAINT_NAME
        FROM   sys.foreign_keys fk
        JOIN   sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
        JOIN   sys.objects o1 ON o1.object_id = fk.parent_object_id
        JOIN   sys.schemas sch1 ON sch1.schema_id = o1.schema_id
        JOIN   sys.columns c1 ON c1.object_id = fkc.parent_object_id AND c1.column_id = fkc.parent_column_id
        JOIN   sys.objects o2 ON o2.object_id = fk.referenced_object_id
        JOIN   sys.schemas sch2 ON sch2.schema_id = o2.schema_id
        JOIN   sys.columns c2 ON c2.object_id = fkc.referenced_object_id AND c2.column_id = fkc.referenced_column_id
        LEFT JOIN sys.key_constraints rk ON rk.parent_object_id = fk.referenced_object_id AND rk.unique_index_id = fk.key_index_id
        WHERE  1 = 1

        """;

    /// <summary>
    /// The rows come back sorted by referencing table, then constraint, then column ordinal. Map
    /// keeps this order for its output and sorts each constraint's column pairs again by itself.
    /// </summary>
    private const string OrderBy = """

        ORDER BY o1.name, fk.name, fkc.constraint_column_id
        """;

    /// <summary>
    /// The schema query filters only on the referencing side, so it returns every key declared in
    /// the schema, even keys that point into other schemas.
    /// </summary>
    internal const string SchemaSql = SelectAndFrom + "  AND  sch1.name = @schema" + OrderBy;
    internal const string OutgoingSql = SelectAndFrom + "  AND  sch1.name = @schema\n  AND  o1.name = @tableName" + OrderBy;
    /// <summary>
    /// The incoming query filters on the referenced schema and table, so keys declared in other
    /// schemas that point at this table are included too.
    /// </summary>
    internal const string IncomingSql = SelectAndFrom + "  AND  sch2.name = @schema\n  AND  o2.name = @tableName" + OrderBy;

    private readonly IDbSession _session;

    public MsSqlForeignKeyReader(IDbSession session)
    {
        // The session is required because every lookup runs through it.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetOutgoingForeignKeysAsync(
        ObjectName table,
        CancellationToken ct = default)
        => QueryTableAsync(OutgoingSql, table, ct);

    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetIncomingForeignKeysAsync(
        ObjectName table,
        CancellationToken ct = default)
        => QueryTableAsync(IncomingSql, table, ct);

    /// <summary>스키마 한 벌의 외래키 전부 — 한 번의 조회로 받아요.</summary>
    public async Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetForeignKeysForSchemaAsync(
        string schema,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace schema returns an InvalidRequest failure and never reaches
        // the server.
        if (string.IsNullOrWhiteSpace(schema))
        {
            return MissingSchema("스키마 이름 없이 외래키를 조회하려고 했어요.");
        }

        return await RunAsync(SchemaSql, new Dictionary<string, object?> { ["schema"] = schema }, ct).ConfigureAwait(false);
    }

    private Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> QueryTableAsync(
        string sql,
        ObjectName table,
        CancellationToken ct)
    {
        // A table without a schema is refused rather than run, so that the lookup does not fall
        // back to the login's own schema.
        if (!table.HasSchema)
        {
            return Task.FromResult(MissingSchema(
                $"'{table}' 의 스키마를 모르는 채로 외래키를 조회하려고 했어요. "
                + "접속 계정 것으로 떨어뜨리지 않으려고 조회를 하지 않았어요."));
        }

        // A blank table name is also reported as InvalidRequest through the same helper.
        if (string.IsNullOrWhiteSpace(table.Name))
        {
            return Task.FromResult(MissingSchema("테이블 이름 없이 외래키를 조회하려고 했어요."));
        }

        return RunAsync(
            sql,
            new Dictionary<string, object?> { ["schema"] = table.Schema, ["tableName"] = table.Name },
            ct);
    }

    private async Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> RunAsync(
        string sql,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken ct)
    {
        // The session reports success or failure in its result and does not throw. On failure,
        // both the failure and the missing-feature detail are copied into the outcome unchanged.
        var result = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var table))
        {
            return QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Failed(result.Failure, result.MissingFeature);
        }

        return QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(Map(table));
    }

    /// <summary>
    /// Builds an InvalidRequest DbFailure with a null middle argument and the given reason as its
    /// message.
    /// </summary>
    private static QueryOutcome<IReadOnlyList<ForeignKeyInfo>> MissingSchema(string why)
        => QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Failed(new global::MelraFen.Core.Diagnostics.DbFailure(
            global::MelraFen.Core.Diagnostics.DbFailureKind.InvalidRequest, null, why));

    /// <summary>결과 표를 외래키 하나당 한 줄의 정보와 열 순서쌍의 모음으로 묶어요.</summary>
    public static IReadOnlyList<ForeignKeyInfo> Map(System.Data.DataTable rows)
    {
        // 조회 순서를 보존해요.
        var grouped = new Dictionary<string, (ForeignKeyInfo Header, List<ForeignKeyColumnPair> Pairs)>(StringComparer.Ordinal);
        // The dictionary is not used for ordering. This list records each key once, at its first
        // row, and fixes the output order.
        var order = new List<string>();

        foreach (System.Data.DataRow row in rows.Rows)
        {
            var fromSchema = Text(row, "FROM_SCHEMA");
            var fromTable = Text(row, "FROM_TABLE");
            var constraintName = Text(row, "CONSTRAINT_NAME") ?? string.Empty;
            // The key joins the referencing schema, table and constraint name, for example
            // "sales.Orders.FK_Orders_Customers". A null schema or table simply becomes an empty
            // segment in the key.
            var id = $"{fromSchema}.{fromTable}.{constraintName}";

            if (!grouped.TryGetValue(id, out var entry))
            {
                // The header is built only from a key's first row. Later rows of the same key add
                // only column pairs, and the empty Columns placeholder is replaced once all rows
                // have been read.
                entry = (
                    new ForeignKeyInfo(
                        constraintName,
                        new ObjectName(fromSchema, fromTable ?? string.Empty),
                        new ObjectName(Text(row, "TO_SCHEMA"), Text(row, "TO_TABLE") ?? string.Empty),
                        Array.Empty<ForeignKeyColumnPair>(),
                        ParseDeleteRule(Text(row, "DELETE_RULE")),
                        ParseUpdateRule(Text(row, "UPDATE_RULE")),
                        ParseState(Flag(row, "IS_DISABLED"), Flag(row, "IS_NOT_TRUSTED")),
                        Text(row, "UNIQUE_CONSTRAINT_NAME")),
                    new List<ForeignKeyColumnPair>());
                grouped[id] = entry;
                order.Add(id);
            }

            // Number returns 0 if COL_POSITION is missing or null.
            var position = Number(row, "COL_POSITION");
            var pair = new ForeignKeyColumnPair(Text(row, "FROM_COLUMN") ?? string.Empty, Text(row, "TO_COLUMN") ?? string.Empty, position);
            // 순번이 같은 순서쌍은 한 번만 담아요.
            if (!entry.Pairs.Any(p => p.Position == pair.Position))
            {
                // Only the first pair for a given position is kept. If the position column were
                // absent, every pair would have position 0, so only the first row's columns would
                // remain.
                entry.Pairs.Add(pair);
            }
        }

        var result = new List<ForeignKeyInfo>(order.Count);
        foreach (var id in order)
        {
            var (header, pairs) = grouped[id];
            // The pairs are sorted ascending by position, so rows read at positions 2 and then 1
            // end up in the order 1, 2.
            pairs.Sort((x, y) => x.Position.CompareTo(y.Position));
            // The with-expression copies the header and replaces only Columns with the collected
            // pairs.
            result.Add(header with { Columns = pairs });
        }

        return result;
    }

    /// <summary>
    /// <c>sys.foreign_keys.is_disabled</c> 와 <c>is_not_trusted</c> 는 한 <see cref="FkConstraintState"/> 값으로
    /// 합쳐져요. Oracle 의 <c>ALL_CONSTRAINTS.STATUS</c> / <c>VALIDATED</c> 와 같은 자리예요.
    /// </summary>
    public static FkConstraintState ParseState(bool? disabled, bool? notTrusted)
    {
        // SQL Server also marks a disabled key as not trusted. Checking notTrusted first would
        // report every disabled key as EnabledNotValidated.
        if (disabled == true)
        {
            // Disabled wins whatever notTrusted says. For example, (true, true) gives Disabled and
            // (false, true) gives EnabledNotValidated.
            return FkConstraintState.Disabled;
        }

        if (notTrusted == true)
        {
            return FkConstraintState.EnabledNotValidated;
        }

        // Unknown is returned only when both flags are null. (null, false) and (false, null) both
        // give Enabled.
        return disabled is null && notTrusted is null ? FkConstraintState.Unknown : FkConstraintState.Enabled;
    }

    /// <summary>
    /// <c>sys.foreign_keys.delete_referential_action_desc</c> 의 값 — <c>NO_ACTION</c>,
    /// <c>CASCADE</c>, <c>SET_NULL</c>, <c>SET_DEFAULT</c>.
    /// 알려지지 않은 값은 <see cref="FkDeleteRule.Unknown"/>(만들어 내지 않아요).
    /// </summary>
    public static FkDeleteRule ParseDeleteRule(string? raw)
        => raw is null
            ? FkDeleteRule.Unknown
            : Normalize(raw) switch
            {
                "CASCADE" => FkDeleteRule.Cascade,
                "SET NULL" => FkDeleteRule.SetNull,
                "SET DEFAULT" => FkDeleteRule.SetDefault,
                "NO ACTION" => FkDeleteRule.NoAction,
                _ => FkDeleteRule.Unknown,
            };

    /// <summary>
    /// This uses the same normalized mapping as ParseDeleteRule. Null or any unlisted text gives
    /// Unknown.
    /// </summary>
    public static FkUpdateRule ParseUpdateRule(string? raw)
        => raw is null
            ? FkUpdateRule.Unknown
            : Normalize(raw) switch
            {
                "CASCADE" => FkUpdateRule.Cascade,
                "SET NULL" => FkUpdateRule.SetNull,
                "SET DEFAULT" => FkUpdateRule.SetDefault,
                "NO ACTION" => FkUpdateRule.NoAction,
                _ => FkUpdateRule.Unknown,
            };

    /// <summary>서버가 내는 규칙 값은 밑줄 표기(<c>NO_ACTION</c>)예요. 공백 표기(<c>NO ACTION</c>)도
    /// 같은 값으로 읽어요.</summary>
    private static string Normalize(string raw) => raw.Trim().Replace('_', ' ').ToUpperInvariant();

    /// <summary>
    /// A missing column, DBNull and an empty string all come back as null. Name fields are
    /// therefore turned into empty strings by the callers with ?? string.Empty.
    /// </summary>
    private static string? Text(System.Data.DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        var value = row[column];
        if (value is null || value == System.DBNull.Value)
        {
            return null;
        }

        var text = value.ToString();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// A missing column or a null value gives 0. A convertible value is converted with the
    /// invariant culture, and any other type also gives 0.
    /// </summary>
    private static int Number(System.Data.DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return 0;
        }

        var value = row[column];
        if (value is null || value == System.DBNull.Value)
        {
            return 0;
        }

        // int/long/decimal/byte 는 모두 IConvertible 이에요.
        return value is IConvertible convertible ? convertible.ToInt32(System.Globalization.CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// A numeric flag counts as true when it is non-zero, so 1 gives true and 0 gives false. A
    /// non-null value that is neither bool nor IConvertible gives false, not null.
    /// </summary>
    private static bool? Flag(System.Data.DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        var value = row[column];
        if (value is null || value == System.DBNull.Value)
        {
            return null;
        }

        // SQL Server 의 flag 열은 bit(bool)로 오지만 숫자(1/0)로 올 수도 있어 둘 다 받아요.
        if (value is bool b)
        {
            return b;
        }

        return value is IConvertible convertible && convertible.ToInt64(System.Globalization.CultureInfo.InvariantCulture) != 0;
    }
}
