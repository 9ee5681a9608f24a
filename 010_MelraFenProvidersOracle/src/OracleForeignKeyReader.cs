/*
 * Reads foreign keys from Oracle's constraint dictionary views and turns the flat result into one
 * ForeignKeyInfo per constraint. Three query texts share one SELECT/JOIN body and differ only in
 * their WHERE filter: by schema, by referencing table, or by referenced table. The public methods
 * check names, uppercase them into bind parameters and pass the SQL to the injected IDbSession
 * through RunAsync. RunAsync either maps the returned rows with Map or passes the session's
 * failure through. Map groups rows per constraint, collects column pairs by position, and parses
 * the delete rule and the enable/validate state.
 */
using System.Data;
using System.Globalization;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.Oracle;

/// <summary>
/// <see cref="IForeignKeyReader"/> 의 Oracle 구현 — 외래키 뷰 <c>ALL_CONSTRAINTS</c> + <c>ALL_CONS_COLUMNS</c> 두 개를
/// ON 절만으로 엮는다. 서브쿼리를 두지 않으니 11g 에서도 돌아간다.
///
/// 참조하는 쪽(A-alias) 과 참조되는 쪽(B-alias) 의 **컬럼도 순서까지 같이** 맞춰 조인해야 한다.
/// 그렇지 않으면 복합키의 컬럼 쌍이 서로 엇갈릴 수 있다.
///
/// 문장은 <c>UPPER()</c> 로 감싸지 않고 파라미터만 <c>:owner</c> 로 묶는다.
/// </summary>
public sealed class OracleForeignKeyReader : IForeignKeyReader
{
    public const string SourceLabel = "ALL_CONSTRAINTS + ALL_CONS_COLUMNS";

    /// <summary>
    /// Alias a is the referencing constraint and b is the constraint it points at, found through
    /// R_OWNER and R_CONSTRAINT_NAME. The bc.POSITION = ac.POSITION condition pairs the nth
    /// referencing column with the nth referenced column, so a two-column key yields two rows
    /// instead of four. The text ends in a newline, so an appended "AND ..." continues the WHERE
    /// clause.
    /// </summary>
    private const string SelectAndFrom = """

        SELECT a.OWNER          AS FROM_OWNER,
               a.TABLE_NAME     AS FROM_TABLE,
               a.CONSTRAINT_NAME,
               ac.COLUMN_NAME   AS FROM_COLUMN,
               ac.POSITION      AS COL_POSITION,
               b.OWNER          AS TO_OWNER,
               b.TABLE_NAME     AS TO_TABLE,
               bc.COLUMN_NAME   AS TO_COLUMN,
               a.DELETE_RULE,
               a.STATUS,
               a.VALIDATED,
               a.R_CONSTRAINT_NAME
        FROM   ALL_CONSTRAINTS  a
        JOIN   ALL_CONS_COLUMNS ac ON a.OWNER   = ac.OWNER
                                  AND a.CONSTRAINT_NAME = ac.CONSTRAINT_NAME
        JOIN   ALL_CONSTRAINTS  b  ON a.R_OWNER = b.OWNER
                                  AND a.R_CONSTRAINT_NAME = b.CONSTRAINT_NAME
        JOIN   ALL_CONS_COLUMNS bc ON b.OWNER   = bc.OWNER
                                  AND b.CONSTRAINT_NAME = bc.CONSTRAINT_NAME
                                  AND bc.POSITION = ac.POSITION
        WHERE  a.CONSTRAINT_TYPE = 'R'

        """;

    private const string OrderBy = "\nORDER BY a.TABLE_NAME, a.CONSTRAINT_NAME, ac.POSITION";

    /// <summary>
    /// Filters only on the referencing owner, so every key declared in the schema is returned,
    /// including keys that point into other schemas.
    /// </summary>
    internal const string SchemaSql = SelectAndFrom + """
          AND  a.OWNER = :owner
        ORDER BY a.TABLE_NAME, a.CONSTRAINT_NAME, ac.POSITION
        """;

    /// <summary>
    /// Filters on the referencing side a, giving the keys that the table itself declares.
    /// </summary>
    internal const string OutgoingSql = SelectAndFrom + """
          AND  a.OWNER = :owner
          AND  a.TABLE_NAME = :tableName
        ORDER BY a.TABLE_NAME, a.CONSTRAINT_NAME, ac.POSITION
        """;

    /// <summary>
    /// Filters on the referenced side b, so the referencing tables in the result may belong to any
    /// owner.
    /// </summary>
    internal const string IncomingSql = SelectAndFrom + """
          AND  b.OWNER = :owner
          AND  b.TABLE_NAME = :tableName
        ORDER BY a.TABLE_NAME, a.CONSTRAINT_NAME, ac.POSITION
        """;

    private readonly IDbSession _session;

