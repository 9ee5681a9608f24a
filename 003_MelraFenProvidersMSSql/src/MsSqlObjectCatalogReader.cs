/*
 * Reads SQL Server catalog views to list user schemas, list one schema's objects by kind, and
 * search object and index names across schemas. Each public read builds T-SQL text and runs it
 * through the injected session. Built-in schema names and type codes go into that text as quoted
 * literals, while the schema name and the search pattern go in as parameters. Returned DataTable
 * rows become catalog objects through Text, MapRow and the TypeCodes table. Invalid requests are
 * refused before any query runs, and a failed session result is passed back as a failed outcome.
 * Lists are re-sorted in memory: by kind then name within a schema, and by schema, name and kind
 * for searches.
 */
using System.Data;
using System.Globalization;
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.MSSql;

/// <summary>
/// <c>IObjectCatalogReader</c>의 SQL Server 구현. 카탈로그 뷰만 읽는다 — <c>sys.schemas</c>,
/// <c>sys.objects</c>, <c>sys.indexes</c>.
/// </summary>
/// <remarks>
/// 출하 오브젝트(<c>sys.objects.is_ms_shipped = 1</c>)는 읽지 않는다.
/// </remarks>
public sealed class MsSqlObjectCatalogReader : IObjectCatalogReader
{
    /// <summary>접속 계정의 기본 스키마를 읽는 질의.</summary>
    public const string SessionUserSql = "SELECT SCHEMA_NAME() AS USERNAME";

    /// <summary>
    /// 인덱스. 이름이 없는 인덱스(힙)는 건너뛴다.
    /// </summary>
    public const string IndexesSql =
        "\nSELECT DISTINCT i.name AS OBJECT_NAME, NULL AS LAST_MODIFIED"
        + "\nFROM   sys.indexes i"
        + "\nJOIN   sys.objects o ON o.object_id = i.object_id"
        + "\nJOIN   sys.schemas s ON s.schema_id = o.schema_id"
        + "\nWHERE  s.name = @schema"
        + "\n  AND  o.is_ms_shipped = 0"
        + "\n  AND  i.name IS NOT NULL";

    /// <summary>찾기 패턴의 이스케이프 문자.</summary>
    public const char EscapeChar = '\\';

    /// <summary>
    /// Every query goes through this session. It is required and is checked for null in the
    /// constructor.
    /// </summary>
    private readonly IDbSession _session;
    /// <summary>
    /// Supplies the timestamp stamped on schema list results, so tests can pass a fixed clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>오브젝트를 가진 스키마만 들인다. 내장 스키마는 뺀다.</summary>
    public static string SchemasSql =>
        "\nSELECT s.name AS SCHEMA_NAME"
        + "\nFROM   sys.schemas s"
        + "\nWHERE  s.name NOT IN (" + BuiltinSchemaList + ")"
        + "\n  AND  EXISTS (SELECT 1 FROM sys.objects o WHERE o.schema_id = s.schema_id AND o.is_ms_shipped = 0)"
        + "\nORDER BY s.name";

    /// <summary>
    /// 사용자 오브젝트가 하나도 없는 스키마. 내장 스키마는 <see cref="SchemasSql" />처럼 뺀다.
    /// </summary>
    public static string SchemasWithoutVisibleObjectsSql =>
        "\nSELECT s.name AS SCHEMA_NAME"
        + "\nFROM   sys.schemas s"
        + "\nWHERE  s.name NOT IN (" + BuiltinSchemaList + ")"
        + "\n  AND  NOT EXISTS (SELECT 1 FROM sys.objects o WHERE o.schema_id = s.schema_id AND o.is_ms_shipped = 0)"
        + "\nORDER BY s.name";

    /// <summary>
    /// Turns the built-in names into a T-SQL literal list such as 'guest', 'INFORMATION_SCHEMA',
    /// 'sys', … for the NOT IN filters.
    /// </summary>
    private static string BuiltinSchemaList => string.Join(", ", BuiltinSchemas.Select(Quote));

