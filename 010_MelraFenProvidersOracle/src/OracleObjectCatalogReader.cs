/*
 * Reads an Oracle data dictionary through an IDbSession to list schemas, list one schema's
 * objects, and search object names across schemas, reporting failed queries as QueryOutcome
 * values. GetSchemasAsync tries a query that needs ALL_USERS.ORACLE_MAINTAINED and falls back to
 * the owners in ALL_OBJECTS. The path that worked is kept in _knownPath, which SearchAsync reads
 * to choose which SQL to try first. Object reads combine ALL_OBJECTS with ALL_TRIGGERS,
 * ALL_SYNONYMS and ALL_DB_LINKS and tag each row with a SEEN_IN letter, which MapRow turns into a
 * CatalogInfoLevel. Blank or empty requests and types without an Oracle name are refused before
 * any SQL runs; type names are inlined as quoted literals, while schemas and patterns go through
 * bind parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.Oracle;

public sealed class OracleObjectCatalogReader : IObjectCatalogReader
{
    /// <summary>
    /// Lists only users that own at least one object visible through ALL_OBJECTS, with
    /// ORACLE_MAINTAINED giving the system flag; if this query fails, GetSchemasAsync falls back to
    /// LegacySchemasSql.
    /// </summary>
    public const string ModernSchemasSql = @"
SELECT u.USERNAME, u.ORACLE_MAINTAINED
FROM   ALL_USERS u
WHERE  EXISTS (SELECT 1 FROM ALL_OBJECTS o WHERE o.OWNER = u.USERNAME)
ORDER BY u.USERNAME";

    /// <summary>
    /// Has no system flag column, so on the legacy path a schema counts as system managed when it
    /// appears in KnownOracleSchemas.
    /// </summary>
    public const string LegacySchemasSql = @"SELECT DISTINCT OWNER AS USERNAME FROM ALL_OBJECTS ORDER BY OWNER";

    /// <summary>
    /// The complement of ModernSchemasSql: users with no object visible to the session.
    /// </summary>
    public const string SchemasWithoutVisibleObjectsSql = @"
SELECT u.USERNAME
FROM   ALL_USERS u
WHERE  NOT EXISTS (SELECT 1 FROM ALL_OBJECTS o WHERE o.OWNER = u.USERNAME)
ORDER BY u.USERNAME";

    public const string SessionUserSql = @"SELECT USER AS USERNAME FROM DUAL";

    /// <summary>
    /// ROWNUM = 1 stops at the first row, so the count can only be 0 or 1 and works as a yes/no
    /// test.
    /// </summary>
    public const string PublicProbeSql = @"SELECT COUNT(*) AS CNT FROM ALL_OBJECTS WHERE OWNER = 'PUBLIC' AND ROWNUM = 1";

    public const string PublicSchema = "PUBLIC";

    /// <summary>
    /// Used on the legacy path both to flag system schemas and, through OwnerScope, to leave them
    /// out of searches; PUBLIC is included, so a legacy search without system schemas also skips
    /// PUBLIC.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownOracleSchemas = new[]
    {
        "SYS", "SYSTEM", "SYSBACKUP", "SYSDG", "SYSKM", "SYSRAC",
        "SYS$UMF", "XS$NULL", "OUTLN", "DBSNMP", "APPQOSSYS", "AUDSYS", "DIP",
        "ORACLE_OCM", "ANONYMOUS", "XDB", "CTXSYS", "MDSYS", "MDDATA", "ORDSYS",
        "ORDDATA", "ORDPLUGINS", "SI_INFORMTN_SCHEMA", "OLAPSYS", "WMSYS",
        "EXFSYS", "LBACSYS", "DVSYS", "DVF",
        "GSMADMIN_INTERNAL", "GSMCATUSER", "GSMUSER", "GGSYS",
        "DBSFWUSER", "OJVMSYS", "REMOTE_SCHEDULER_AGENT",
        "SPATIAL_CSW_ADMIN_USR", "SPATIAL_WFS_ADMIN_USR",
        "APEX_PUBLIC_USER", "FLOWS_FILES",
        "PDBADMIN",
        PublicSchema
    };

    /// <summary>
    /// Case-insensitive lookup for the legacy system flag, unlike IsPublic, which compares
    /// ordinally.
    /// </summary>
    private static readonly HashSet<string> KnownOracleSchemaSet = new(KnownOracleSchemas, StringComparer.OrdinalIgnoreCase);

    private readonly IDbSession _session;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Last successful schema read path, stored as the enum's int value. It is written with
    /// Interlocked.Exchange and read with Volatile.Read, so concurrent calls see a whole value; a
    /// failed read leaves the previous value in place.
    /// </summary>
    private int _knownPath;

    public OracleObjectCatalogReader(IDbSession session, Func<DateTimeOffset>? clock = null)
    {
        _session = session ?? throw new System.ArgumentNullException(nameof(session));
        // An injected clock replaces the local wall clock that stamps each SchemaListResult.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public async Task<SchemaListResult> GetSchemasAsync(CancellationToken ct = default)
    {
        // Stays null on the modern path. After a modern failure it keeps that failure even if the
        // legacy query then succeeds, so the result says why the legacy path was used.
        DbFailure? reason = null;
        SchemaReadPath path;
        QueryOutcome<IReadOnlyList<SchemaEntry>> schemas;
        QueryOutcome<bool> publicObjects;

        QueryOutcome<DataTable> modern = await _session.ExecuteAsync(ModernSchemasSql, NoParameters(), ct).ConfigureAwait(false);
        if (modern.TryGetValue(out DataTable modernRows))
        {
            path = SchemaReadPath.Modern;
            // PUBLIC is left out of the list and reported separately through the probe below.
            IEnumerable<(string Name, string? Maintained)> named = modernRows.Rows.Cast<DataRow>()
                .Select(r => (Name: Text(r, "USERNAME"), Maintained: Text(r, "ORACLE_MAINTAINED")))
                .Where(x => !string.IsNullOrEmpty(x.Name) && !IsPublic(x.Name));
            schemas = QueryOutcome<IReadOnlyList<SchemaEntry>>.Ok(named
                .Select(x => new SchemaEntry(x.Name, IsSystemManaged: x.Maintained == "Y"))
                .ToList());

            // A failed probe fails only publicObjects; the schema list is still returned as Ok.
            QueryOutcome<DataTable> publicProbe = await _session.ExecuteAsync(PublicProbeSql, NoParameters(), ct).ConfigureAwait(false);
            publicObjects = publicProbe.TryGetValue(out DataTable publicRows)
                ? QueryOutcome<bool>.Ok(FirstNumber(publicRows, "CNT") > 0)
                : QueryOutcome<bool>.Failed(publicProbe.Failure, publicProbe.MissingFeature);
        }
        else
        {
            reason = modern.Failure;

            QueryOutcome<DataTable> legacy = await _session.ExecuteAsync(LegacySchemasSql, NoParameters(), ct).ConfigureAwait(false);
            if (legacy.TryGetValue(out DataTable legacyRows))
            {
                path = SchemaReadPath.Legacy;
                List<string> names = legacyRows.Rows.Cast<DataRow>()
                    .Select(r => Text(r, "USERNAME"))
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToList();
                // On the legacy path, PUBLIC owns objects exactly when it appears among the
                // distinct owners, so no probe query is needed.
                publicObjects = QueryOutcome<bool>.Ok(names.Any(IsPublic));
                schemas = QueryOutcome<IReadOnlyList<SchemaEntry>>.Ok(names
                    .Where(n => !IsPublic(n))
                    .Select(n => new SchemaEntry(n, KnownOracleSchemaSet.Contains(n)))
                    .ToList());
            }
            else
            {
                path = SchemaReadPath.Unknown;
                schemas = QueryOutcome<IReadOnlyList<SchemaEntry>>.Failed(legacy.Failure, legacy.MissingFeature);
                publicObjects = QueryOutcome<bool>.Failed(legacy.Failure, legacy.MissingFeature);
            }
        }

        // Unknown is never stored, so one failed read does not undo a path learned earlier.
        if (path != SchemaReadPath.Unknown)
        {
            Interlocked.Exchange(ref _knownPath, (int)path);
        }

        // Runs on every path, even after both schema queries failed; a failed or empty result
        // leaves the current user null.
        QueryOutcome<DataTable> user = await _session.ExecuteAsync(SessionUserSql, NoParameters(), ct).ConfigureAwait(false);
        string? current = user.TryGetValue(out DataTable userRows) && userRows.Rows.Count > 0
            ? Text(userRows.Rows[0], "USERNAME")
            : null;
        return new SchemaListResult(schemas, path, reason, current, publicObjects, _clock());
    }

    public async Task<QueryOutcome<IReadOnlyList<string>>> GetSchemasWithoutVisibleObjectsAsync(CancellationToken ct = default)
    {
        QueryOutcome<DataTable> result = await _session.ExecuteAsync(SchemasWithoutVisibleObjectsSql, NoParameters(), ct).ConfigureAwait(false);
        return result.TryGetValue(out DataTable rows)
            ? QueryOutcome<IReadOnlyList<string>>.Ok(rows.Rows.Cast<DataRow>()
                .Select(r => Text(r, "USERNAME"))
                .Where(n => !string.IsNullOrEmpty(n) && !IsPublic(n))
                .Select(n => n!)
                .ToList())
            : QueryOutcome<IReadOnlyList<string>>.Failed(result.Failure, result.MissingFeature);
    }

    public Task<QueryOutcome<CatalogObjectList>> GetObjectsAsync(string schema, DbObjectType type, CancellationToken ct = default)
        => GetObjectsOfSchemaAsync(schema, new[] { type }, ct);

    public async Task<QueryOutcome<CatalogObjectList>> GetObjectsOfSchemaAsync(
        string schema,
        IReadOnlyCollection<DbObjectType> types,
        CancellationToken ct = default)
    {
        // A blank schema is refused here, so the queries never run with an empty owner bind.
        if (string.IsNullOrWhiteSpace(schema))
        {
            return Refuse<CatalogObjectList>("스키마를 모릅니다. 접속 계정 것으로 떨어뜨리지 않으려고 오브젝트를 조회하지 않았어요.");
        }

        if (types == null || types.Count == 0)
        {
            return Refuse<CatalogObjectList>("읽을 종류가 하나도 없어서 오브젝트를 조회하지 않았어요.");
        }

        // Duplicates collapse and the order follows the enum values, so the IN list and the
        // reported types do not depend on the caller's order.
        List<DbObjectType> wanted = types.Distinct().OrderBy(t => t).ToList();

        // Must run before PlainObjectsSql, whose InList assumes that every type has an Oracle
        // name.
        List<DbObjectType> unknown = wanted.Where(t => OracleName(t) == null).ToList();
        if (unknown.Count > 0)
        {
            return Refuse<CatalogObjectList>("이 조회기가 모르는 종류예요: " + string.Join(", ", unknown));
        }

        var items = new List<CatalogObject>();

        // Types without a detail view share one ALL_OBJECTS query; trigger, synonym and database
        // link each get their own full outer join below.
        List<DbObjectType> plain = wanted.Where(t => t != DbObjectType.Trigger && t != DbObjectType.Synonym && t != DbObjectType.DatabaseLink).ToList();
        if (plain.Count > 0)
        {
            // Any failed query returns at once, and the objects collected so far are discarded.
            QueryOutcome<DataTable>? failed = await ReadIntoAsync(PlainObjectsSql(plain), schema, items, ct).ConfigureAwait(false);
            if (failed.HasValue)
            {
                return QueryOutcome<CatalogObjectList>.Failed(failed.Value.Failure, failed.Value.MissingFeature);
            }
        }

        foreach ((DbObjectType type, string sql) in new[]
        {
            (DbObjectType.Trigger, TriggerSql),
            (DbObjectType.Synonym, SynonymSql),
            (DbObjectType.DatabaseLink, DbLinkSql)
        })
        {
            if (wanted.Contains(type))
            {
                QueryOutcome<DataTable>? failed = await ReadIntoAsync(sql, schema, items, ct).ConfigureAwait(false);
                if (failed.HasValue)
                {
                    return QueryOutcome<CatalogObjectList>.Failed(failed.Value.Failure, failed.Value.MissingFeature);
                }
            }
        }

        // The final order is by enum type, then ordinal object name.
        items.Sort(CompareInSchema);
        return QueryOutcome<CatalogObjectList>.Ok(new CatalogObjectList(schema, wanted, items));
    }

    /// <summary>
    /// These must match the letters the SQL below writes into SEEN_IN.
    /// </summary>
    private const string SeenBoth = "B";
    private const string SeenObjectsOnly = "O";
    private const string SeenDetailOnly = "D";

    /// <summary>
    /// The full outer join keeps a trigger that only one of the two views shows. SEEN_IN is O when
    /// only ALL_OBJECTS has it, D when only ALL_TRIGGERS has it, and B otherwise; a D row has null
    /// STATUS and LAST_DDL_TIME. ReadIntoAsync binds the schema to both :owner and :owner2.
    /// </summary>
    public const string TriggerSql = @"
SELECT NVL(d.TRIGGER_NAME, o.OBJECT_NAME) AS OBJECT_NAME,
       'TRIGGER'                          AS OBJECT_TYPE,
       o.STATUS,
       o.LAST_DDL_TIME,
       CASE WHEN d.TRIGGER_NAME IS NULL THEN 'O' WHEN o.OBJECT_NAME IS NULL THEN 'D' ELSE 'B' END AS SEEN_IN
FROM   (SELECT TRIGGER_NAME FROM ALL_TRIGGERS WHERE OWNER = :owner) d
FULL OUTER JOIN
       (SELECT OBJECT_NAME, STATUS, LAST_DDL_TIME FROM ALL_OBJECTS
        WHERE  OWNER = :owner2 AND OBJECT_TYPE = 'TRIGGER') o
ON     o.OBJECT_NAME = d.TRIGGER_NAME";

    /// <summary>
    /// Same shape as TriggerSql, over ALL_SYNONYMS.
    /// </summary>
    public const string SynonymSql = @"
SELECT NVL(d.SYNONYM_NAME, o.OBJECT_NAME) AS OBJECT_NAME,
       'SYNONYM'                          AS OBJECT_TYPE,
       o.STATUS,
       o.LAST_DDL_TIME,
       CASE WHEN d.SYNONYM_NAME IS NULL THEN 'O' WHEN o.OBJECT_NAME IS NULL THEN 'D' ELSE 'B' END AS SEEN_IN
FROM   (SELECT SYNONYM_NAME FROM ALL_SYNONYMS WHERE OWNER = :owner) d
FULL OUTER JOIN
       (SELECT OBJECT_NAME, STATUS, LAST_DDL_TIME FROM ALL_OBJECTS
        WHERE  OWNER = :owner2 AND OBJECT_TYPE = 'SYNONYM') o
ON     o.OBJECT_NAME = d.SYNONYM_NAME";

    /// <summary>
    /// Same shape as TriggerSql, over ALL_DB_LINKS, keyed on DB_LINK.
    /// </summary>
    public const string DbLinkSql = @"
SELECT NVL(d.DB_LINK, o.OBJECT_NAME) AS OBJECT_NAME,
       'DATABASE LINK'               AS OBJECT_TYPE,
       o.STATUS,
       o.LAST_DDL_TIME,
       CASE WHEN d.DB_LINK IS NULL THEN 'O' WHEN o.OBJECT_NAME IS NULL THEN 'D' ELSE 'B' END AS SEEN_IN
FROM   (SELECT DB_LINK FROM ALL_DB_LINKS WHERE OWNER = :owner) d
FULL OUTER JOIN
       (SELECT OBJECT_NAME, STATUS, LAST_DDL_TIME FROM ALL_OBJECTS
        WHERE  OWNER = :owner2 AND OBJECT_TYPE = 'DATABASE LINK') o
ON     o.OBJECT_NAME = d.DB_LINK";

    /// <summary>
    /// Types are inlined as quoted literals from TypeNames rather than bound. Every row is marked B
    /// because these types have no detail view to compare against.
    /// </summary>
    public static string PlainObjectsSql(IEnumerable<DbObjectType> types) => @"
SELECT OBJECT_NAME, OBJECT_TYPE, STATUS, LAST_DDL_TIME, 'B' AS SEEN_IN
FROM   ALL_OBJECTS
WHERE  OWNER = :owner
  AND  OBJECT_TYPE IN (" + InList(types) + ")";

    /// <summary>
    /// On success, appends the mapped rows to into and returns null; on failure, returns the failed
    /// outcome so the caller can stop. Rows that MapRow rejects are skipped.
    /// </summary>
    private async Task<QueryOutcome<DataTable>?> ReadIntoAsync(string sql, string schema, List<CatalogObject> into, CancellationToken ct)
    {
        var parameters = new Dictionary<string, object?> { ["owner"] = schema };
        // The plain query uses only :owner, so owner2 is bound only when the SQL contains it.
        if (sql.Contains(":owner2", System.StringComparison.Ordinal))
        {
            parameters["owner2"] = schema;
        }

        QueryOutcome<DataTable> result = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        if (!result.TryGetValue(out DataTable rows))
        {
            return result;
        }

        foreach (DataRow row in rows.Rows)
        {
            CatalogObject? item = MapRow(row, schema);
            if (item is not null)
            {
                into.Add(item);
            }
        }

        return null;
    }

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

        // A limit of zero or less is refused rather than run.
        if (request.Limit < 1)
        {
            return Refuse<ObjectSearchResult>($"찾기 상한이 1 보다 작아요({request.Limit}). 조회하지 않았어요.");
        }

        if (request.Types == null || request.Types.Count == 0)
        {
            return Refuse<ObjectSearchResult>("찾을 종류가 하나도 없어서 조회하지 않았어요.");
        }

        List<DbObjectType> types = request.Types.Distinct().OrderBy(t => t).ToList();
        List<DbObjectType> unknown = types.Where(t => OracleName(t) == null).ToList();
        if (unknown.Count > 0)
        {
            return Refuse<ObjectSearchResult>("이 조회기가 모르는 종류예요: " + string.Join(", ", unknown));
        }

        // The trimmed term is wrapped for a contains match, e.g. ' a_b ' becomes %a\_b%.
        string like = LikeContains(request.Term.Trim());
        // Once a schema read has proved the legacy path, only legacy SQL is tried; otherwise
        // modern SQL is tried first and legacy SQL follows if it fails.
        SchemaReadPath[] paths = System.Threading.Volatile.Read(ref _knownPath) == (int)SchemaReadPath.Legacy
            ? new[] { SchemaReadPath.Legacy }
            : new[] { SchemaReadPath.Modern, SchemaReadPath.Legacy };

        QueryOutcome<DataTable> attempt = default;
        SchemaReadPath usedPath = SchemaReadPath.Unknown;
        foreach (SchemaReadPath path in paths)
        {
            usedPath = path;
            string sql = SearchSql(types, request.IncludeSystemSchemas, path);
            // lim asks for one row more than Limit so that truncation can be detected: with Limit
            // 50, up to 51 rows come back, and a 51st row means more matches exist.
            var parameters = new Dictionary<string, object?> { ["pat"] = like, ["lim"] = request.Limit + 1 };
            // Each detail view that SearchSql adds has its own pattern placeholder, and each is
            // bound to the same pattern.
            foreach (string trg in PatternBindNames(types))
            {
                parameters[trg] = like;
            }

            attempt = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
            // The first path whose query succeeds wins. If every path fails, attempt and usedPath
            // hold the last one tried.
            if (attempt.IsSuccess)
            {
                break;
            }
        }

        if (!attempt.TryGetValue(out DataTable rows))
        {
            return QueryOutcome<ObjectSearchResult>.Failed(attempt.Failure, attempt.MissingFeature);
        }

        // The schema comes from each row's OWNER, so MapRow drops any row without an owner.
        List<CatalogObject> found = rows.Rows.Cast<DataRow>()
            .Select(r => MapRow(r, Text(r, "OWNER")))
            .Where(i => i is not null)
            .Select(i => i!)
            .ToList();
        // Re-sorted with ordinal names and enum order for the type, which can differ from the
        // database ORDER BY that chose the rows.
        found.Sort(CompareAcrossSchemas);

        bool truncated = found.Count > request.Limit;
        if (truncated)
        {
            // Cuts the extra row, e.g. 51 found with Limit 50 leaves 50 and truncated true.
            found.RemoveRange(request.Limit, found.Count - request.Limit);
        }

        // Counts the owners in ALL_OBJECTS under the same scope and path as the search; a failed
        // count gives null and does not fail the search.
        QueryOutcome<DataTable> counted = await _session.ExecuteAsync(SearchedSchemaCountSql(request.IncludeSystemSchemas, usedPath), NoParameters(), ct).ConfigureAwait(false);
        int? searched = counted.TryGetValue(out DataTable countRows) && countRows.Rows.Count > 0
            ? FirstNumber(countRows, "CNT")
            : null;
        return QueryOutcome<ObjectSearchResult>.Ok(new ObjectSearchResult(found, truncated, searched, types, usedPath));
    }

    public static string SearchSql(IReadOnlyCollection<DbObjectType> types, bool includeSystemSchemas, SchemaReadPath path)
    {
        bool legacy = path == SchemaReadPath.Legacy;

        var inner = new StringBuilder();
        // Both the name and the pattern go through UPPER, so the match ignores case. ESCAPE '\'
        // makes the backslashes that LikeContains inserts protect literal %, _ and \.
        inner.Append(@"
SELECT o.OWNER, o.OBJECT_NAME, o.OBJECT_TYPE, o.STATUS, o.LAST_DDL_TIME, 'B' AS SEEN_IN
FROM   ALL_OBJECTS o
WHERE  UPPER(o.OBJECT_NAME) LIKE UPPER(:pat) ESCAPE '\'
  AND  o.OBJECT_TYPE IN (").Append(InList(types)).Append(')')
            .Append(OwnerScope("o.OWNER", includeSystemSchemas, legacy));

        // Each detail view adds only names that ALL_OBJECTS lacks, tagged D with null status and
        // time, so a name found in both appears once, from the ALL_OBJECTS branch.
        if (types.Contains(DbObjectType.Trigger))
        {
            inner.Append(@"
UNION ALL
SELECT d.OWNER, d.TRIGGER_NAME, 'TRIGGER', NULL, NULL, 'D'
FROM   ALL_TRIGGERS d
WHERE  UPPER(d.TRIGGER_NAME) LIKE UPPER(:pat_trg) ESCAPE '\'")
                .Append(OwnerScope("d.OWNER", includeSystemSchemas, legacy)).Append(@"
  AND  NOT EXISTS (SELECT 1 FROM ALL_OBJECTS x
                   WHERE x.OWNER = d.OWNER AND x.OBJECT_NAME = d.TRIGGER_NAME AND x.OBJECT_TYPE = 'TRIGGER')");
        }

        if (types.Contains(DbObjectType.Synonym))
        {
            inner.Append(@"
UNION ALL
SELECT d.OWNER, d.SYNONYM_NAME, 'SYNONYM', NULL, NULL, 'D'
FROM   ALL_SYNONYMS d
WHERE  UPPER(d.SYNONYM_NAME) LIKE UPPER(:pat_syn) ESCAPE '\'")
                .Append(OwnerScope("d.OWNER", includeSystemSchemas, legacy)).Append(@"
  AND  NOT EXISTS (SELECT 1 FROM ALL_OBJECTS x
                   WHERE x.OWNER = d.OWNER AND x.OBJECT_NAME = d.SYNONYM_NAME AND x.OBJECT_TYPE = 'SYNONYM')");
        }

        if (types.Contains(DbObjectType.DatabaseLink))
        {
            inner.Append(@"
UNION ALL
SELECT d.OWNER, d.DB_LINK, 'DATABASE LINK', NULL, NULL, 'D'
FROM   ALL_DB_LINKS d
WHERE  UPPER(d.DB_LINK) LIKE UPPER(:pat_lnk) ESCAPE '\'")
                .Append(OwnerScope("d.OWNER", includeSystemSchemas, legacy)).Append(@"
  AND  NOT EXISTS (SELECT 1 FROM ALL_OBJECTS x
                   WHERE x.OWNER = d.OWNER AND x.OBJECT_NAME = d.DB_LINK AND x.OBJECT_TYPE = 'DATABASE LINK')");
        }

        string candidates = inner.ToString();
        // Legacy SQL orders rows in an inner query and applies ROWNUM outside it, because ROWNUM
        // is assigned before ORDER BY in the same query block; the modern path uses FETCH FIRST.
        // Both keep the first :lim rows by OWNER, OBJECT_NAME, OBJECT_TYPE.
        string bounded = legacy ? @"
SELECT * FROM (SELECT * FROM (" + candidates + @"
) ORDER BY OWNER, OBJECT_NAME, OBJECT_TYPE)
WHERE ROWNUM <= :lim"
            : @"
SELECT * FROM (" + candidates + @"
) ORDER BY OWNER, OBJECT_NAME, OBJECT_TYPE
FETCH FIRST :lim ROWS ONLY";

        // The outer CASE runs only on the bounded rows. It turns B into O for an ALL_OBJECTS
        // trigger, synonym or database link that its detail view does not show; D rows keep D, and
        // other types stay B.
        return @"
SELECT r.OWNER, r.OBJECT_NAME, r.OBJECT_TYPE, r.STATUS, r.LAST_DDL_TIME,
       CASE
         WHEN r.SEEN_IN = 'D' THEN 'D'
         WHEN r.OBJECT_TYPE = 'TRIGGER' AND NOT EXISTS
              (SELECT 1 FROM ALL_TRIGGERS d WHERE d.OWNER = r.OWNER AND d.TRIGGER_NAME = r.OBJECT_NAME) THEN 'O'
         WHEN r.OBJECT_TYPE = 'SYNONYM' AND NOT EXISTS
              (SELECT 1 FROM ALL_SYNONYMS d WHERE d.OWNER = r.OWNER AND d.SYNONYM_NAME = r.OBJECT_NAME) THEN 'O'
         WHEN r.OBJECT_TYPE = 'DATABASE LINK' AND NOT EXISTS
              (SELECT 1 FROM ALL_DB_LINKS d WHERE d.OWNER = r.OWNER AND d.DB_LINK = r.OBJECT_NAME) THEN 'O'
         ELSE 'B'
       END AS SEEN_IN
FROM (" + bounded + @"
) r";
    }

    /// <summary>
    /// WHERE 1 = 1 gives OwnerScope's leading AND a clause to attach to. When system schemas are
    /// included, every owner in ALL_OBJECTS is counted.
    /// </summary>
    public static string SearchedSchemaCountSql(bool includeSystemSchemas, SchemaReadPath path)
        => "SELECT COUNT(DISTINCT o.OWNER) AS CNT FROM ALL_OBJECTS o WHERE 1 = 1"
           + OwnerScope("o.OWNER", includeSystemSchemas, path == SchemaReadPath.Legacy);

    /// <summary>
    /// Must yield exactly the pattern binds that SearchSql adds, under the same type tests.
    /// </summary>
    private static IEnumerable<string> PatternBindNames(IReadOnlyCollection<DbObjectType> types)
    {
        if (types.Contains(DbObjectType.Trigger)) yield return "pat_trg";
        if (types.Contains(DbObjectType.Synonym)) yield return "pat_syn";
        if (types.Contains(DbObjectType.DatabaseLink)) yield return "pat_lnk";
    }

    /// <summary>
    /// The leading newline and AND extend an existing WHERE. The modern path keeps owners with
    /// ORACLE_MAINTAINED = 'N', the legacy path excludes KnownOracleSchemas as inlined literals,
    /// and including system schemas adds no filter.
    /// </summary>
    private static string OwnerScope(string column, bool includeSystemSchemas, bool legacy)
    {
        if (includeSystemSchemas)
        {
            return string.Empty;
        }

        return legacy
            ? $"\n  AND  {column} NOT IN ({string.Join(", ", KnownOracleSchemas.Select(Quote))})"
            : $"\n  AND  {column} IN (SELECT USERNAME FROM ALL_USERS WHERE ORACLE_MAINTAINED = 'N')";
    }

    /// <summary>
    /// Wraps the term in % for a contains match and puts a backslash before %, _ and \ so they
    /// match literally, e.g. A_B% becomes %A\_B\%%.
    /// </summary>
    public static string LikeContains(string term)
    {
        var escaped = new StringBuilder(term.Length + 8);
        escaped.Append('%');
        foreach (char c in term)
        {
            if (c == '%' || c == '_' || c == '\\')
            {
                escaped.Append('\\');
            }

            escaped.Append(c);
        }

        escaped.Append('%');
        return escaped.ToString();
    }

    /// <summary>
    /// The same character that LikeContains inserts and that the search SQL declares with ESCAPE.
    /// </summary>
    public const char EscapeChar = '\\';

    /// <summary>
    /// One table serves both directions of the mapping. Names are spelled as Oracle OBJECT_TYPE
    /// values, and the object and search methods refuse any DbObjectType that is not listed here.
    /// </summary>
    private static readonly (DbObjectType Type, string Name)[] TypeNames =
    {
        (DbObjectType.Table, "TABLE"),
        (DbObjectType.View, "VIEW"),
        (DbObjectType.Procedure, "PROCEDURE"),
        (DbObjectType.Function, "FUNCTION"),
        (DbObjectType.Package, "PACKAGE"),
        (DbObjectType.PackageBody, "PACKAGE BODY"),
        (DbObjectType.Sequence, "SEQUENCE"),
        (DbObjectType.Synonym, "SYNONYM"),
        (DbObjectType.Trigger, "TRIGGER"),
        (DbObjectType.Index, "INDEX"),
        (DbObjectType.Type, "TYPE"),
        (DbObjectType.DatabaseLink, "DATABASE LINK")
    };

    /// <summary>
    /// Linear scan; returns null for an enum value that is not listed.
    /// </summary>
    public static string? OracleName(DbObjectType type)
    {
        foreach ((DbObjectType t, string name) in TypeNames)
        {
            if (t == type)
            {
                return name;
            }
        }

        return null;
    }

    /// <summary>
    /// Exact, case-sensitive match. A null or unlisted OBJECT_TYPE gives null, which makes MapRow
    /// drop the row.
    /// </summary>
    public static DbObjectType? TypeOf(string? oracleName)
    {
        if (oracleName is null)
        {
            return null;
        }

        foreach ((DbObjectType t, string name) in TypeNames)
        {
            if (string.Equals(name, oracleName, System.StringComparison.Ordinal))
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for a row without a name, with an unlisted type, or with no schema; callers
    /// skip such rows.
    /// </summary>
    private static CatalogObject? MapRow(DataRow row, string? schema)
    {
        string? name = Text(row, "OBJECT_NAME");
        DbObjectType? type = TypeOf(Text(row, "OBJECT_TYPE"));
        if (string.IsNullOrEmpty(name) || type is null || string.IsNullOrEmpty(schema))
        {
            return null;
        }

        // A row without a SEEN_IN value counts as seen in both views. Any letter other than the
        // three known ones maps to Unknown. A detail-only row has no status or DDL time, so it is
        // partial.
        string seenIn = Text(row, "SEEN_IN") ?? SeenBoth;
        // An objects-only database link is NameOnly, while other objects-only rows are Partial.
        CatalogInfoLevel level = seenIn switch
        {
            SeenBoth => CatalogInfoLevel.Complete,
            SeenDetailOnly => CatalogInfoLevel.Partial,
            SeenObjectsOnly => type == DbObjectType.DatabaseLink ? CatalogInfoLevel.NameOnly : CatalogInfoLevel.Partial,
            _ => CatalogInfoLevel.Unknown
        };

        DateTime? ddl = null;
        // Only a DateTime value is taken; a missing column, DBNull or any other type leaves the
        // time null.
        if (row.Table.Columns.Contains("LAST_DDL_TIME") && row["LAST_DDL_TIME"] is DateTime t)
        {
            ddl = t;
        }

        return new CatalogObject(new DbObject(new ObjectName(schema!, name!), type.Value, ddl, Text(row, "STATUS")), level);
    }

    /// <summary>
    /// Orders by enum type value, then by ordinal object name.
    /// </summary>
    private static int CompareInSchema(CatalogObject a, CatalogObject b)
    {
        int byType = a.Object.Type.CompareTo(b.Object.Type);
        return byType != 0 ? byType : string.CompareOrdinal(a.Object.Name.Name, b.Object.Name.Name);
    }

    /// <summary>
    /// Orders by schema, then name, then enum type, all ordinal for text.
    /// </summary>
    private static int CompareAcrossSchemas(CatalogObject a, CatalogObject b)
    {
        int bySchema = string.CompareOrdinal(a.Object.Name.Schema, b.Object.Name.Schema);
        if (bySchema != 0)
        {
            return bySchema;
        }

        int byName = string.CompareOrdinal(a.Object.Name.Name, b.Object.Name.Name);
        return byName != 0 ? byName : a.Object.Type.CompareTo(b.Object.Type);
    }

    private static string InList(IEnumerable<DbObjectType> types)
        => string.Join(", ", types.Select(t => Quote(OracleName(t)!)));

    /// <summary>
    /// Doubles embedded single quotes so the constant stays one SQL literal, e.g. O'X becomes
    /// 'O''X'.
    /// </summary>
    private static string Quote(string constant) => "'" + constant.Replace("'", "''", System.StringComparison.Ordinal) + "'";

    /// <summary>
    /// Ordinal and case-sensitive, so only the exact uppercase PUBLIC matches.
    /// </summary>
    private static bool IsPublic(string? name) => string.Equals(name, PublicSchema, System.StringComparison.Ordinal);

    private static Dictionary<string, object?> NoParameters() => new();

    /// <summary>
    /// Builds an InvalidRequest failure without touching the session.
    /// </summary>
    private static QueryOutcome<T> Refuse<T>(string why)
        => QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.InvalidRequest, null, why));

    /// <summary>
    /// Returns null for a missing column, a null or DBNull value, or text that converts to empty,
    /// so callers test one case for every absent value.
    /// </summary>
    private static string? Text(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        object value = row[column];
        if (value is null || value == System.DBNull.Value)
        {
            return null;
        }

        string text = System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Reads the first row only; no rows, a missing column or a null value all give 0.
    /// </summary>
    private static int FirstNumber(DataTable rows, string column)
    {
        if (rows.Rows.Count == 0 || !rows.Columns.Contains(column))
        {
            return 0;
        }

        object value = rows.Rows[0][column];
        return value is null || value == System.DBNull.Value
            ? 0
            : System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
}