    public OracleForeignKeyReader(IDbSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// <paramref name="table"/> 이 참조하는 외래키
    /// (<see cref="IForeignKeyReader.GetOutgoingForeignKeysAsync"/>).
    /// </summary>
    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetOutgoingForeignKeysAsync(
        ObjectName table, CancellationToken ct = default)
    {
        // The schema and name checks are shared with the incoming lookup through QueryTableAsync.
        return QueryTableAsync(OutgoingSql, table, ct);
    }

    /// <summary>
    /// <paramref name="table"/> 에 참조를 거는 외래키
    /// (<see cref="IForeignKeyReader.GetIncomingForeignKeysAsync"/>).
    /// </summary>
    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetIncomingForeignKeysAsync(
        ObjectName table, CancellationToken ct = default)
    {
        return QueryTableAsync(IncomingSql, table, ct);
    }

    /// <summary>
    /// 한 스키마의 외래키 전수 — 그래프 뷰가 그릴 모양의 재료.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetForeignKeysForSchemaAsync(
        string schema, CancellationToken ct = default)
    {
        // A blank or whitespace-only schema returns a MissingObject failure without calling the
        // session.
        if (string.IsNullOrWhiteSpace(schema))
        {
            return MissingSchema("스키마 이름 없이 외래키를 조회하려고 했어요.");
        }

        // Upper trims and uppercases the name, so " hr " is bound as "HR".
        return await RunAsync(SchemaSql, new Dictionary<string, object?> { ["owner"] = Upper(schema) }, ct).ConfigureAwait(false);
    }

    private Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> QueryTableAsync(
        string sql, ObjectName table, CancellationToken ct)
    {
        // Without a schema the query is refused instead of being run against an unqualified owner.
        // Both guards return an already-completed task.
        if (!table.HasSchema)
        {
            return Task.FromResult(MissingSchema(
                $"'{table}' 의 스키마를 모르는 채로 외래키를 조회하려고 했어요. "
                + "접속 계정 것으로 떨어뜨리지 않으려고 조회를 하지 않았어요."));
        }
        if (string.IsNullOrWhiteSpace(table.Name))
        {
            return Task.FromResult(MissingSchema("테이블 이름 없이 외래키를 조회하려고 했어요."));
        }

        return RunAsync(sql, new Dictionary<string, object?>
        {
            ["owner"] = Upper(table.Schema),
            ["tableName"] = Upper(table.Name),
        }, ct);
    }