    /// <summary>
    /// 종류별로 읽을 때 쓰는 SQL. <paramref name="codes" />는 고정된 <c>sys.objects.type</c> 코드라
    /// 리터럴로 박고, 스키마는 <c>@schema</c> 매개변수로 넘긴다.
    /// </summary>
    public static string PlainObjectsSql(IEnumerable<string> codes) =>
        "\nSELECT o.name AS OBJECT_NAME, o.type AS OBJECT_CODE, o.modify_date AS LAST_MODIFIED"
        + "\nFROM   sys.objects o"
        + "\nJOIN   sys.schemas s ON s.schema_id = o.schema_id"
        + "\nWHERE  s.name = @schema"
        + "\n  AND  o.is_ms_shipped = 0"
        + "\n  AND  o.type IN (" + InCodeList(codes) + ")";

    /// <summary>
    /// The clock is optional, and when it is omitted the local current time is used.
    /// </summary>
    public MsSqlObjectCatalogReader(IDbSession session, Func<DateTimeOffset> clock = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// Runs two queries in sequence: the schema list, then the session's default schema. Only the
    /// first query decides success.
    /// </summary>
    public async Task<SchemaListResult> GetSchemasAsync(CancellationToken ct = default)
    {
        QueryOutcome<IReadOnlyList<SchemaEntry>> schemas;
        SchemaReadPath path;

        // SchemasSql already drops built-in schemas and schemas holding no user objects, and sorts
        // by name on the server.
        var read = await _session.ExecuteAsync(SchemasSql, NoParameters(), ct).ConfigureAwait(false);
        if (read.TryGetValue(out var table))
        {
            // Modern marks a list read from the catalog views, and Unknown marks a failed read.
            path = SchemaReadPath.Modern;
            var names = table.Rows.Cast<DataRow>()
                .Select(r => Text(r, "SCHEMA_NAME"))
                .Where(n => !string.IsNullOrEmpty(n));
            schemas = QueryOutcome<IReadOnlyList<SchemaEntry>>.Ok(names.Select(n => new SchemaEntry(n, false)).ToList());
        }
        else
        {
            path = SchemaReadPath.Unknown;
            schemas = QueryOutcome<IReadOnlyList<SchemaEntry>>.Failed(read.Failure, read.MissingFeature);
        }

        // This query runs even when the schema list failed. If it fails or returns no rows,
        // sessionUser is null and the result is not failed.
        var user = await _session.ExecuteAsync(SessionUserSql, NoParameters(), ct).ConfigureAwait(false);
        var sessionUser = user.TryGetValue(out var userRows) && userRows.Rows.Count > 0
            ? Text(userRows.Rows[0], "USERNAME")
            : null;

        // The time comes from the injected clock, so it records when the result was built rather
        // than when the server answered.
        return new SchemaListResult(schemas, path, null, sessionUser, QueryOutcome<bool>.Ok(false), _clock());
    }

    /// <summary>
    /// Lists the non-built-in schemas that own no user objects, which are the complement of
    /// GetSchemasAsync within the same exclusion list.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<string>>> GetSchemasWithoutVisibleObjectsAsync(CancellationToken ct = default)
    {
        var read = await _session.ExecuteAsync(SchemasWithoutVisibleObjectsSql, NoParameters(), ct).ConfigureAwait(false);
        if (!read.TryGetValue(out var table))
            return QueryOutcome<IReadOnlyList<string>>.Failed(read.Failure, read.MissingFeature);

        // Blank or null names are dropped, and names are trimmed by Text.
        return QueryOutcome<IReadOnlyList<string>>.Ok(table.Rows.Cast<DataRow>()
            .Select(r => Text(r, "SCHEMA_NAME"))
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n)
            .ToList());
    }

    /// <summary>
    /// Shorthand for a single kind; it uses the same validation, queries and sort as the multi-kind
    /// read.
    /// </summary>
    public Task<QueryOutcome<CatalogObjectList>> GetObjectsAsync(string schema, DbObjectType type, CancellationToken ct = default) =>
        GetObjectsOfSchemaAsync(schema, new[] { type }, ct);

