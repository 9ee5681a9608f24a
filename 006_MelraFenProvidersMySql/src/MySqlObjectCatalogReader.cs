/*
 * Reads MySQL catalog metadata from information_schema through an IDbSession: the visible schema
 * list, schemas with no tables, the objects of one schema, and name searches across schemas. Each
 * public read checks its input first and returns an InvalidRequest failure before any SQL runs.
 * Otherwise it builds SQL text, runs it with the session's ExecuteAsync, and maps rows through
 * MapRow and TypeOf, which share the TypeNames table with MySqlKind. Object kinds are written into
 * IN lists as quoted literals, while the schema and search pattern are bound as @schema and @pat.
 * Results are re-sorted in memory with ordinal comparison, so their order does not depend on the
 * server's collation.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.MySql;

/// <summary>MySQL 의 <see cref="IObjectCatalogReader"/> — information_schema 위에.</summary>
/// <remarks>
/// 스키마는 <c>information_schema.SCHEMATA</c>, 오브젝트는 <c>information_schema.TABLES</c> / <c>ROUTINES</c> /
/// <c>TRIGGERS</c> / <c>STATISTICS</c> 에서 읽습니다. 읽지 못하는 종류는 SQL 을 부르기 전에 거절로 끊습니다.
/// </remarks>
public sealed class MySqlObjectCatalogReader : IObjectCatalogReader
{
    /// <summary>보이는 스키마의 읽기. 내장 스키마는 거른다</summary>
    public const string SchemasSql = """

        SELECT SCHEMA_NAME
        FROM   information_schema.SCHEMATA
        WHERE  SCHEMA_NAME NOT IN ('information_schema', 'mysql', 'performance_schema', 'sys')
        ORDER BY SCHEMA_NAME
        """;

    /// <summary>보이는 표가 하나도 없는 스키마</summary>
    public const string SchemasWithoutVisibleObjectsSql = """

        SELECT s.SCHEMA_NAME
        FROM   information_schema.SCHEMATA s
        WHERE  s.SCHEMA_NAME NOT IN ('information_schema', 'mysql', 'performance_schema', 'sys')
          AND  NOT EXISTS (SELECT 1 FROM information_schema.TABLES t WHERE t.TABLE_SCHEMA = s.SCHEMA_NAME)
        ORDER BY s.SCHEMA_NAME
        """;

    /// <summary>세션 접속 계정의 이름</summary>
    public const string SessionUserSql = "SELECT CURRENT_USER() AS USERNAME";

    /// <summary>표와 뷰(BASE TABLE / VIEW) — 종류 목록은 <paramref name="kinds"/> 에서</summary>
    /// <remarks>
    /// TABLE_TYPE 을 그대로 돌려주고, 종류의 해석은 <see cref="TypeOf"/> 가 맡는다.
    /// </remarks>
    public static string TablesAndViewsSql(IEnumerable<string> kinds) => $"""

        SELECT TABLE_NAME AS OBJECT_NAME, TABLE_TYPE AS OBJECT_KIND, UPDATE_TIME AS LAST_MODIFIED
        FROM   information_schema.TABLES
        WHERE  TABLE_SCHEMA = @schema
          AND  TABLE_TYPE IN ({InList(kinds)})
        """;

    /// <summary>함수·프로시저 — {0} 자리에 종류 목록</summary>
    public const string RoutinesSql = """

        SELECT ROUTINE_NAME AS OBJECT_NAME, ROUTINE_TYPE AS OBJECT_KIND, LAST_ALTERED AS LAST_MODIFIED
        FROM   information_schema.ROUTINES
        WHERE  ROUTINE_SCHEMA = @schema
          AND  ROUTINE_TYPE IN ({0})
        """;

    /// <summary>
    /// Trigger names of one schema. The NULL LAST_MODIFIED column keeps the same three columns as
    /// the other object queries, so MapRow reads every query's rows the same way.
    /// </summary>
    public const string TriggersSql = """

        SELECT TRIGGER_NAME AS OBJECT_NAME, 'TRIGGER' AS OBJECT_KIND, NULL AS LAST_MODIFIED
        FROM   information_schema.TRIGGERS
        WHERE  TRIGGER_SCHEMA = @schema
        """;

    /// <summary>인덱스 이름 — STATISTICS 는 열마다 한 행이라 DISTINCT 로 모은다</summary>
    public const string IndexesSql = """

        SELECT DISTINCT INDEX_NAME AS OBJECT_NAME, 'INDEX' AS OBJECT_KIND, NULL AS LAST_MODIFIED
        FROM   information_schema.STATISTICS
        WHERE  TABLE_SCHEMA = @schema
        """;

    /// <summary>내장 스키마 — 시스템 스키마를 빼고 찾을 때 거르는 것</summary>
    public static readonly IReadOnlyList<string> BuiltinSchemas = ["information_schema", "mysql", "performance_schema", "sys"];

    /// <summary>
    /// Case-insensitive lookup over BuiltinSchemas, used by IsBuiltin, so "SYS" and "sys" are both
    /// treated as built in.
    /// </summary>
    private static readonly HashSet<string> BuiltinSchemaSet = new(BuiltinSchemas, StringComparer.OrdinalIgnoreCase);

    /// <summary>LIKE 패턴의 %·_ 를 글자 그대로 찾게 하는 이스케이프 글자</summary>
    public const char EscapeChar = '\\';

    /// <summary><see cref="DbObjectType"/> 대 이 공급자의 information_schema 문자열</summary>
    private static readonly (DbObjectType Kind, string Name)[] TypeNames =
    [
        (DbObjectType.Table, "BASE TABLE"),
        (DbObjectType.View, "VIEW"),
        (DbObjectType.Procedure, "PROCEDURE"),
        (DbObjectType.Function, "FUNCTION"),
        (DbObjectType.Trigger, "TRIGGER"),
        (DbObjectType.Index, "INDEX"),
    ];

    /// <summary>
    /// Runs every query this reader builds; the constructor rejects null.
    /// </summary>
    private readonly IDbSession _session;
    /// <summary>
    /// Stamps the SchemaListResult; it defaults to local time when no clock is given.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public MySqlObjectCatalogReader(IDbSession session, Func<DateTimeOffset>? clock = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// Runs two queries in turn, the schema list and then the session user. A failure of the first
    /// does not stop the second, so the result can still carry the user name.
    /// </summary>
    public async Task<SchemaListResult> GetSchemasAsync(CancellationToken ct = default)
    {
        // MySQL 은 권한 없는 스키마를 SCHEMATA 에서 아예 보이지 않으므로 숨은 스키마 여부는 늘 false
        var visibleOutcome = await _session.ExecuteAsync(SchemasSql, NoParameters(), ct).ConfigureAwait(false);
        QueryOutcome<IReadOnlyList<SchemaEntry>> schemas;
        SchemaReadPath path;

        // On success the path is Modern; on failure it is Unknown and the session's failure and
        // missing-feature details are passed on.
        if (visibleOutcome.TryGetValue(out var visible))
        {
            path = SchemaReadPath.Modern;
            // NULL or empty names are dropped, because Text returns null for both, and each
            // remaining name is flagged through IsBuiltin.
            var names = visible.Rows.Cast<DataRow>().Select(r => Text(r, "SCHEMA_NAME")).Where(n => !string.IsNullOrEmpty(n));
            var entries = names.Select(n => new SchemaEntry(n!, IsBuiltin(n!)));
            schemas = QueryOutcome<IReadOnlyList<SchemaEntry>>.Ok(entries.ToList());
        }
        else
        {
            path = SchemaReadPath.Unknown;
            schemas = QueryOutcome<IReadOnlyList<SchemaEntry>>.Failed(visibleOutcome.Failure!, visibleOutcome.MissingFeature);
        }

        var user = await _session.ExecuteAsync(SessionUserSql, NoParameters(), ct).ConfigureAwait(false);
        // The user name is null when that query fails or returns no row; neither case fails the
        // call.
        var sessionUser = user.TryGetValue(out var u) && u.Rows.Count > 0 ? Text(u.Rows[0], "USERNAME") : null;
        var hidden = QueryOutcome<bool>.Ok(false);

        return new SchemaListResult(schemas, path, null, sessionUser, hidden, _clock());
    }

    /// <summary>
    /// A schema counts as empty when it has no row at all in information_schema.TABLES, so
    /// routines, triggers or indexes alone do not keep it off this list. A query failure is passed
    /// on unchanged.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<string>>> GetSchemasWithoutVisibleObjectsAsync(CancellationToken ct = default)
    {
        var outcome = await _session.ExecuteAsync(SchemasWithoutVisibleObjectsSql, NoParameters(), ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var rows))
        {
            return QueryOutcome<IReadOnlyList<string>>.Failed(outcome.Failure!, outcome.MissingFeature);
        }

        var names = rows.Rows.Cast<DataRow>()
            .Select(r => Text(r, "SCHEMA_NAME"))
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .ToList();
        return QueryOutcome<IReadOnlyList<string>>.Ok(names);
    }

    /// <summary>
    /// Wraps the single type in a one-element collection, so it gets the same checks and sorting as
    /// a multi-type read.
    /// </summary>
    public Task<QueryOutcome<CatalogObjectList>> GetObjectsAsync(string schema, DbObjectType type, CancellationToken ct = default)
        => GetObjectsOfSchemaAsync(schema, [type], ct);

    /// <summary>
    /// Runs up to four queries in a fixed order: tables and views, routines, triggers, then
    /// indexes. The first query that fails ends the call with its failure, and rows already
    /// collected are discarded.
    /// </summary>
    public async Task<QueryOutcome<CatalogObjectList>> GetObjectsOfSchemaAsync(
        string schema, IReadOnlyCollection<DbObjectType> types, CancellationToken ct = default)
    {
        // A blank schema is refused, not read as the login's default schema.
        if (string.IsNullOrWhiteSpace(schema))
        {
            return Refuse<CatalogObjectList>("스키마를 모릅니다. 접속 계정 것으로 떨어뜨리지 않으려고 오브젝트를 조회하지 않았어요.");
        }

        if (types is null || types.Count == 0)
        {
            return Refuse<CatalogObjectList>("읽을 종류가 하나도 없어서 오브젝트를 조회하지 않았어요.");
        }

        // Duplicates collapse and the list is ordered by enum value; for example, [View, Table,
        // View] becomes [Table, View]. This list is also what the result reports as the requested
        // kinds.
        var wanted = types.Distinct().OrderBy(t => t).ToList();

        // 읽지 못하는 종류는 SQL 을 부르기 전에 거절한다
        var unsupported = wanted.Where(t => MySqlKind(t) is null).ToList();
        if (unsupported.Count > 0)
        {
            return Refuse<CatalogObjectList>($"MySQL 에는 없는 종류예요: {string.Join(", ", unsupported)}");
        }

        var items = new List<CatalogObject>();

        // Tables and views share one TABLES query; asking only for View gives TABLE_TYPE IN
        // ('VIEW').
        var tableKinds = wanted.Where(t => t is DbObjectType.Table or DbObjectType.View).ToList();
        if (tableKinds.Count > 0)
        {
            var tables = TablesAndViewsSql(tableKinds.Select(t => MySqlKind(t)!));
            // ReadIntoAsync returns null on success and the failed outcome otherwise, which this
            // pattern catches.
            if (await ReadIntoAsync(tables, schema, items, ct).ConfigureAwait(false) is { } unReadable)
            {
                return QueryOutcome<CatalogObjectList>.Failed(unReadable.Failure!, unReadable.MissingFeature);
            }
        }

        var routineKinds = wanted.Where(t => t is DbObjectType.Procedure or DbObjectType.Function).ToList();
        if (routineKinds.Count > 0)
        {
            // Fills the {0} slot of RoutinesSql with quoted kinds, for example 'PROCEDURE',
            // 'FUNCTION'.
            var routines = string.Format(
                CultureInfo.InvariantCulture, RoutinesSql, InList(routineKinds.Select(t => MySqlKind(t)!)));
            if (await ReadIntoAsync(routines, schema, items, ct).ConfigureAwait(false) is { } unReadable)
            {
                return QueryOutcome<CatalogObjectList>.Failed(unReadable.Failure!, unReadable.MissingFeature);
            }
        }

        if (wanted.Contains(DbObjectType.Trigger))
        {
            if (await ReadIntoAsync(TriggersSql, schema, items, ct).ConfigureAwait(false) is { } unReadable)
            {
                return QueryOutcome<CatalogObjectList>.Failed(unReadable.Failure!, unReadable.MissingFeature);
            }
        }

        if (wanted.Contains(DbObjectType.Index))
        {
            // IndexesSql applies DISTINCT only to the index name, so a name used on several tables
            // of the schema yields one item.
            if (await ReadIntoAsync(IndexesSql, schema, items, ct).ConfigureAwait(false) is { } unReadable)
            {
                return QueryOutcome<CatalogObjectList>.Failed(unReadable.Failure!, unReadable.MissingFeature);
            }
        }

        // 종류·이름 순. 서수 비교로 결정론적으로 놓는다
        items.Sort((a, b) => CompareInSchema(a, b));
        // The sort runs after all queries, so items are ordered by kind and then ordinal name,
        // whatever order the queries ran in.
        return QueryOutcome<CatalogObjectList>.Ok(new CatalogObjectList(schema, wanted, items));
    }

    /// <summary>한 종류의 쿼리를 부르고 읽히는 행(<see cref="MapRow"/>)을 모은다 — 읽지 못하면 그 결과를 돌려준다</summary>
    private async Task<QueryOutcome<DataTable>?> ReadIntoAsync(
        string sql, string schema, List<CatalogObject> into, CancellationToken ct)
    {
        // Every per-schema query binds the schema as @schema, so the schema name never goes into
        // the SQL text.
        var parameters = new Dictionary<string, object?> { ["schema"] = schema };
        var rows = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        if (!rows.TryGetValue(out var table))
        {
            return rows;
        }

        foreach (DataRow row in table.Rows)
        {
            // Rows MapRow cannot read are skipped without failing the read.
            if (MapRow(row, schema) is { } item)
            {
                into.Add(item);
            }
        }

        return null;
    }

    /// <summary>
    /// Checks run in a fixed order: a missing request, a blank term, a limit below 1, then an empty
    /// or unsupported type set. Each one returns a refusal before any SQL runs.
    /// </summary>
    public async Task<QueryOutcome<ObjectSearchResult>> SearchAsync(ObjectSearchRequest request, CancellationToken ct = default)
    {
        if (request is null)
        {
            return Refuse<ObjectSearchResult>("찾기 요청이 없어서 조회하지 않았어요.");
        }

        if (string.IsNullOrWhiteSpace(request.Term))
        {
            return Refuse<ObjectSearchResult>("찾는 말이 비어서 조회하지 않았어요.");
        }

        if (request.Limit < 1)
        {
            return Refuse<ObjectSearchResult>($"찾기 상한이 1 보다 작아요({request.Limit}). 조회하지 않았어요.");
        }

        if (request.Types is null || request.Types.Count == 0)
        {
            return Refuse<ObjectSearchResult>("찾을 종류가 하나도 없어서 조회하지 않았어요.");
        }

        var wanted = request.Types.Distinct().OrderBy(t => t).ToList();
        var unsupported = wanted.Where(t => MySqlKind(t) is null).ToList();
        if (unsupported.Count > 0)
        {
            return Refuse<ObjectSearchResult>("MySQL 에는 없는 종류예요: " + string.Join(", ", unsupported));
        }

        // The term is trimmed and made into a contains-pattern; for example, " a_b " becomes
        // %a\_b%.
        var parameters = new Dictionary<string, object?> { ["pat"] = LikeContains(request.Term.Trim()) };
        // Asks for one row more than the limit so truncation can be detected: with Limit 50 the
        // SQL says LIMIT 51, and a 51st row means there are more matches.
        var sql = SearchSql(wanted, request.IncludeSystemSchemas, request.Limit + 1);
        var rows = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        if (!rows.TryGetValue(out var table))
        {
            return QueryOutcome<ObjectSearchResult>.Failed(rows.Failure!, rows.MissingFeature);
        }

        // Each row supplies its own schema from SCHEMA_NAME; rows without a schema, name or known
        // kind are dropped.
        var items = table.Rows.Cast<DataRow>()
            .Select(r => MapRow(r, Text(r, "SCHEMA_NAME")))
            .Where(i => i is not null)
            .Select(i => i!)
            .ToList();

        // 스키마·이름·종류 순. 서수 비교로 결정론적
        items.Sort(CompareAcrossSchemas);
        // The cut happens after the ordinal re-sort. The server orders by its own collation, so
        // the kept items are the first Limit of the fetched rows in ordinal order.
        var truncated = items.Count > request.Limit;
        if (truncated)
        {
            items.RemoveRange(request.Limit, items.Count - request.Limit);
        }

        // A third query counts the searched schemas. If it fails or returns no row, the count is
        // null and the search still succeeds.
        var metaOutcome = await _session.ExecuteAsync(SearchedSchemaCountSql(request.IncludeSystemSchemas), NoParameters(), ct)
            .ConfigureAwait(false);
        int? schemaCount = metaOutcome.TryGetValue(out var meta) && meta.Rows.Count > 0
            ? FirstNumber(meta, "CNT")
            : null;

        // The path is always Modern here.
        return QueryOutcome<ObjectSearchResult>.Ok(
            new ObjectSearchResult(items, truncated, schemaCount, wanted, SchemaReadPath.Modern));
    }

    /// <summary><see cref="SearchSql"/> 에 붙는 스키마 갈래 — 보지 않는 스키마는 거른다</summary>
    private static string SchemaScope(string column, bool includeSystemSchemas) => includeSystemSchemas
        ? string.Empty
        : $"\n  AND  {column} NOT IN ({string.Join(", ", BuiltinSchemas.Select(Quote))})";

    /// <summary>information_schema 의 각 뷰를 LIKE 로 찾아 UNION ALL 로 묶고 상한을 거는 찾기 본문</summary>
    public static string SearchSql(IReadOnlyCollection<DbObjectType> types, bool includeSystemSchemas, int limit)
    {
        // Each requested kind group adds one member. All members return the same four columns,
        // SCHEMA_NAME, OBJECT_NAME, OBJECT_KIND and LAST_MODIFIED, so the UNION ALL lines up and
        // MapRow can read every row.
        var members = new List<string>();

        var tableKinds = types.Where(t => t is DbObjectType.Table or DbObjectType.View).Select(t => MySqlKind(t)!).ToList();
        if (tableKinds.Count > 0)
        {
            // UPPER on both the name and the pattern makes the match ignore case whatever the
            // column collation.
            members.Add($"""

                SELECT TABLE_SCHEMA AS SCHEMA_NAME, TABLE_NAME AS OBJECT_NAME, TABLE_TYPE AS OBJECT_KIND, UPDATE_TIME AS LAST_MODIFIED
                FROM   information_schema.TABLES
                WHERE  UPPER(TABLE_NAME) LIKE UPPER(@pat) ESCAPE '\\'
                  AND  TABLE_TYPE IN ({InList(tableKinds)}){SchemaScope("TABLE_SCHEMA", includeSystemSchemas)}
                """);
        }

        var routineKinds = types.Where(t => t is DbObjectType.Procedure or DbObjectType.Function).Select(t => MySqlKind(t)!).ToList();
        if (routineKinds.Count > 0)
        {
            members.Add($"""

                SELECT ROUTINE_SCHEMA AS SCHEMA_NAME, ROUTINE_NAME AS OBJECT_NAME, ROUTINE_TYPE AS OBJECT_KIND, LAST_ALTERED AS LAST_MODIFIED
                FROM   information_schema.ROUTINES
                WHERE  UPPER(ROUTINE_NAME) LIKE UPPER(@pat) ESCAPE '\\'
                  AND  ROUTINE_TYPE IN ({InList(routineKinds)}){SchemaScope("ROUTINE_SCHEMA", includeSystemSchemas)}
                """);
        }

        if (types.Contains(DbObjectType.Trigger))
        {
            // The trigger member has no kind filter; every matching trigger name is returned as
            // TRIGGER.
            members.Add($"""

                SELECT TRIGGER_SCHEMA AS SCHEMA_NAME, TRIGGER_NAME AS OBJECT_NAME, 'TRIGGER' AS OBJECT_KIND, NULL AS LAST_MODIFIED
                FROM   information_schema.TRIGGERS
                WHERE  UPPER(TRIGGER_NAME) LIKE UPPER(@pat) ESCAPE '\\'{SchemaScope("TRIGGER_SCHEMA", includeSystemSchemas)}
                """);
        }

        if (types.Contains(DbObjectType.Index))
        {
            // Here DISTINCT covers schema and index name, so a name repeats once per schema but
            // not once per column or per table.
            members.Add($"""

                SELECT DISTINCT TABLE_SCHEMA AS SCHEMA_NAME, INDEX_NAME AS OBJECT_NAME, 'INDEX' AS OBJECT_KIND, NULL AS LAST_MODIFIED
                FROM   information_schema.STATISTICS
                WHERE  UPPER(INDEX_NAME) LIKE UPPER(@pat) ESCAPE '\\'{SchemaScope("TABLE_SCHEMA", includeSystemSchemas)}
                """);
        }

        var union = string.Join("\nUNION ALL\n", members);
        // ORDER BY and LIMIT apply to the whole union, so the limit caps the combined rows and not
        // each member.
        return $"""

            SELECT * FROM ({union}
            ) r
            ORDER BY SCHEMA_NAME, OBJECT_NAME, OBJECT_KIND
            LIMIT {limit.ToString(CultureInfo.InvariantCulture)}
            """;
    }

    /// <summary>찾기 대상 스키마 수(거른 뒤)</summary>
    public static string SearchedSchemaCountSql(bool includeSystemSchemas) =>
        $"SELECT COUNT(DISTINCT SCHEMA_NAME) AS CNT FROM information_schema.SCHEMATA WHERE 1 = 1{SchemaScope("SCHEMA_NAME", includeSystemSchemas)}";

    /// <summary>'어디에든 든다'의 LIKE 모양 — 두 끝에 % 하나씩, 그사이의 %·_·\ 는 이스케이프 글자로 닫는다</summary>
    public static string LikeContains(string term)
    {
        // Eight extra characters leave room for the two % signs and a few escapes before the
        // builder must grow.
        var body = new StringBuilder(term.Length + 8);
        body.Append('%');
        foreach (var c in term)
        {
            // Each % _ or backslash gets a backslash in front so it matches literally; for
            // example, 50%_x becomes %50\%\_x%.
            if (c is '%' or '_' or EscapeChar)
            {
                body.Append(EscapeChar);
            }
            body.Append(c);
        }

        body.Append('%');
        return body.ToString();
    }

    /// <summary>종류의 information_schema 문자열 — 이 공급자가 못 읽는 종류면 null</summary>
    public static string? MySqlKind(DbObjectType type)
    {
        // Linear scan of the six pairs; for example, Table gives "BASE TABLE", and any type not
        // listed gives null, which callers treat as unsupported.
        foreach (var (kind, text) in TypeNames)
        {
            if (kind == type)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>information_schema 의 종류 문자열 읽기(<see cref="MapRow"/> 의 몫) — 모르는 문자열이면 null</summary>
    public static DbObjectType? TypeOf(string? kind)
    {
        // Matching ignores case, so "base table" and "BASE TABLE" both give Table. A null kind, as
        // Text returns for NULL or missing columns, gives null.
        if (kind is null)
        {
            return null;
        }

        foreach (var (type, text) in TypeNames)
        {
            if (string.Equals(text, kind, StringComparison.OrdinalIgnoreCase))
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns one result row into a catalog object. Callers pass the schema in: the requested one
    /// for per-schema reads, or the row's SCHEMA_NAME for searches.
    /// </summary>
    private static CatalogObject? MapRow(DataRow row, string? schema)
    {
        var name = Text(row, "OBJECT_NAME");
        var kind = TypeOf(Text(row, "OBJECT_KIND"));
        if (string.IsNullOrEmpty(name) || kind is null || string.IsNullOrEmpty(schema))
        {
            // 이름·종류·스키마 중 하나라도 없으면 읽지 못한 행으로 거른다
            return null;
        }

        // The time is kept only when the column exists and holds a DateTime; NULL, as in the
        // trigger and index queries, gives no time.
        DateTime? modified = row.Table.Columns.Contains("LAST_MODIFIED") && row["LAST_MODIFIED"] is DateTime dt
            ? dt : null;
        // Objects are marked Complete.
        var obj = new DbObject(new ObjectName(schema, name!), kind.Value, modified, null);
        return new CatalogObject(obj, CatalogInfoLevel.Complete);
    }

    /// <summary>
    /// Kind first by enum value, then name by ordinal comparison; for example, two tables "Zeta"
    /// and "alpha" sort Zeta first, because 'Z' (90) comes before 'a' (97).
    /// </summary>
    private static int CompareInSchema(CatalogObject a, CatalogObject b)
    {
        var byType = a.Object.Type.CompareTo(b.Object.Type);
        return byType != 0 ? byType : string.CompareOrdinal(a.Object.Name.Name, b.Object.Name.Name);
    }

    /// <summary>
    /// Schema, then name, both by ordinal comparison, then kind; a table and an index with the same
    /// name in one schema are told apart only by kind.
    /// </summary>
    private static int CompareAcrossSchemas(CatalogObject a, CatalogObject b)
    {
        var bySchema = string.CompareOrdinal(a.Object.Name.Schema, b.Object.Name.Schema);
        if (bySchema != 0)
        {
            return bySchema;
        }

        var byName = string.CompareOrdinal(a.Object.Name.Name, b.Object.Name.Name);
        return byName != 0 ? byName : a.Object.Type.CompareTo(b.Object.Type);
    }

    /// <summary>
    /// Joins quoted literals with commas; callers pass only strings taken from TypeNames.
    /// </summary>
    private static string InList(IEnumerable<string> kinds) => string.Join(", ", kinds.Select(Quote));

    /// <summary>
    /// Doubles embedded single quotes; for example, O'x becomes 'O''x'.
    /// </summary>
    private static string Quote(string constant) => "'" + constant.Replace("'", "''", StringComparison.Ordinal) + "'";

    private static bool IsBuiltin(string schema) => BuiltinSchemaSet.Contains(schema);

    /// <summary>
    /// A fresh empty parameter map for queries with no placeholders.
    /// </summary>
    private static Dictionary<string, object?> NoParameters() => new();

    /// <summary>
    /// Refusals use DbFailureKind.InvalidRequest and carry only the message, so callers can tell
    /// them from session failures.
    /// </summary>
    private static QueryOutcome<T> Refuse<T>(string why) =>
        QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.InvalidRequest, null, why, null, null));

    /// <summary>
    /// Returns null for a missing column, a null or DBNull value, or text that converts to an empty
    /// string, so callers need a single null check.
    /// </summary>
    private static string? Text(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        var value = row[column];
        if (value is null || value == DBNull.Value)
        {
            return null;
        }

        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>첫 행의 숫자 — COUNT(DISTINCT …) 의 읽기</summary>
    private static int FirstNumber(DataTable rows, string column)
    {
        // Gives 0 when there is no row, no such column, or a NULL value; otherwise the value is
        // converted to int, which also accepts a wider integer type returned for COUNT.
        if (rows.Rows.Count == 0 || !rows.Columns.Contains(column))
        {
            return 0;
        }

        var value = rows.Rows[0][column];
        return value is null || value == DBNull.Value
            ? 0
            : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
}