    private async Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> RunAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, CancellationToken ct)
    {
        // The session result holds either a DataTable or a failure. Failure and MissingFeature are
        // copied unchanged into the typed outcome.
        var raw = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        if (!raw.TryGetValue(out var rows))
        {
            return QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Failed(raw.Failure, raw.MissingFeature);
        }

        return QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(Map(rows));
    }

    private static QueryOutcome<IReadOnlyList<ForeignKeyInfo>> MissingSchema(string why)
    {
        // ErrorCode is null because no database call was made.
        return QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Failed(new DbFailure(
            DbFailureKind.MissingObject,
            ErrorCode: null,
            Message: why));
    }

    private static string Upper(string s) => s.Trim().ToUpperInvariant();

    /// <summary>
    /// 외래키 하나는 여러 컬럼짜리일 수 있다 — <c>CONSTRAINT_NAME</c> 으로 묶고
    /// <c>POSITION</c> 으로 줄을 세운다.
    /// </summary>
    public static IReadOnlyList<ForeignKeyInfo> Map(DataTable rows)
    {
        // The dictionary collects rows per constraint, and the order list keeps the first-seen
        // order. Combined with the SQL ORDER BY, that order is table, then constraint name.
        var byConstraint = new Dictionary<string, (ForeignKeyInfo Info, List<ForeignKeyColumnPair> Pairs)>(StringComparer.Ordinal);
        var order = new List<string>();

        // Presence is checked once, so Map also accepts tables without these columns. A missing
        // VALIDATED column leads ParseState to treat the key as validated.
        var hasValidated = rows.Columns.Contains("VALIDATED");
        var hasCounterpartName = rows.Columns.Contains("R_CONSTRAINT_NAME");

        foreach (DataRow row in rows.Rows)
        {
            var fromOwner = Text(row, "FROM_OWNER");
            var fromTable = Text(row, "FROM_TABLE");
            var constraint = Text(row, "CONSTRAINT_NAME") ?? string.Empty;
            var toOwner = Text(row, "TO_OWNER");
            var toTable = Text(row, "TO_TABLE");

            // CONSTRAINT_NAME 은 스키마 안에서만 유일하다 — 다른 스키마의 같은 이름이
            // 한 목록에 섞이면 쌍이 어긋난다.
            var key = $"{fromOwner}\u0001{fromTable}\u0001{constraint}";
            // Only the first row of a constraint builds the header fields. Later rows add only
            // column pairs. UpdateRule is always NoAction because no update rule is selected.
            if (!byConstraint.TryGetValue(key, out var entry))
            {
                entry = (new ForeignKeyInfo(
                        ConstraintName: constraint,
                        FromTable: new ObjectName(fromOwner, fromTable ?? string.Empty),
                        ToTable: new ObjectName(toOwner, toTable ?? string.Empty),
                        Columns: Array.Empty<ForeignKeyColumnPair>(),
                        DeleteRule: ParseDeleteRule(Text(row, "DELETE_RULE")),
                        UpdateRule: FkUpdateRule.NoAction,
                        State: ParseState(
                            Text(row, "STATUS"),
                            hasValidated ? Text(row, "VALIDATED") : null),
                        ReferencedConstraintName: hasCounterpartName ? Text(row, "R_CONSTRAINT_NAME") : null),
                    new List<ForeignKeyColumnPair>());
                byConstraint[key] = entry;
                order.Add(key);
            }

            // Number returns 0 when the column is missing, null or not convertible. Because pairs
            // are deduplicated by position, a result with no COL_POSITION keeps only the first
            // pair of each key.
            var position = Number(row, "COL_POSITION");
            var pair = new ForeignKeyColumnPair(
                FromColumn: Text(row, "FROM_COLUMN") ?? string.Empty,
                ToColumn: Text(row, "TO_COLUMN") ?? string.Empty,
                Position: position);
            // 중복된 줄이 같이 들어와도 한 번만 담는다.
            if (!entry.Pairs.Any(p => p.Position == pair.Position))
            {
                entry.Pairs.Add(pair);
            }
        }

        var result = new List<ForeignKeyInfo>(order.Count);
        foreach (var key in order)
        {
            var (info, pairs) = byConstraint[key];
            // Sorting restores column order even if rows arrive unordered. Positions are unique
            // after deduplication, so the unstable sort is harmless.
            pairs.Sort((x, y) => x.Position.CompareTo(y.Position));
            // The with-expression swaps the empty Columns placeholder for the collected pairs,
            // leaving the other header fields as built from the first row.
            result.Add(info with { Columns = pairs });
        }

        return result;
    }

    private static string? Text(DataRow row, string column)
    {
        // A missing column, a null or DBNull value, and an empty string all come back as null,
        // which callers replace with an empty string where a name is required.
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        var value = row[column];
        if (value is null or DBNull)
        {
            return null;
        }

        var text = value.ToString();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static int Number(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return 0;
        }

        var value = row[column];
        if (value is null or DBNull)
        {
            return 0;
        }

        // Numeric values are converted with the invariant culture, so a decimal 2 becomes 2.
        // Values that are not IConvertible give 0.
        return value is System.IConvertible conv ? conv.ToInt32(System.Globalization.CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// <c>DELETE_RULE</c> 문자열을 <see cref="FkDeleteRule"/> 로 옮긴다. 모르는 값은
    /// <see cref="FkDeleteRule.Unknown"/> 이다.
    /// </summary>
    public static FkDeleteRule ParseDeleteRule(string? raw)
    {
        if (raw is null)
        {
            return FkDeleteRule.Unknown;
        }

        // Matching ignores case and surrounding spaces, so " set null " maps to SetNull. Any
        // unlisted text maps to Unknown.
        return raw.Trim().ToUpperInvariant() switch
        {
            "CASCADE" => FkDeleteRule.Cascade,
            "SET NULL" => FkDeleteRule.SetNull,
            "SET DEFAULT" => FkDeleteRule.SetDefault,
            "RESTRICT" => FkDeleteRule.Restrict,
            "NO ACTION" => FkDeleteRule.NoAction,
            _ => FkDeleteRule.Unknown,
        };
    }

    /// <summary>
    /// STATUS/VALIDATED 를 합쳐 네 갈래로 나눈다 — ENABLED 는 (ENABLED, VALIDATED) 와
    /// (ENABLED, NOT VALIDATED) 둘로 갈린다.
    /// </summary>
    public static FkConstraintState ParseState(string? status, string? validated)
    {
        // A null status gives Unknown whatever VALIDATED holds.
        if (status is null)
        {
            return FkConstraintState.Unknown;
        }

        var s = status.Trim().ToUpperInvariant();
        // DISABLED wins regardless of the validated value, so ("DISABLED", "VALIDATED") is still
        // Disabled.
        if (s == "DISABLED")
        {
            return FkConstraintState.Disabled;
        }
        if (s != "ENABLED")
        {
            return FkConstraintState.Unknown;
        }

        if (validated is null)
        {
            // VALIDATED 칸이 없는 결과는 검증된 것으로 본다.
            return FkConstraintState.Enabled;
        }

        // Only "NOT VALIDATED" yields EnabledNotValidated, so ("enabled", " not validated ") maps
        // to it. Any other validated text counts as Enabled.
        return validated.Trim().ToUpperInvariant() switch
        {
            "VALIDATED" => FkConstraintState.Enabled,
            "NOT VALIDATED" => FkConstraintState.EnabledNotValidated,
            _ => FkConstraintState.Enabled,
        };
    }
}