    public async Task<QueryOutcome<CatalogObjectList>> GetObjectsOfSchemaAsync(
        string schema, IReadOnlyCollection<DbObjectType> types, CancellationToken ct = default)
    {
        // Refusing a blank schema keeps the queries from running with an empty @schema, so no
        // fallback schema is ever used.
        if (string.IsNullOrWhiteSpace(schema))
            return Refuse<CatalogObjectList>("스키마를 모릅니다. 접속 계정 것으로 떨어뜨리지 않으려고 오브젝트를 조회하지 않았어요.");
        if (types is null || types.Count == 0)
            return Refuse<CatalogObjectList>("읽을 종류가 하나도 없어서 오브젝트를 조회하지 않았어요.");

        // Removes duplicate kinds and orders them by enum value, so the result's kind list is
        // stable whatever order the caller gave.
        var wanted = types.Distinct().OrderBy(t => t).ToList();
        // Index has no sys.objects type code, so it is exempt here and read by its own query.
        var unknown = wanted.Where(t => t != DbObjectType.Index && Codes(t) == null).ToList();
        if (unknown.Count > 0)
            return Refuse<CatalogObjectList>("이 조회기가 모르는 종류예요: " + string.Join(", ", unknown));

        var items = new List<CatalogObject>();

        var plain = wanted.Where(t => t != DbObjectType.Index).ToList();
        if (plain.Count > 0)
        {
            // Flattens the kinds into one IN list. For example, Table and Function give 'U', 'FN',
            // 'IF', 'TF' in a single query.
            var codes = plain.SelectMany(t => Codes(t)).ToList();
            var failed = await ReadIntoAsync(PlainObjectsSql(codes), schema, items, ct).ConfigureAwait(false);
            // A non-null return means the read failed. Items already collected are discarded and
            // the first failure is returned.
            if (failed is { } f)
                return QueryOutcome<CatalogObjectList>.Failed(f.Failure, f.MissingFeature);
        }

        // Indexes come from sys.indexes through IndexesSql, which has no OBJECT_CODE column, so
        // MapRow cannot map them and ReadIndexesAsync builds them directly.
        if (wanted.Contains(DbObjectType.Index))
        {
            var failed = await ReadIndexesAsync(schema, items, ct).ConfigureAwait(false);
            if (failed is { } f)
                return QueryOutcome<CatalogObjectList>.Failed(f.Failure, f.MissingFeature);
        }

        // Sorts by enum kind and then by ordinal name, regardless of the row order the server
        // returned.
        items.Sort(CompareInSchema);
        return QueryOutcome<CatalogObjectList>.Ok(new CatalogObjectList(schema, wanted, items));
    }

    /// <summary>행을 <paramref name="into" />에 담는다. 읽지 못했으면 그 결과를, 읽었으면 <c>null</c>을 돌린다.</summary>
    private async Task<QueryOutcome<DataTable>?> ReadIntoAsync(
        string sql, string schema, List<CatalogObject> into, CancellationToken ct)
    {
        // The session receives the schema as the @schema parameter, matching the placeholder in
        // PlainObjectsSql.
        var parameters = new Dictionary<string, object> { ["schema"] = schema };
        var read = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        if (!read.TryGetValue(out var table))
            return read;

        // Rows with no name, or with a type code TypeOf does not know, are skipped silently by
        // MapRow.
        foreach (DataRow row in table.Rows)
        {
            var item = MapRow(row, schema);
            if (item is not null)
                into.Add(item);
        }
        return null;
    }

    /// <summary>
    /// Works like ReadIntoAsync but for IndexesSql. Every row becomes an Index object with no
    /// modify date, because that query selects NULL for it.
    /// </summary>
    private async Task<QueryOutcome<DataTable>?> ReadIndexesAsync(
        string schema, List<CatalogObject> into, CancellationToken ct)
    {
        var parameters = new Dictionary<string, object> { ["schema"] = schema };
        var read = await _session.ExecuteAsync(IndexesSql, parameters, ct).ConfigureAwait(false);
        if (!read.TryGetValue(out var table))
            return read;

        foreach (DataRow row in table.Rows)
        {
            var name = Text(row, "OBJECT_NAME");
            if (!string.IsNullOrEmpty(name))
                into.Add(new CatalogObject(
                    new DbObject(new ObjectName(schema, name), DbObjectType.Index, null),
                    CatalogInfoLevel.Complete));
        }
        return null;
    }

