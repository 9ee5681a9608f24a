/*
 * Reads an object's compile status, source text, top-level arguments, index definition and trigger
 * definition from Oracle's data dictionary views through one shared session. Every public method
 * follows the same path. First, Invalid refuses a name without a schema or with a blank name.
 * Next, Binds builds the owner and object-name binds, and one SQL constant runs through the
 * session. Then FailureOf turns a session failure into a failed result, and a missing row becomes
 * Unknown. Text, RawText and NullableLong map the remaining row values into result records.
 * GetIndexAsync alone issues two queries, reading the index row before its columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.Oracle;

/// <summary>
/// 딕셔너리에서 오브젝트의 컴파일 상태·소스·인자와 인덱스·트리거 정의를 읽어 오는 Oracle의
/// <see cref="IRoutineSpecReader"/>.
/// </summary>
/// <remarks>
/// <para>
/// 조회가 실패하면 그 사유와 <c>MissingFeature</c>를 <see cref="QueryOutcome{T}"/>에 실어 돌려준다.
/// 이름은 미리 풀지 않고 앞뒤 공백만 걷어 바인드 변수로 넘긴다.
/// </para>
/// </remarks>
public sealed class OracleRoutineSpecReader : IRoutineSpecReader
{
    /// <summary>컴파일 상태를 읽는 질의.</summary>
    public const string StatusSql = """

        SELECT STATUS
        FROM   ALL_OBJECTS
        WHERE  OWNER = :owner
          AND  OBJECT_NAME = :objectName
          AND  OBJECT_TYPE = :objectType
        """;

    /// <summary>
    /// 오브젝트의 소스를 줄 순으로 읽는 질의.
    /// </summary>
    public const string SourceSql = """

        SELECT TEXT
        FROM   ALL_SOURCE
        WHERE  OWNER = :owner
          AND  NAME = :objectName
          AND  TYPE = :objectType
        ORDER BY LINE
        """;

    /// <summary>
    /// 최상위 오브젝트의 인자를 읽는 질의. <c>PACKAGE_NAME IS NULL</c>로 최상위 인자만 남기고
    /// <c>SEQUENCE</c> 순으로 읽는다.
    /// </summary>
    public const string ArgumentsSql = """

        SELECT ARGUMENT_NAME,
               POSITION,
               IN_OUT,
               DATA_TYPE,
               DEFAULTED
        FROM   ALL_ARGUMENTS
        WHERE  OWNER = :owner
          AND  OBJECT_NAME = :objectName
          AND  PACKAGE_NAME IS NULL
        ORDER BY SEQUENCE
        """;

    /// <summary>인덱스를 읽는 질의.</summary>
    public const string IndexSql = """

        SELECT INDEX_NAME,
               TABLE_NAME,
               UNIQUENESS,
               INDEX_TYPE,
               STATUS
        FROM   ALL_INDEXES
        WHERE  OWNER = :owner
          AND  INDEX_NAME = :objectName
        """;

    /// <summary>인덱스의 열을 자리 순으로 읽는 질의.</summary>
    public const string IndexColumnsSql = """

        SELECT COLUMN_NAME,
               COLUMN_POSITION,
               DESCEND
        FROM   ALL_IND_COLUMNS
        WHERE  INDEX_OWNER = :owner
          AND  INDEX_NAME = :objectName
        ORDER BY COLUMN_POSITION
        """;

    /// <summary>트리거를 읽는 질의.</summary>
    public const string TriggerSql = """

        SELECT TRIGGER_NAME,
               TABLE_NAME,
               TRIGGER_TYPE,
               TRIGGERING_EVENT,
               STATUS,
               TRIGGER_BODY
        FROM   ALL_TRIGGERS
        WHERE  OWNER = :owner
          AND  TRIGGER_NAME = :objectName
        """;

    /// <summary>
    /// The only instance state; every query in this reader goes through this session, which is set
    /// once in the constructor.
    /// </summary>
    private readonly IDbSession _session;

    /// <summary>딕셔너리 조회를 보낼 그 대상의 세션을 받는다.</summary>
    public OracleRoutineSpecReader(IDbSession session)
    {
        // Rejecting null here means a missing session fails at construction instead of at the
        // first awaited query.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <inheritdoc />
    public async Task<QueryOutcome<string>> GetStatusAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default)
    {
        // The refusal is checked before any binding or query is built, so a name without a schema
        // or with a blank name never reaches the session.
        var refusal = Invalid<string>(name, "컴파일 상태");
        if (refusal is not null) return refusal.Value;

        // Only the status and source queries reference :objectType, so only these two methods add
        // it to the dictionary from Binds; for example, PackageBody binds "PACKAGE BODY".
        var bindings = Binds(name);
        bindings["objectType"] = OracleObjectTypeName(type);

        var outcome = await _session.ExecuteAsync(StatusSql, bindings, ct).ConfigureAwait(false);
        // A false TryGetValue means the session reported a failure; the failure and the
        // MissingFeature value are passed through unchanged.
        if (!outcome.TryGetValue(out var table))
            return QueryOutcome<string>.Failed(FailureOf(outcome), outcome.MissingFeature);
        // The query ran, but no matching row is visible, so the result is Unknown with a hint
        // rather than Failed.
        if (table.Rows.Count == 0)
            return QueryOutcome<string>.Unknown(NotFoundReason("오브젝트", name));

        // Text turns a missing column, DBNull or an empty string into null, so any of these ends
        // up in the Unknown branch below.
        var status = Text(table.Rows[0], "STATUS");
        return status is null
            ? QueryOutcome<string>.Unknown($"{name} 은(는) 딕셔너리에 있는데 상태 값을 받지 못했습니다.")
            : QueryOutcome<string>.Ok(status);
    }

    /// <inheritdoc />
    /// <remarks>
    /// <para>
    /// 소스는 <c>ALL_SOURCE</c>에서 줄 순으로 한 줄씩 담고, 값이 없는 줄은 빈 문자열로 둔다.
    /// 소스가 0줄이면 빈 소스를 내지 않고 <c>Unknown</c>으로 내려 준다.
    /// </para>
    /// </remarks>
    public async Task<QueryOutcome<IReadOnlyList<string>>> GetSourceAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default)
    {
        var refusal = Invalid<IReadOnlyList<string>>(name, "소스");
        if (refusal is not null) return refusal.Value;

        var bindings = Binds(name);
        bindings["objectType"] = OracleObjectTypeName(type);

        var outcome = await _session.ExecuteAsync(SourceSql, bindings, ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var table))
            return QueryOutcome<IReadOnlyList<string>>.Failed(FailureOf(outcome), outcome.MissingFeature);
        if (table.Rows.Count == 0)
            return QueryOutcome<IReadOnlyList<string>>.Unknown(SourceNotReadableReason(name));

        var lines = new List<string>(table.Rows.Count);
        foreach (DataRow row in table.Rows)
            lines.Add(RawText(row, "TEXT") ?? string.Empty);
        return QueryOutcome<IReadOnlyList<string>>.Ok(lines);
    }

    /// <inheritdoc />
    public async Task<QueryOutcome<IReadOnlyList<RoutineArgumentInfo>>> GetArgumentsAsync(
        ObjectName routine, CancellationToken ct = default)
    {
        var refusal = Invalid<IReadOnlyList<RoutineArgumentInfo>>(routine, "인자");
        if (refusal is not null) return refusal.Value;

        // Unlike the other readers, there is no zero-row check here, so an empty table returns Ok
        // with an empty list rather than Unknown.
        var outcome = await _session.ExecuteAsync(ArgumentsSql, Binds(routine), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var table))
            return QueryOutcome<IReadOnlyList<RoutineArgumentInfo>>.Failed(FailureOf(outcome), outcome.MissingFeature);

        var items = new List<RoutineArgumentInfo>(table.Rows.Count);
        foreach (DataRow row in table.Rows)
        {
            // A row with neither name nor type is the no-parameter placeholder; the return value keeps its type.
            if (Text(row, "ARGUMENT_NAME") is null && Text(row, "DATA_TYPE") is null) continue;
            // A null POSITION becomes 0, and DEFAULTED counts as true only for "Y" in any case;
            // for example, "y" gives true while null or "N" gives false.
            items.Add(new RoutineArgumentInfo(
                Text(row, "ARGUMENT_NAME"),
                (int)(NullableLong(row, "POSITION") ?? 0),
                Text(row, "IN_OUT"),
                Text(row, "DATA_TYPE"),
                string.Equals(Text(row, "DEFAULTED"), "Y", StringComparison.OrdinalIgnoreCase)));
        }

        return QueryOutcome<IReadOnlyList<RoutineArgumentInfo>>.Ok(items);
    }

    /// <inheritdoc />
    public async Task<QueryOutcome<IndexInfo>> GetIndexAsync(
        ObjectName index, CancellationToken ct = default)
    {
        var refusal = Invalid<IndexInfo>(index, "인덱스");
        if (refusal is not null) return refusal.Value;

        var outcome = await _session.ExecuteAsync(IndexSql, Binds(index), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var table))
            return QueryOutcome<IndexInfo>.Failed(FailureOf(outcome), outcome.MissingFeature);
        if (table.Rows.Count == 0)
            return QueryOutcome<IndexInfo>.Unknown(NotFoundReason("인덱스", index));

        // Only the first row is used; the query filters on owner and index name.
        var row = table.Rows[0];

        // The column query reuses the same owner and name binds, which match INDEX_OWNER and
        // INDEX_NAME. If it fails, the loop below is skipped and the index is still returned with
        // an empty column list.
        var columnsOutcome = await _session.ExecuteAsync(IndexColumnsSql, Binds(index), ct).ConfigureAwait(false);
        var columns = new List<IndexColumnInfo>();
        if (columnsOutcome.TryGetValue(out var columnTable))
        {
            foreach (DataRow columnRow in columnTable.Rows)
            {
                // A null column name becomes an empty string and a null position becomes 0;
                // Descend yields null for any value other than DESC or ASC.
                columns.Add(new IndexColumnInfo(
                    Text(columnRow, "COLUMN_NAME") ?? string.Empty,
                    (int)(NullableLong(columnRow, "COLUMN_POSITION") ?? 0),
                    Descend(Text(columnRow, "DESCEND"))));
            }
        }

        // If INDEX_NAME comes back empty, the requested name is used instead, so the result always
        // carries a name.
        return QueryOutcome<IndexInfo>.Ok(new IndexInfo(
            Text(row, "INDEX_NAME") ?? index.Name,
            Text(row, "TABLE_NAME"),
            Text(row, "INDEX_TYPE"),
            Unique(Text(row, "UNIQUENESS")),
            Text(row, "STATUS"),
            columns));
    }

    /// <inheritdoc />
    public async Task<QueryOutcome<TriggerInfo>> GetTriggerAsync(
        ObjectName trigger, CancellationToken ct = default)
    {
        var refusal = Invalid<TriggerInfo>(trigger, "트리거");
        if (refusal is not null) return refusal.Value;

        var outcome = await _session.ExecuteAsync(TriggerSql, Binds(trigger), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var table))
            return QueryOutcome<TriggerInfo>.Failed(FailureOf(outcome), outcome.MissingFeature);
        if (table.Rows.Count == 0)
            return QueryOutcome<TriggerInfo>.Unknown(NotFoundReason("트리거", trigger));

        var row = table.Rows[0];
        // TRIGGER_BODY is read with RawText, so an empty body stays an empty string, while the
        // other fields go through Text and collapse empty values to null.
        return QueryOutcome<TriggerInfo>.Ok(new TriggerInfo(
            Text(row, "TRIGGER_NAME") ?? trigger.Name,
            Text(row, "TABLE_NAME"),
            Text(row, "TRIGGER_TYPE"),
            Text(row, "TRIGGERING_EVENT"),
            Text(row, "STATUS"),
            RawText(row, "TRIGGER_BODY")));
    }

    /// <summary>딕셔너리에서 오브젝트를 찾지 못했을 때의 사유.</summary>
    public static string NotFoundReason(string kind, ObjectName name)
        => $"딕셔너리에서 {kind} {name} 을(를) 찾지 못했습니다. 이름에 따옴표가 필요하거나 볼 권한이 모자랄 수 있습니다.";

    /// <summary>소스가 0줄일 때의 사유.</summary>
    public static string SourceNotReadableReason(ObjectName name)
        => $"{name} 의 소스를 읽지 못했습니다. 오브젝트는 딕셔너리에 있으나 소스가 0줄입니다 — 볼 권한(EXECUTE)이 모자랄 수 있습니다.";

    /// <summary>
    /// 이 조회의 타입을 <c>ALL_OBJECTS.OBJECT_TYPE</c>의 값으로 바꾼다.
    /// </summary>
    public static string OracleObjectTypeName(DbObjectType type)
        => type switch
        {
            DbObjectType.Procedure => "PROCEDURE",
            DbObjectType.Function => "FUNCTION",
            DbObjectType.Package => "PACKAGE",
            DbObjectType.PackageBody => "PACKAGE BODY",
            DbObjectType.Index => "INDEX",
            DbObjectType.Trigger => "TRIGGER",
            _ => type.ToString().ToUpperInvariant(),
        };

    /// <summary>
    /// Returns null when the name can be queried; otherwise it returns a Failed outcome of kind
    /// Unknown. The schema is checked first, so a name missing both parts gets the schema message.
    /// </summary>
    private static QueryOutcome<T>? Invalid<T>(ObjectName name, string what)
    {
        if (!name.HasSchema)
        {
            return QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.Unknown,
                Message: $"'{name}' 의 스키마를 모릅니다. 접속 계정 것으로 떨어뜨리지 않으려고 {what} 을(를) 조회하지 않았습니다."));
        }

        if (string.IsNullOrWhiteSpace(name.Name))
        {
            return QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.Unknown,
                Message: $"오브젝트 이름을 모르는 채로 {what} 을(를) 조회하려고 했습니다."));
        }

        return null;
    }

    /// <summary>
    /// A new dictionary is built on each call, so one method adding objectType cannot leak into
    /// another query. Only surrounding spaces are removed and case is kept; for example, schema "
    /// HR " and name "EMP " bind "HR" and "EMP".
    /// </summary>
    private static Dictionary<string, object?> Binds(ObjectName name)
        => new()
        {
            ["owner"] = name.Schema.Trim(),
            ["objectName"] = name.Name.Trim(),
        };

    /// <summary>
    /// The boolean from TryGetFailure is ignored; if no failure object comes back, a SqlError with
    /// a generic message stands in so callers always receive a DbFailure.
    /// </summary>
    private static DbFailure FailureOf(QueryOutcome<DataTable> outcome)
    {
        outcome.TryGetFailure(out var failure);
        return failure
            ?? new DbFailure(DbFailureKind.SqlError, Message: "사유를 받지 못했습니다.");
    }

    /// <summary>
    /// The match ignores case: "unique" gives true and "NONUNIQUE" gives false, while null or any
    /// other value gives null.
    /// </summary>
    private static bool? Unique(string? uniqueness) => uniqueness?.ToUpperInvariant() switch
    {
        "UNIQUE" => true,
        "NONUNIQUE" => false,
        _ => null,
    };

    /// <summary>
    /// The match ignores case: "desc" gives true and "ASC" gives false, while null or any other
    /// value gives null.
    /// </summary>
    private static bool? Descend(string? descend) => descend?.ToUpperInvariant() switch
    {
        "DESC" => true,
        "ASC" => false,
        _ => null,
    };

    /// <summary>
    /// This differs from RawText only in that an empty string is also reported as null.
    /// </summary>
    private static string? Text(DataRow row, string column)
    {
        var raw = RawText(row, column);
        return string.IsNullOrEmpty(raw) ? null : raw;
    }

    private static string? RawText(DataRow row, string column)
    {
        // Checking for the column first makes a missing column read as null, where the DataRow
        // indexer would otherwise throw.
        if (!row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null || value is DBNull) return null;
        // The invariant culture keeps numbers and dates formatted the same way whatever the thread
        // culture is.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static long? NullableLong(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null || value is DBNull) return null;
        // A value that is not IConvertible gives null; callers cast the result to int and treat
        // null as 0.
        return value is IConvertible convertible
            ? convertible.ToInt64(CultureInfo.InvariantCulture)
            : null;
    }
}
