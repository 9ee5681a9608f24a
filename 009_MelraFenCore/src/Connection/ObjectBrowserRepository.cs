/*
 * Reads Oracle data-dictionary views (ALL_OBJECTS, ALL_TAB_COLUMNS, ALL_INDEXES, ALL_SYNONYMS and
 * others) through one injected session and turns the rows into model objects, string lists or raw
 * DataTables for an object browser. Most public lookups come in two forms: a lenient form that
 * runs the name through SplitQualified and OwnerFilter, so a blank owner means the login account
 * (Oracle's USER), and an Exact form that rejects a blank owner. Both forms build a fresh
 * parameter dictionary plus an AND clause, and then hand them to a shared Core method that adds
 * its own binds and inlines the clause into the SQL. Failures either throw OracleQueryException
 * through QueryAsync or come back as a classified QueryOutcome failure, depending on the method.
 */
using MelraFen.Abstractions;
using System.Data;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection
{
    /// <summary>DB 오브젝트(스키마/테이블/뷰/PL-SQL 등) 조회 리포지토리.</summary>
    public class ObjectBrowserRepository : IObjectRepository
    {
        /// <summary>
        /// Every query in this class runs through this session. The class holds no other per-call
        /// state, so its instance methods share nothing except this field.
        /// </summary>
        private readonly IOracleSession _session;

        public ObjectBrowserRepository(IOracleSession session)
        {
            // The session is stored exactly as it was passed in.
            _session = session;
        }

        /// <summary>지정한 타입·소유자의 오브젝트 목록을 반환합니다.</summary>
        public async Task<List<OracleObject>> GetObjectsAsync(
            OracleObjectType type,
            string? owner = null,
            CancellationToken ct = default)
        {
            // The owner filter is built before the type branch, so both the DB link query and the
            // ALL_OBJECTS query restrict rows the same way: by the given owner, or by USER when no
            // owner is given.
            var (filter, ps) = OwnerFilter(owner);

            // DB Link는 전용 뷰(ALL_DB_LINKS)로 조회한다.
            if (type == OracleObjectType.DBLink)
            {
                // ALL_DB_LINKS has no OBJECT_TYPE column, so "WHERE 1 = 1" gives the owner clause,
                // which always starts with AND, something to attach to. STATUS is a constant so
                // the rows fit the same model as other objects.
                var linkSql = $"""
                    SELECT OWNER, DB_LINK AS OBJECT_NAME, 'VALID' AS STATUS
                    FROM ALL_DB_LINKS
                    WHERE 1 = 1
                    {filter}
                    ORDER BY DB_LINK
                    """;
                // Only the owner bind is used here. :objType is not added because this SQL does
                // not reference it.
                var linkTable = await QueryAsync(linkSql, ps, ct);
                // LastModified is left unset for links because this query selects no DDL time.
                return linkTable.Rows.Cast<DataRow>()
                    .Select(r => new OracleObject
                    {
                        Owner = r["OWNER"].ToString() ?? "",
                        Name = r["OBJECT_NAME"].ToString() ?? "",
                        Type = OracleObjectType.DBLink,
                        Status = r["STATUS"].ToString() ?? "",
                    })
                    .ToList();
            }

            // objType is bound into the dictionary returned by OwnerFilter. Each call creates its
            // own dictionary, so adding to it here touches no other call.
            ps["objType"] = TypeToString(type);

            // The filter is text from OwnerFilter that names a fixed column and binds the owner
            // value, so only the :owner parameter carries user input.
            var sql = $"""
                SELECT OWNER, OBJECT_NAME, OBJECT_TYPE, LAST_DDL_TIME, STATUS
                FROM ALL_OBJECTS
                WHERE OBJECT_TYPE = :objType
                {filter}
                ORDER BY OBJECT_NAME
                """;

            // QueryAsync throws on a failed query. An empty result gives an empty list.
            var table = await QueryAsync(sql, ps, ct);
            return table.Rows.Cast<DataRow>()
                .Select(r => new OracleObject
                {
                    Owner = r["OWNER"].ToString() ?? "",
                    Name = r["OBJECT_NAME"].ToString() ?? "",
                    Type = type,
                    LastModified = r["LAST_DDL_TIME"] is DateTime dt ? dt : null,
                    Status = r["STATUS"].ToString() ?? "",
                })
                .ToList();
        }

        /// <summary>오브젝트의 DDL을 반환합니다. name이 스키마를 품은 형태·별도 owner는 그 스키마 것을 조회합니다.</summary>
        public async Task<string> GetDdlAsync(
            OracleObjectType type,
            string name,
            string? owner = null,
            CancellationToken ct = default)
        {
            // For example, name "hr.emp" with no owner gives eff "HR" and obj "EMP". If owner
            // "scott" is also given, it takes precedence and eff becomes "SCOTT".
            var (eff, obj) = SplitQualified(name, owner);
            return await DdlCoreAsync(type, obj, eff, ct);
        }

        /// <summary>스키마 판단이 끝난 결과 이름과 소유자를 그대로 받아 DDL을 반환한다.</summary>
        public async Task<string> GetDdlExactAsync(
            OracleObjectType type, string name, string owner, CancellationToken ct = default)
        {
            // The owner is checked before any SQL is built, so a blank owner throws
            // ArgumentException instead of falling back to the login account.
            RequireExact(name, owner);
            // Unlike the lenient path, the name and owner are passed through unchanged, without
            // trimming or uppercasing.
            return await DdlCoreAsync(type, name, owner, ct);
        }

        private async Task<string> DdlCoreAsync(
            OracleObjectType type, string objName, string? effOwner, CancellationToken ct)
        {
            // DBMS_METADATA spells some types differently from ALL_OBJECTS. For example,
            // PackageBody becomes "PACKAGE_BODY" here but "PACKAGE BODY" in TypeToString.
            var metadataType = MetadataTypeToString(type);
            // A null owner puts the USER keyword straight into the SQL, and in that case no :owner
            // bind is added.
            var ownerExpr = effOwner != null ? ":owner" : "USER";

            var sql = $"SELECT DBMS_METADATA.GET_DDL(:objType, :objName, {ownerExpr}) AS DDL FROM DUAL";
            var ps = new Dictionary<string, object?> { ["objType"] = metadataType, ["objName"] = objName };
            // The owner is bound only when the SQL contains :owner, so the bind list always
            // matches the placeholders in the statement.
            if (effOwner != null) ps["owner"] = effOwner;
            var table = await QueryAsync(sql, ps, ct);

            // Zero rows give an empty string. A DBNull DDL value also becomes "" through ToString.
            return table.Rows.Count > 0
                ? table.Rows[0]["DDL"].ToString() ?? ""
                : "";
        }

        /// <summary>테이블의 컬럼 목록을 반환합니다. tableName이 스키마를 품은 형태·별도 owner는 그 스키마 것을 조회합니다.</summary>
        public async Task<List<ColumnInfo>> GetColumnsAsync(
            string tableName,
            string? owner = null,
            CancellationToken ct = default)
        {
            // The table name is split and normalized first, so "hr.emp" queries table EMP in
            // schema HR.
            var (eff, tbl) = SplitQualified(tableName, owner);
            // ALL_TAB_COLUMNS uses the column name OWNER for the schema, which is also
            // OwnerFilter's default column.
            var (ownerFilter, ps) = OwnerFilter(eff, "OWNER");
            return await ColumnsCoreAsync(tbl, ownerFilter, ps, ct);
        }

        /// <summary>스키마 판단이 끝난 결과 이름과 소유자를 그대로 받아 컬럼을 조회한다.</summary>
        public async Task<List<ColumnInfo>> GetColumnsExactAsync(
            string tableName, string owner, CancellationToken ct = default)
        {
            // The Exact filter binds the owner verbatim and throws if it is blank.
            var (ownerFilter, ps) = ExactOwnerFilter(tableName, owner);
            return await ColumnsCoreAsync(tableName, ownerFilter, ps, ct);
        }

        private async Task<List<ColumnInfo>> ColumnsCoreAsync(
            string tbl, string ownerFilter, Dictionary<string, object?> ps, CancellationToken ct)
        {
            // ps is the caller's dictionary, which already holds the owner bind when one is
            // needed. The table bind is added to it here.
            ps["tableName"] = tbl;

            // ORDER BY COLUMN_ID returns columns in their defined table order.
            var sql = $"""
                SELECT COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE,
                       NULLABLE, DATA_DEFAULT, COLUMN_ID
                FROM ALL_TAB_COLUMNS
                WHERE TABLE_NAME = :tableName
                {ownerFilter}
                ORDER BY COLUMN_ID
                """;

            var table = await QueryAsync(sql, ps, ct);
            return table.Rows.Cast<DataRow>()
                .Select(r => new ColumnInfo
                {
                    ColumnName = r["COLUMN_NAME"].ToString() ?? "",
                    DataType = r["DATA_TYPE"].ToString() ?? "",
                    DataLength = r["DATA_LENGTH"] is decimal l ? (int)l : null,
                    DataPrecision = r["DATA_PRECISION"] is decimal p ? (int)p : null,
                    DataScale = r["DATA_SCALE"] is decimal s ? (int)s : null,
                    Nullable = r["NULLABLE"].ToString() == "Y",
                    DefaultValue = r["DATA_DEFAULT"]?.ToString()?.Trim(),
                    ColumnId = r["COLUMN_ID"] is decimal c ? (int)c : 0,
                })
                .ToList();
        }

        /// <summary>테이블의 인덱스 목록을 반환합니다. tableName이 스키마를 품은 형태·별도 owner는 그 스키마 것을 조회합니다.</summary>
        public async Task<DataTable> GetIndexesAsync(
            string tableName,
            string? owner = null,
            CancellationToken ct = default)
        {
            var (eff, tbl) = SplitQualified(tableName, owner);
            // In this query the owner filter is applied to the table owner (i.TABLE_OWNER), not
            // the index owner, so an index stored in another schema still appears for the table.
            var (ownerFilter, ps) = OwnerFilter(eff, "i.TABLE_OWNER");
            return await IndexesCoreAsync(tbl, ownerFilter, ps, ct);
        }

        /// <summary>스키마 판단이 끝난 결과 이름과 소유자를 그대로 받아 인덱스를 조회한다.</summary>
        public async Task<DataTable> GetIndexesExactAsync(
            string tableName, string owner, CancellationToken ct = default)
        {
            // The Exact form uses the same i.TABLE_OWNER column, with the owner bound verbatim.
            var (ownerFilter, ps) = ExactOwnerFilter(tableName, owner, "i.TABLE_OWNER");
            return await IndexesCoreAsync(tableName, ownerFilter, ps, ct);
        }

        private async Task<DataTable> IndexesCoreAsync(
            string tbl, string ownerFilter, Dictionary<string, object?> ps, CancellationToken ct)
        {
            ps["tableName"] = tbl;

            // The join matches on index owner, table name and table owner as well as index name,
            // so same-named indexes in different schemas do not mix their columns. LISTAGG joins
            // each index's columns in position order: an index on (A, B) gives COLUMNS "A, B".
            var sql = $"""
                SELECT i.INDEX_NAME,
                       i.UNIQUENESS,
                       i.STATUS,
                       i.INDEX_TYPE,
                       LISTAGG(ic.COLUMN_NAME, ', ')
                         WITHIN GROUP (ORDER BY ic.COLUMN_POSITION) AS COLUMNS
                FROM ALL_INDEXES i
                JOIN ALL_IND_COLUMNS ic
                  ON ic.INDEX_NAME  = i.INDEX_NAME
                 AND ic.INDEX_OWNER = i.OWNER
                 AND ic.TABLE_NAME  = i.TABLE_NAME
                 AND ic.TABLE_OWNER = i.TABLE_OWNER
                WHERE i.TABLE_NAME = :tableName
                {ownerFilter}
                GROUP BY i.INDEX_NAME, i.UNIQUENESS, i.STATUS, i.INDEX_TYPE
                ORDER BY i.INDEX_NAME
                """;

            // The raw DataTable is returned with no mapping.
            return await QueryAsync(sql, ps, ct);
        }

        /// <summary>테이블에 정의된 트리거 목록을 반환합니다. tableName이 스키마를 품은 형태·별도 owner는 그 스키마 것을 조회합니다.</summary>
        public async Task<DataTable> GetTriggersAsync(
            string tableName,
            string? owner = null,
            CancellationToken ct = default)
        {
            var (eff, tbl) = SplitQualified(tableName, owner);
            // ALL_TRIGGERS is filtered on TABLE_OWNER, the owner of the table the trigger fires
            // on.
            var (ownerFilter, ps) = OwnerFilter(eff, "TABLE_OWNER");
            return await TriggersCoreAsync(tbl, ownerFilter, ps, ct);
        }

        /// <summary>스키마 판단이 끝난 결과 이름과 소유자를 그대로 받아 트리거를 조회한다.</summary>
        public async Task<DataTable> GetTriggersExactAsync(
            string tableName, string owner, CancellationToken ct = default)
        {
            // Same check and verbatim owner bind as the other Exact lookups.
            var (ownerFilter, ps) = ExactOwnerFilter(tableName, owner, "TABLE_OWNER");
            return await TriggersCoreAsync(tableName, ownerFilter, ps, ct);
        }

        private async Task<DataTable> TriggersCoreAsync(
            string tbl, string ownerFilter, Dictionary<string, object?> ps, CancellationToken ct)
        {
            ps["tableName"] = tbl;

            // Rows are sorted by trigger name, and the DataTable is returned unchanged.
            var sql = $"""
                SELECT TRIGGER_NAME,
                       TRIGGER_TYPE,
                       TRIGGERING_EVENT,
                       STATUS,
                       ACTION_TYPE
                FROM ALL_TRIGGERS
                WHERE TABLE_NAME = :tableName
                {ownerFilter}
                ORDER BY TRIGGER_NAME
                """;

            return await QueryAsync(sql, ps, ct);
        }

        /// <summary>오브젝트의 메타 정보(Key-Value 2컬럼 DataTable)를 반환합니다.</summary>
        public async Task<DataTable> GetMetaAsync(
            OracleObjectType type,
            string name,
            string? owner = null,
            CancellationToken ct = default)
        {
            // The name and owner are normalized exactly as in GetDdlAsync.
            var (eff, obj) = SplitQualified(name, owner);
            var (ownerFilter, ps) = OwnerFilter(eff);
            // The object type uses the ALL_OBJECTS spelling, for example "PACKAGE BODY" with a
            // space.
            ps["objType"] = TypeToString(type);
            ps["objName"] = obj;

            // Six UNION ALL branches turn the single CTE row into key/value rows with the keys
            // OBJECT_NAME, OWNER, OBJECT_TYPE, STATUS, CREATED and LAST_DDL_TIME. Dates are
            // formatted as text so every value fits the single META_VALUE column. If no object
            // matches, the CTE is empty and so is the result.
            var sql = $"""
                WITH obj AS (
                    SELECT OBJECT_NAME, OWNER, OBJECT_TYPE, STATUS, CREATED, LAST_DDL_TIME
                    FROM ALL_OBJECTS
                    WHERE OBJECT_TYPE = :objType
                      AND OBJECT_NAME = :objName
                    {ownerFilter}
                )
                SELECT 'OBJECT_NAME'   AS META_KEY, OBJECT_NAME AS META_VALUE FROM obj
                UNION ALL
                SELECT 'OWNER',         OWNER       FROM obj
                UNION ALL
                SELECT 'OBJECT_TYPE',   OBJECT_TYPE FROM obj
                UNION ALL
                SELECT 'STATUS',        STATUS      FROM obj
                UNION ALL
                SELECT 'CREATED',       TO_CHAR(CREATED,       'YYYY-MM-DD HH24:MI:SS') FROM obj
                UNION ALL
                SELECT 'LAST_DDL_TIME', TO_CHAR(LAST_DDL_TIME, 'YYYY-MM-DD HH24:MI:SS') FROM obj
                """;

            return await QueryAsync(sql, ps, ct);
        }

        /// <summary>스키마(Owner) 이름 목록을 반환합니다.</summary>
        public async Task<List<string>> GetSchemasAsync(CancellationToken ct = default)
        {
            // No owner filter is applied, so every owner visible through ALL_OBJECTS is listed.
            const string sql = """
                SELECT DISTINCT OWNER
                FROM ALL_OBJECTS
                ORDER BY OWNER
                """;
            // An empty dictionary is passed because the statement has no bind variables.
            var table = await QueryAsync(sql, new Dictionary<string, object?>(), ct);

            // Null or DBNull owners become "" and are then dropped.
            return table.Rows.Cast<DataRow>()
                .Select(r => r["OWNER"].ToString() ?? "")
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
        }

        /// <summary>스키마 목록을 시스템(Oracle 자체) 여부와 함께 반환합니다.
        /// ALL_USERS.ORACLE_MAINTAINED가 존재하면 그것을 신뢰 원천으로 쓰고(PDB마다 다를 수 있는 이름표를 코드에 고정하지 않음),
        /// 조회가 실패하면 알려진 Oracle 관리 스키마 이름 집합으로 근사합니다.</summary>
        public async Task<List<SchemaEntry>> GetSchemaEntriesAsync(CancellationToken ct = default)
        {
            // ALL_USERS.ORACLE_MAINTAINED 우선. 조회가 실패하면(컬럼 없음 ORA-00904 류) 폴백한다.
            // 실제 객체가 있는 스키마만 대상으로 한다.
            const string primarySql = """
                SELECT u.USERNAME, u.ORACLE_MAINTAINED
                FROM ALL_USERS u
                WHERE EXISTS (SELECT 1 FROM ALL_OBJECTS o WHERE o.OWNER = u.USERNAME)
                ORDER BY u.USERNAME
                """;
            // This calls the session directly instead of QueryAsync, so a failed primary query
            // returns a result rather than throwing, and the fallback below can run.
            var primary = await _session.ExecuteAsync(primarySql, new Dictionary<string, object?>(), ct);
            if (primary.IsSuccess && primary.Data != null)
            {
                // ORACLE_MAINTAINED is system only when it equals "Y". DBNull gives "" and so
                // counts as non-system.
                return primary.Data.Rows.Cast<DataRow>()
                    .Select(r => new SchemaEntry(
                        r["USERNAME"].ToString() ?? "",
                        (r["ORACLE_MAINTAINED"].ToString() ?? "N") == "Y"))
                    .Where(s => s.Name.Length > 0)
                    .ToList();
            }

            // 폴백: ORACLE_MAINTAINED 없는 환경(근사). 이름표를 알려진 집합으로 대체.
            const string fallbackSql = "SELECT DISTINCT OWNER AS USERNAME FROM ALL_OBJECTS ORDER BY OWNER";
            // The fallback goes through QueryAsync, so if this query also fails, the exception
            // reaches the caller.
            var fallback = await QueryAsync(fallbackSql, new Dictionary<string, object?>(), ct);
            return fallback.Rows.Cast<DataRow>()
                .Select(r => r["USERNAME"].ToString() ?? "")
                .Where(n => n.Length > 0)
                .Select(n => new SchemaEntry(n, KnownOracleSchemas.Contains(n)))
                .ToList();
        }

        // Fallback only — GetSchemaEntriesAsync's primary path reads ALL_USERS.ORACLE_MAINTAINED first.
        private static readonly HashSet<string> KnownOracleSchemas = new(
            StringComparer.OrdinalIgnoreCase)
        {
            "SYS", "SYSTEM", "SYSBACKUP", "SYSDG", "SYSKM", "SYSRAC", "SYS$UMF", "XS$NULL",
            "OUTLN", "DBSNMP", "APPQOSSYS", "AUDSYS", "DIP", "ORACLE_OCM", "ANONYMOUS",
            "XDB", "CTXSYS", "MDSYS", "MDDATA", "ORDSYS", "ORDDATA", "ORDPLUGINS",
            "SI_INFORMTN_SCHEMA", "OLAPSYS", "WMSYS", "EXFSYS", "LBACSYS", "DVSYS", "DVF",
            "GSMADMIN_INTERNAL", "GSMCATUSER", "GSMUSER", "GGSYS", "DBSFWUSER", "OJVMSYS",
            "REMOTE_SCHEDULER_AGENT", "SPATIAL_CSW_ADMIN_USR", "SPATIAL_WFS_ADMIN_USR",
            "APEX_PUBLIC_USER", "FLOWS_FILES", "PDBADMIN", "PUBLIC",
        };

        /// <summary>오브젝트 요약(상태·생성일·최종수정일)을 반환합니다.</summary>
        public async Task<ObjectSummary?> GetObjectSummaryAsync(
            OracleObjectType type,
            string name,
            string? owner = null,
            CancellationToken ct = default)
        {
            // The name and owner are normalized the same way as in the other single-object
            // lookups.
            var (eff, obj) = SplitQualified(name, owner);
            var (ownerFilter, ps) = OwnerFilter(eff);
            ps["objName"] = obj;
            ps["objType"] = TypeToString(type);

            // ROWNUM = 1 returns at most one row, so if several rows match, only one is
            // summarized.
            var sql = $"""
                SELECT STATUS,
                       TO_CHAR(CREATED,       'YYYY-MM-DD')       AS CREATED,
                       TO_CHAR(LAST_DDL_TIME, 'YYYY-MM-DD HH24:MI') AS LAST_DDL
                FROM ALL_OBJECTS
                WHERE OBJECT_NAME = :objName
                  AND OBJECT_TYPE = :objType
                {ownerFilter}
                  AND ROWNUM = 1
                """;

            var table = await QueryAsync(sql, ps, ct);
            // Null means no object with that name, type and owner is visible. It is not an error.
            if (table.Rows.Count == 0) return null;

            var row = table.Rows[0];
            // CREATED is formatted as a date only and LAST_DDL down to the minute, both already as
            // strings.
            return new ObjectSummary(
                row["STATUS"]?.ToString() ?? "",
                row["CREATED"]?.ToString() ?? "",
                row["LAST_DDL"]?.ToString() ?? "");
        }

        /// <summary>테이블의 기본키(PK) 구성 컬럼 명을 POSITION(constraint 구성 위치) 순으로 반환합니다.
        /// 복합 PK의 컬럼 순서를 보존합니다. tableName이 스키마를 품은 형태·별도 owner는 그 스키마 것을 조회합니다.</summary>
        public async Task<List<string>> GetPrimaryKeyColumnsAsync(
            string tableName,
            string? owner = null,
            CancellationToken ct = default)
        {
            var (eff, tbl) = SplitQualified(tableName, owner);
            // The owner filter applies to the constraint owner (c.OWNER).
            var (ownerFilter, ps) = OwnerFilter(eff, "c.OWNER");
            return await PrimaryKeyColumnsCoreAsync(tbl, ownerFilter, ps, ct);
        }

        /// <summary>스키마 판단이 끝난 결과 이름과 소유자를 그대로 받아 기본키 구성 컬럼을 조회한다.</summary>
        public async Task<List<string>> GetPrimaryKeyColumnsExactAsync(
            string tableName, string owner, CancellationToken ct = default)
        {
            var (ownerFilter, ps) = ExactOwnerFilter(tableName, owner, "c.OWNER");
            return await PrimaryKeyColumnsCoreAsync(tableName, ownerFilter, ps, ct);
        }

        private async Task<List<string>> PrimaryKeyColumnsCoreAsync(
            string tbl, string ownerFilter, Dictionary<string, object?> ps, CancellationToken ct)
        {
            ps["tableName"] = tbl;

            // The join on both constraint name and owner keeps same-named constraints in other
            // schemas out. ORDER BY POSITION keeps a composite key's order: for a PK on (ORDER_ID,
            // LINE_NO), ORDER_ID comes first.
            var sql = $"""
                SELECT cc.COLUMN_NAME
                FROM ALL_CONS_COLUMNS cc
                JOIN ALL_CONSTRAINTS c
                  ON cc.CONSTRAINT_NAME = c.CONSTRAINT_NAME
                 AND cc.OWNER           = c.OWNER
                WHERE c.TABLE_NAME      = :tableName
                  AND c.CONSTRAINT_TYPE = 'P'
                {ownerFilter}
                ORDER BY cc.POSITION
                """;

            var table = await QueryAsync(sql, ps, ct);
            // A table with no primary key gives an empty list.
            return table.Rows.Cast<DataRow>()
                .Select(r => r["COLUMN_NAME"]?.ToString() ?? "")
                .ToList();
        }

        /// <summary>테이블의 컬럼 주석을 {COLUMN_NAME → COMMENTS}(대소문자 무시) 형태로 반환합니다.
        /// ALL_COL_COMMENTS 조회가 실패하면 예외를 던져 호출자가 주석 열을 감추지 못하도록 합니다.
        /// tableName이 스키마를 품은 형태·별도 owner는 그 스키마 것을 조회합니다.</summary>
        public async Task<Dictionary<string, string>> GetColumnCommentsAsync(
            string tableName,
            string? owner = null,
            CancellationToken ct = default)
        {
            var (eff, tbl) = SplitQualified(tableName, owner);
            // ALL_COL_COMMENTS uses OWNER, OwnerFilter's default column.
            var (ownerFilter, ps) = OwnerFilter(eff);

            // The SQL text is returned alongside the result so the exception below can carry the
            // statement that failed.
            var (result, sql) = await ExecuteColumnCommentsQueryAsync(tbl, ownerFilter, ps, ct);
            if (!result.IsSuccess)
            {
                throw new OracleQueryException(result.ErrorMessage ?? "알 수 없는 조회 오류입니다.", sql, result.ErrorCode);
            }

            // A successful result with null Data gives an empty dictionary.
            return ToCommentDictionary(result.Data ?? new DataTable());
        }

        /// <summary>스키마 판단이 끝난 결과 이름과 소유자를 그대로 받아 컬럼 주석을 조회한다.</summary>
        public async Task<Dictionary<string, string>> GetColumnCommentsExactAsync(
            string tableName, string owner, CancellationToken ct = default)
        {
            // The owner is bound verbatim. A blank owner throws before any query runs.
            var (ownerFilter, ps) = ExactOwnerFilter(tableName, owner);

            var (result, sql) = await ExecuteColumnCommentsQueryAsync(tableName, ownerFilter, ps, ct);
            if (!result.IsSuccess)
            {
                throw new OracleQueryException(result.ErrorMessage ?? "알 수 없는 조회 오류입니다.", sql, result.ErrorCode);
            }

            return ToCommentDictionary(result.Data ?? new DataTable());
        }

        /// <summary>컬럼 주석 조회의 DB 실패 분기표 — 던지지 않는다. 던지는 버전과 달리
        /// 실패 사유를 분류해 결과에 그대로 싣는다.</summary>
        public async Task<MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, string>>>
            GetColumnCommentsOutcomeAsync(
                string tableName, string? owner = null, CancellationToken ct = default)
        {
            var (eff, tbl) = SplitQualified(tableName, owner);
            var (ownerFilter, ps) = OwnerFilter(eff);

            // The SQL text is discarded because a failure is reported as a DbFailure, not an
            // exception.
            var (result, _) = await ExecuteColumnCommentsQueryAsync(tbl, ownerFilter, ps, ct);
            if (!result.IsSuccess)
            {
                // The classifier maps the provider error code to a failure category. That
                // category, the raw code and the message all go into the returned outcome.
                var cls = new Capabilities.Oracle.OracleErrorClassifier(); // 무상태 순수 함수군 — 필드로 둘 필요 없음
                return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, string>>
                    .Failed(new Diagnostics.DbFailure(
                        cls.Classify(result.ErrorCode), result.ErrorCode,
                        result.ErrorMessage ?? "알 수 없는 조회 오류입니다."));
            }

            return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, string>>
                .Ok(ToCommentDictionary(result.Data ?? new DataTable()));
        }

        /// <summary>
        /// All three column-comment methods share this query. It calls the session directly so each
        /// caller can choose between throwing and returning an outcome.
        /// </summary>
        private async Task<(QueryResult Result, string Sql)> ExecuteColumnCommentsQueryAsync(
            string tbl, string ownerFilter, Dictionary<string, object?> ps, CancellationToken ct)
        {
            ps["tableName"] = tbl;

            var sql = $"""
                SELECT COLUMN_NAME, COMMENTS
                FROM ALL_COL_COMMENTS
                WHERE TABLE_NAME = :tableName
                {ownerFilter}
                """;

            return (await _session.ExecuteAsync(sql, ps, ct), sql);
        }

        private static Dictionary<string, string> ToCommentDictionary(DataTable table)
        {
            var comments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in table.Rows)
            {
                // Keys ignore case. If a column name appears twice, the later row wins. Null or
                // DBNull comments become "".
                comments[r["COLUMN_NAME"]?.ToString() ?? ""] = r["COMMENTS"]?.ToString() ?? "";
            }

            return comments;
        }

        /// <summary>테이블 이름으로 소유자를 해석한다(ALL_TABLES). 반환은 대문자 테이블명 → 소유자 목록(Abstractions.QueryOutcome,
        /// IReadOnlyDictionary에 담아 컴포넌트 횡단 호출에서 가변 참조가 유출되지 않도록 한다).
        /// 같은 이름이 여러 스키마에 있으면(중복 주의) 모두 모은다 — 호출자가 연결 사용자 스키마를 우선해 고른다.</summary>
        public async Task<MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, IReadOnlyList<string>>>>
            ResolveTableOwnersAsync(IReadOnlyList<string> tableNames, CancellationToken ct = default)
        {
            var result = new Dictionary<string, IReadOnlyList<string>>(
                StringComparer.OrdinalIgnoreCase);
            // An empty input returns an empty success without a query, so the SQL never contains
            // an IN list with no items.
            if (tableNames.Count == 0)
                return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, IReadOnlyList<string>>>.Ok(result);

            var ps = new Dictionary<string, object?>();
            var nameParams = new List<string>();
            // Each name gets its own bind, tn0, tn1 and so on. For example, ["emp", "\"Dept\""]
            // binds :tn0 = 'EMP' and :tn1 = 'DEPT'.
            for (var i = 0; i < tableNames.Count; i++)
            {
                var paramName = $"tn{i}";
                ps[paramName] = tableNames[i].Trim().Trim('"').ToUpperInvariant();
                nameParams.Add($":{paramName}");
            }

            // Only placeholder names are placed into the SQL text. The table names themselves stay
            // in binds.
            var sql = $"""
                SELECT OWNER, TABLE_NAME
                FROM ALL_TABLES
                WHERE TABLE_NAME IN ({string.Join(",", nameParams)})
                """;
            var queryResult = await _session.ExecuteAsync(sql, ps, ct);
            if (!queryResult.IsSuccess)
            {
                var cls = new Capabilities.Oracle.OracleErrorClassifier(); // 무상태 순수 함수군 — 필드로 둘 필요 없음
                return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, IReadOnlyList<string>>>
                    .Failed(new Diagnostics.DbFailure(
                        cls.Classify(queryResult.ErrorCode), queryResult.ErrorCode,
                        queryResult.ErrorMessage ?? "알 수 없는 조회 오류입니다."));
            }
            // Names with no matching table in ALL_TABLES simply have no key in the result.
            var table = queryResult.Data ?? new DataTable();

            var acc = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in table.Rows)
            {
                var tn = r["TABLE_NAME"]?.ToString() ?? "";
                var owner = r["OWNER"]?.ToString() ?? "";
                if (!acc.TryGetValue(tn, out var c))
                    acc[tn] = c = new List<string>();
                // Owners are de-duplicated ignoring case, so each table lists each schema once.
                if (!c.Contains(owner, StringComparer.OrdinalIgnoreCase))
                    c.Add(owner);
            }

            // The lists are exposed as IReadOnlyList, and the new dictionary keeps
            // case-insensitive lookup.
            return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, IReadOnlyList<string>>>.Ok(
                acc.ToDictionary(
                    kv => kv.Key,
                    kv => (IReadOnlyList<string>)kv.Value,
                    StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>시노님 이름(대소문자 불문)을 실제 테이블로 풀기 위해 ALL_SYNONYMS에서
        /// 시노님 → (참조 테이블 소유자, 테이블명)을 반환한다. IReadOnlyDictionary 반환 계약과 QueryOutcome 이유는
        /// ResolveTableOwnersAsync와 동일하다. 개인 시노님과 PUBLIC 시노님이 함께 있으면 개인 시노님을 우선한다.</summary>
        public async Task<MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, (string? RefOwner, string RefTable)>>>
            ResolveSynonymsAsync(IReadOnlyList<string> synonymNames, CancellationToken ct = default)
        {
            var result = new Dictionary<string, (string? RefOwner, string RefTable)>(
                StringComparer.OrdinalIgnoreCase);
            // Same empty-input short cut as ResolveTableOwnersAsync.
            if (synonymNames.Count == 0)
                return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, (string? RefOwner, string RefTable)>>.Ok(result);

            var ps = new Dictionary<string, object?>();
            var nameParams = new List<string>();
            for (var i = 0; i < synonymNames.Count; i++)
            {
                var paramName = $"sn{i}";
                ps[paramName] = synonymNames[i].Trim().Trim('"').ToUpperInvariant();
                nameParams.Add($":{paramName}");
            }

            // Only synonyms owned by the login account or by PUBLIC are read. Other schemas'
            // private synonyms are ignored.
            var sql = $"""
                SELECT OWNER, SYNONYM_NAME, TABLE_OWNER, TABLE_NAME
                FROM ALL_SYNONYMS
                WHERE SYNONYM_NAME IN ({string.Join(",", nameParams)})
                  AND (OWNER = USER OR OWNER = 'PUBLIC')
                """;
            var queryResult = await _session.ExecuteAsync(sql, ps, ct);
            if (!queryResult.IsSuccess)
            {
                var cls = new Capabilities.Oracle.OracleErrorClassifier(); // 무상태 순수 함수군 — ResolveTableOwnersAsync와 동일
                return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, (string? RefOwner, string RefTable)>>
                    .Failed(new Diagnostics.DbFailure(
                        cls.Classify(queryResult.ErrorCode), queryResult.ErrorCode,
                        queryResult.ErrorMessage ?? "알 수 없는 조회 오류입니다."));
            }
            var table = queryResult.Data ?? new DataTable();

            var acc = new Dictionary<string, (string? RefOwner, string RefTable)>(StringComparer.OrdinalIgnoreCase);
            var fromOwn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in table.Rows)
            {
                var synName = r["SYNONYM_NAME"]?.ToString() ?? "";
                var owner = r["OWNER"]?.ToString() ?? "";
                var refOwner = r["TABLE_OWNER"]?.ToString();
                var refTable = r["TABLE_NAME"]?.ToString() ?? "";

                // A row is written unless the key already came from the account's own synonym and
                // this row is PUBLIC. For example, PUBLIC first and then own gives own. Own first
                // and then PUBLIC keeps own. Two PUBLIC rows: the later one wins.
                if (!acc.ContainsKey(synName) || !fromOwn.Contains(synName)
                    || !string.Equals(owner, "PUBLIC", StringComparison.OrdinalIgnoreCase))
                {
                    acc[synName] = (refOwner, refTable);
                    // Marking the key as own-sourced is what stops later PUBLIC rows from
                    // replacing it.
                    if (!string.Equals(owner, "PUBLIC", StringComparison.OrdinalIgnoreCase))
                        fromOwn.Add(synName);
                }
            }

            return MelraFen.Abstractions.QueryOutcome<IReadOnlyDictionary<string, (string? RefOwner, string RefTable)>>.Ok(acc);
        }

        /// <summary>오브젝트의 컴파일 오류 목록을 반환합니다(name에 스키마가 붙으면 그것을, 아니면 로그인 계정 것을 조회).</summary>
        public async Task<DataTable> GetCompileErrorsAsync(
            string name,
            OracleObjectType type,
            string? owner = null,
            CancellationToken ct = default)
        {
            var (eff, obj) = SplitQualified(name, owner);
            // With no owner and no schema prefix, errors for the login account's object are
            // returned.
            var (ownerFilter, ps) = OwnerFilter(eff);
            ps["objName"] = obj;
            ps["objType"] = TypeToString(type);

            // ALL_ERRORS.TYPE은 ALL_OBJECTS와 같은 오브젝트 유형 표기(TypeToString)로 거른다.
            var sql = $"""
                SELECT LINE,
                       POSITION,
                       TEXT         AS ERROR_TEXT,
                       ATTRIBUTE    AS SEVERITY
                FROM ALL_ERRORS
                WHERE NAME = :objName
                  AND TYPE = :objType
                {ownerFilter}
                ORDER BY SEQUENCE
                """;

            // Rows come back in SEQUENCE order, and the raw DataTable is returned.
            return await QueryAsync(sql, ps, ct);
        }

        private async Task<DataTable> QueryAsync(
            string sql,
            IReadOnlyDictionary<string, object?> parameters,
            CancellationToken ct)
        {
            // The shared path for most queries: a failed result becomes an OracleQueryException
            // that carries the message, the SQL and the error code.
            var result = await _session.ExecuteAsync(sql, parameters, ct);

            if (!result.IsSuccess)
            {
                throw new OracleQueryException(
                    result.ErrorMessage ?? "알 수 없는 조회 오류입니다.",
                    sql,
                    result.ErrorCode);
            }

            // A successful result with null Data gives an empty table, so callers can read Rows
            // without a null check.
            return result.Data ?? new DataTable();
        }

        // owner 미지정일 때 "현재 로그인 계정 것"은 AND OWNER = USER가 정확히 표현한다.
        private static (string Clause, Dictionary<string, object?> Ps) OwnerFilter(
            string? owner, string column = "OWNER")
        {
            // A new dictionary is created on every call. Callers add their own binds to it, so no
            // state is shared between calls.
            var ps = new Dictionary<string, object?>();

            // A blank owner produces a clause with no bind variable, so the dictionary stays
            // empty.
            if (string.IsNullOrWhiteSpace(owner))
                return ($"AND {column} = USER", ps);

            // For example, the owner " \"hr\" " is bound as "HR".
            ps["owner"] = owner.Trim().Trim('"').ToUpperInvariant();
            return ($"AND {column} = :owner", ps);
        }

        // 소유자 미지정은 계정 것으로 떨어뜨리지 않고 계약 위반으로 막는다.
        private static (string Clause, Dictionary<string, object?> Ps) ExactOwnerFilter(
            string name, string owner, string column = "OWNER")
        {
            // Validation runs before the filter is built, so a blank owner never produces a
            // clause.
            RequireExact(name, owner);

            return ($"AND {column} = :owner", new Dictionary<string, object?> { ["owner"] = owner });
        }

        private static void RequireExact(string name, string owner)
        {
            // The owner is checked before the name, so a call with both blank reports the owner.
            if (string.IsNullOrWhiteSpace(owner))
                throw new ArgumentException(
                    $"'{name}' 의 스키마를 모릅니다 — 접속 계정 것으로 떨어뜨리지 않으려고 조회하지 않았습니다.",
                    nameof(owner));
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("오브젝트 이름이 비어 있어 조회하지 않았습니다.", nameof(name));
        }

        /// <summary>식별자를 (소유자, 이름)으로 분해한다.
        /// rawName이 "SCHEMA.OBJECT"이고 owner 미지정이면 그 스키마로(명시적 스키마 판단),
        /// 아니면 owner를 쓰되 결정되지 않으면 null(로그인 계정 것).
        /// 두 값 모두 앞뒤 공백과 양끝 따옴표(")를 없애고 대문자로 바꾼다.</summary>
        public static (string? Owner, string Name) SplitQualified(string rawName, string? owner)
        {
            // A null rawName is treated as "", which gives an empty name and no schema.
            var n = (rawName ?? "").Trim();
            string? schema = null;
            var dot = n.IndexOf('.');
            // dot > 0 means a leading dot does not split the name. Only the first dot splits:
            // "a.b.c" gives schema "A" and name "B.C".
            if (dot > 0)
            {
                schema = n[..dot].Trim();
                n = n[(dot + 1)..].Trim();
            }

            // An explicit owner beats the schema prefix, so ("hr.emp", "scott") gives ("SCOTT",
            // "EMP").
            var eff = !string.IsNullOrWhiteSpace(owner) ? owner! : schema;

            // Quotes are trimmed only at each part's ends, and both parts are uppercased:
            // "\"hr\".\"emp\"" gives ("HR", "EMP").
            return (
                string.IsNullOrWhiteSpace(eff) ? null : eff.Trim().Trim('"').ToUpperInvariant(),
                n.Trim('"').ToUpperInvariant());
        }

        /// <summary>
        /// These are the OBJECT_TYPE spellings used in ALL_OBJECTS and ALL_ERRORS filters. Any enum
        /// value not listed maps to "TABLE".
        /// </summary>
        private static string TypeToString(OracleObjectType type) => type switch
        {
            OracleObjectType.Table => "TABLE",
            OracleObjectType.View => "VIEW",
            OracleObjectType.Procedure => "PROCEDURE",
            OracleObjectType.Function => "FUNCTION",
            OracleObjectType.Package => "PACKAGE",
            OracleObjectType.PackageBody => "PACKAGE BODY",
            OracleObjectType.Sequence => "SEQUENCE",
            OracleObjectType.Synonym => "SYNONYM",
            OracleObjectType.Trigger => "TRIGGER",
            OracleObjectType.Index => "INDEX",
            OracleObjectType.Type => "TYPE",
            OracleObjectType.DBLink => "DATABASE LINK",
            _ => "TABLE"
        };

        /// <summary>DBMS_METADATA.GET_DDL이 요구하는 오브젝트 종류 이름.
        /// PACKAGE BODY·DB LINK는 공백 대신 밑줄로 잇는다.</summary>
        private static string MetadataTypeToString(OracleObjectType type) => type switch
        {
            OracleObjectType.PackageBody => "PACKAGE_BODY",
            OracleObjectType.DBLink => "DB_LINK",
            _ => TypeToString(type)
        };
    }
}