    /// <summary>
    /// Validates the request, runs one search query capped at Limit + 1 rows, trims to Limit, then
    /// runs a second query counting the schemas in scope.
    /// </summary>
    public async Task<QueryOutcome<ObjectSearchResult>> SearchAsync(ObjectSearchRequest request, CancellationToken ct = default)
    {
        if (request is null)
            return Refuse<ObjectSearchResult>("찾기 요청이 없어서 조회하지 않았어요.");
        if (string.IsNullOrWhiteSpace(request.Term))
            return Refuse<ObjectSearchResult>("찾는 말이 비어서 조회하지 않았어요.");
        // A limit below 1 is refused because Limit + 1 is used as the TOP value and the trim uses
        // Limit as an index.
        if (request.Limit < 1)
            return Refuse<ObjectSearchResult>($"찾기 상한이 1 보다 작아요({request.Limit}). 조회하지 않았어요.");
        if (request.Types is null || request.Types.Count == 0)
            return Refuse<ObjectSearchResult>("찾을 종류가 하나도 없어서 조회하지 않았어요.");

        var types = request.Types.Distinct().OrderBy(t => t).ToList();
        var unknown = types.Where(t => t != DbObjectType.Index && Codes(t) == null).ToList();
        if (unknown.Count > 0)
            return Refuse<ObjectSearchResult>("이 조회기가 모르는 종류예요: " + string.Join(", ", unknown));

        // Trims the term and wraps it as an escaped contains-pattern, passed as @pat, so user text
        // never enters the SQL string.
        var pattern = LikeContains(request.Term.Trim());
        // Fetching one extra row shows whether more matches exist. With Limit 50, TOP (51) runs,
        // and getting 51 rows sets truncated and drops the last row.
        var sql = SearchSql(types, request.IncludeSystemSchemas, request.Limit + 1);
        var parameters = new Dictionary<string, object> { ["pat"] = pattern };

        var read = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        if (!read.TryGetValue(out var table))
            return QueryOutcome<ObjectSearchResult>.Failed(read.Failure, read.MissingFeature);

        // Each row carries its own SCHEMA_NAME, so objects are built with the schema from the row
        // rather than a fixed one.
        var items = table.Rows.Cast<DataRow>()
            .Select(r => MapRow(r, Text(r, "SCHEMA_NAME")))
            .Where(i => i is not null)
            .Select(i => i)
            .ToList();
        // Re-sorting ordinally in memory makes the final order independent of the server's
        // collation, but the TOP cut was still made in the server's order.
        items.Sort(CompareAcrossSchemas);

        // If MapRow dropped rows, fewer than Limit + 1 remain, and truncation may not be reported
        // even though the server hit its cap.
        var truncated = items.Count > request.Limit;
        if (truncated)
            items.RemoveRange(request.Limit, items.Count - request.Limit);

        var countSql = SearchedSchemaCountSql(request.IncludeSystemSchemas);
        var counted = await _session.ExecuteAsync(countSql, NoParameters(), ct).ConfigureAwait(false);
        // Counts every schema in scope, not only those holding matches. If the count query fails
        // or returns no rows, the count is null.
        int? schemaCount = counted.TryGetValue(out var countRows) && countRows.Rows.Count > 0
            ? FirstNumber(countRows, "CNT")
            : null;

        return QueryOutcome<ObjectSearchResult>.Ok(
            new ObjectSearchResult(items, truncated, schemaCount, types, SchemaReadPath.Modern));
    }

    /// <summary>
    /// 이름 찾기 SQL. 오브젝트와 인덱스를 <c>UNION ALL</c>로 잇고 <paramref name="limit" />행까지만 돌린다.
    /// 찾는 말은 <c>@pat</c> 매개변수로 넘긴다.
    /// </summary>
    public static string SearchSql(IReadOnlyCollection<DbObjectType> types, bool includeSystemSchemas, int limit)
    {
        // Collects one SELECT per source, sys.objects and sys.indexes, and joins them with UNION
        // ALL. Callers must pass at least one kind.
        var parts = new List<string>();

        // With only Index requested, no codes exist and the sys.objects branch is left out.
        var codes = types.Where(t => t != DbObjectType.Index).SelectMany(t => Codes(t)).ToList();
        if (codes.Count > 0)
        {
            parts.Add(
                "\nSELECT s.name AS SCHEMA_NAME, o.name AS OBJECT_NAME, o.type AS OBJECT_CODE, o.modify_date AS LAST_MODIFIED"
                + "\nFROM   sys.objects o"
                + "\nJOIN   sys.schemas s ON s.schema_id = o.schema_id"
                + "\nWHERE  o.name LIKE @pat ESCAPE '\\'"
                + "\n  AND  o.is_ms_shipped = 0"
                + "\n  AND  o.type IN (" + InCodeList(codes) + ")"
                + SchemaScope("s.name", includeSystemSchemas));
        }

        // Index rows carry the literal code 'IX', which MapRow recognises before calling TypeOf.
        if (types.Contains(DbObjectType.Index))
        {
            parts.Add(
                "\nSELECT DISTINCT s.name AS SCHEMA_NAME, i.name AS OBJECT_NAME, 'IX' AS OBJECT_CODE, NULL AS LAST_MODIFIED"
                + "\nFROM   sys.indexes i"
                + "\nJOIN   sys.objects o ON o.object_id = i.object_id"
                + "\nJOIN   sys.schemas s ON s.schema_id = o.schema_id"
                + "\nWHERE  i.name LIKE @pat ESCAPE '\\'"
                + "\n  AND  o.is_ms_shipped = 0"
                + SchemaScope("s.name", includeSystemSchemas));
        }

        var union = string.Join("\nUNION ALL\n", parts);
        // The limit is formatted with the invariant culture so the TOP value is plain digits.
        return $"\nSELECT TOP ({limit.ToString(CultureInfo.InvariantCulture)}) *\nFROM ({union}\n) r\nORDER BY SCHEMA_NAME, OBJECT_NAME, OBJECT_CODE";
    }

    /// <summary>찾기가 훑은 스키마 수를 세는 SQL.</summary>
    public static string SearchedSchemaCountSql(bool includeSystemSchemas) =>
        "SELECT COUNT(DISTINCT s.name) AS CNT FROM sys.schemas s WHERE 1 = 1" + SchemaScope("s.name", includeSystemSchemas);

    /// <summary>
    /// When system schemas are included, no schema filter is added; otherwise the built-in names
    /// are excluded on the given column.
    /// </summary>
    private static string SchemaScope(string column, bool includeSystemSchemas) =>
        includeSystemSchemas
            ? string.Empty
            : $"\n  AND  {column} NOT IN ({string.Join(", ", BuiltinSchemas.Select(Quote))})";

    /// <summary>
    /// <c>LIKE ... ESCAPE '\'</c>로 쓰일 찾기 패턴을 만든다 — <c>\</c>·<c>%</c>·<c>_</c>
    /// 앞에 <see cref="EscapeChar"/>를 붙이고 양끝에 <c>%</c>를 더한다.
    /// </summary>
    public static string LikeContains(string term)
    {
        // The extra capacity covers the two wildcards and a few escape characters; the builder
        // grows if more are needed.
        var sb = new StringBuilder(term.Length + 8);
        sb.Append('%');
        foreach (var ch in term)
        {
            // Each LIKE metacharacter, and the escape character itself, gets a preceding
            // backslash. For example, a_b% becomes %a\_b\%% after both wildcards are added.
            if (ch is '%' or '_' or '\\')
                                        sb.Append(EscapeChar);
            sb.Append(ch);
        }
        sb.Append('%');
        return sb.ToString();
    }

    /// <summary><paramref name="type" />의 <c>OBJECT_CODE</c> 표현 전부. 묶지 않는 종류면 <c>null</c>.</summary>
    public static string[] Codes(DbObjectType type)
    {
        // Does a linear lookup over the small TypeCodes table. Index and any unmapped kind return
        // null.
        foreach (var (t, codes) in TypeCodes)
            if (t == type) return codes;
        return null;
    }

    /// <summary>
    /// <c>sys.objects.type</c> 코드를 종류로 되돌린다. 모르는 코드면 <c>null</c>.
    /// </summary>
    public static DbObjectType? TypeOf(string code)
    {
        // The code is trimmed before a case-insensitive match, so a padded value such as "U "
        // still maps to Table.
        if (code is null) return null;
        foreach (var (type, codes) in TypeCodes)
            if (codes.Any(c => string.Equals(c, code.Trim(), StringComparison.OrdinalIgnoreCase)))
                return type;
        return null;
    }

    // ------------------------------------------------------------ 행을 모습으로

    private static CatalogObject MapRow(DataRow row, string schema)
    {
        // Requires both a name and a schema; otherwise the row is dropped by returning null.
        var name = Text(row, "OBJECT_NAME");
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(schema)) return null;

        var code = Text(row, "OBJECT_CODE");
        // IX is not in TypeCodes, so it is mapped here first and never reaches TypeOf.
        var type = string.Equals(code, "IX", StringComparison.Ordinal) ? DbObjectType.Index : TypeOf(code);
        if (type is null) return null;    // 모르는 종류는 건너뛴다.

        DateTime? modified = null;
        // LAST_MODIFIED is optional. NULL or non-DateTime values leave the modify date unset.
        if (row.Table.Columns.Contains("LAST_MODIFIED") && row["LAST_MODIFIED"] is DateTime dt) modified = dt;
        return new CatalogObject(new DbObject(new ObjectName(schema, name), type.Value, modified), CatalogInfoLevel.Complete);
    }

    /// <summary>
    /// 한 스키마 안의 정렬 — 종류 순, 같은 종류 안에서는 이름순.
    /// </summary>
    private static int CompareInSchema(CatalogObject a, CatalogObject b)
    {
        // Compares enum values first, so the kind order follows the DbObjectType declaration
        // order.
        var byType = a.Object.Type.CompareTo(b.Object.Type);
        return byType != 0 ? byType : string.CompareOrdinal(a.Object.Name.Name, b.Object.Name.Name);
    }

    /// <summary>
    /// 찾기 결과의 정렬 — 스키마, 이름, 종류 순.
    /// </summary>
    private static int CompareAcrossSchemas(CatalogObject a, CatalogObject b)
    {
        // Uses ordinal comparisons throughout, so uppercase names sort before lowercase ones.
        var bySchema = string.CompareOrdinal(a.Object.Name.Schema, b.Object.Name.Schema);
        if (bySchema != 0) return bySchema;

        var byName = string.CompareOrdinal(a.Object.Name.Name, b.Object.Name.Name);
        return byName != 0 ? byName : a.Object.Type.CompareTo(b.Object.Type);
    }

    // ------------------------------------------------------------ 작은 도구들

    private static string InCodeList(IEnumerable<string> codes) =>
        string.Join(", ", codes.Select(Quote));

    /// <summary>T-SQL 문자열 리터럴로 짓는다 — 작은따옴표는 둘로 겹친다. 식별자에는 쓰지 않는다.</summary>
    private static string Quote(string constant) => "'" + constant.Replace("'", "''", StringComparison.Ordinal) + "'";

    private static Dictionary<string, object> NoParameters() => new();

    /// <summary>
    /// Builds an InvalidRequest failure carrying the message, without touching the database.
    /// </summary>
    private static QueryOutcome<T> Refuse<T>(string why) =>
        QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.InvalidRequest, null, why, null));

    /// <summary>
    /// Returns null for a missing column, DBNull or an empty string, and otherwise returns the
    /// invariant-culture text trimmed.
    /// </summary>
    private static string Text(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        var value = row[column];
        if (value is null || value == DBNull.Value) return null;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(text) ? null : text.Trim();
    }

    /// <summary>첫 행의 열 값을 정수로 읽는다. 행이나 값이 없으면 0.</summary>
    private static int FirstNumber(DataTable rows, string column)
    {
        // Returns 0 when there is no row, no such column or a NULL value; otherwise the value is
        // converted to Int32.
        if (rows.Rows.Count == 0 || !rows.Columns.Contains(column)) return 0;
        var value = rows.Rows[0][column];
        return value is null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Built-in schema names excluded from schema lists and from searches unless system schemas are
    /// requested.
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltinSchemas = new[]
    {
        "guest", "INFORMATION_SCHEMA", "sys", "db_owner", "db_accessadmin", "db_securityadmin",
        "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader",
        "db_denydatawriter",
    };

    private static readonly HashSet<string> BuiltinSchemaSet = new(BuiltinSchemas, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps each kind to its sys.objects.type codes, and is used in both directions by Codes and
    /// TypeOf. A code listed under two kinds would always resolve to the first.
    /// </summary>
    private static readonly (DbObjectType, string[])[] TypeCodes =
    {
        (DbObjectType.Table, new[] { "U" }),
        (DbObjectType.View, new[] { "V" }),
        (DbObjectType.Procedure, new[] { "P" }),
        (DbObjectType.Function, new[] { "FN", "IF", "TF" }),
        (DbObjectType.Trigger, new[] { "TR" }),
        (DbObjectType.Synonym, new[] { "SN" }),
        (DbObjectType.Sequence, new[] { "SO" }),
    };
}
