/*
 * Compares the schema objects visible to two Oracle sessions and returns one sorted list of
 * differences. Tables are compared column by column from ALL_TAB_COLUMNS of each session's current
 * schema, and yield CREATE TABLE text plus ALTER lines. Views, procedures, functions, packages and
 * indexes are compared by name only. Every step appends into one shared list, and a failed query
 * throws through QueryFailureGuard.RequireTable instead of counting as an empty side. Cancellation
 * checks end the loops early and keep the items already added.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Compare;

/// <summary>
/// 두 Oracle 접속 간 스키마 객체(TABLE/VIEW/PROCEDURE/FUNCTION/PACKAGE/INDEX) diff 의 기본 구현.
/// 차이 판단은 규칙 기반이다.
/// </summary>
public class SchemaCompareService : ISchemaCompareService
{
    /// <summary>
    /// Runs the steps one after another, each awaited before the next, so the two sessions are
    /// never queried concurrently by this method.
    /// </summary>
    public async Task<IReadOnlyList<SchemaDiffItem>> CompareAsync(
        IOracleSession source,
        IOracleSession target,
        CancellationToken ct = default)
    {
        // Shared accumulator filled by every step; the final sort makes the output order
        // independent of the hash-set iteration order used while filling it.
        var result = new List<SchemaDiffItem>();

        await CompareTablesAsync(source, target, result, ct);
        await CompareDdlObjectsAsync(source, target, "VIEW", result, ct);
        await CompareDdlObjectsAsync(source, target, "PROCEDURE", result, ct);
        await CompareDdlObjectsAsync(source, target, "FUNCTION", result, ct);
        await CompareDdlObjectsAsync(source, target, "PACKAGE", result, ct);
        await CompareIndexesAsync(source, target, result, ct);

        // 결정적 순서: Kind → ObjectType → ObjectName
        return result
            .OrderBy(d => d.Kind)
            .ThenBy(d => d.ObjectType)
            .ThenBy(d => d.ObjectName)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// A table counts as present on a side when that side's column query returned at least one row
    /// for it.
    /// </summary>
    private async Task CompareTablesAsync(
        IOracleSession src, IOracleSession tgt,
        List<SchemaDiffItem> result, CancellationToken ct)
    {
        var srcCols = await GetTableColumnsAsync(src, ct);
        var tgtCols = await GetTableColumnsAsync(tgt, ct);

        // Both dictionaries and this union ignore case, so "EMP" and "emp" are one table.
        var allTables = srcCols.Keys.Union(tgtCols.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var tableName in allTables)
        {
            // Breaking here keeps the items already added, and CompareAsync still returns them
            // sorted.
            if (ct.IsCancellationRequested) break;

            bool inSrc = srcCols.ContainsKey(tableName);
            bool inTgt = tgtCols.ContainsKey(tableName);

            if (inSrc && !inTgt)
            {
                // Source-only tables carry the source DDL and a script text whose first line is a
                // SQL comment, followed by DROP TABLE.
                result.Add(new SchemaDiffItem(
                    "TABLE", tableName, DiffKind.Removed,
                    BuildCreateTableDdl(tableName, srcCols[tableName]),
                    null,
                    $"-- Source에만 존재 (Target에 없음)\nDROP TABLE {tableName}; -- 주의: 필요 시 Target에 생성"));
            }
            else if (!inSrc && inTgt)
            {
                // Target-only tables use the same generated target DDL as both the target text and
                // the script.
                result.Add(new SchemaDiffItem(
                    "TABLE", tableName, DiffKind.Added,
                    null,
                    BuildCreateTableDdl(tableName, tgtCols[tableName]),
                    BuildCreateTableDdl(tableName, tgtCols[tableName])));
            }
            else // both
            {
                // Only a non-empty delta produces an item, and the delta looks at column presence
                // and TypeSpec alone, so a change in nullability or default yields no Modified
                // entry.
                var delta = CompareColumns(tableName, srcCols[tableName], tgtCols[tableName]);
                if (delta.Any())
                {
                    result.Add(new SchemaDiffItem(
                        "TABLE", tableName, DiffKind.Modified,
                        BuildCreateTableDdl(tableName, srcCols[tableName]),
                        BuildCreateTableDdl(tableName, tgtCols[tableName]),
                        string.Join("\n", delta)));
                }
            }
        }
    }

    /// <summary>
    /// Reports only Added and Removed; an object present on both sides is never reported here.
    /// </summary>
    private async Task CompareDdlObjectsAsync(
        IOracleSession src, IOracleSession tgt,
        string objType, List<SchemaDiffItem> result, CancellationToken ct)
    {
        const string sql = "SELECT OBJECT_NAME FROM ALL_OBJECTS WHERE OBJECT_TYPE = :objType ORDER BY OBJECT_NAME";
        // The key "objType" binds the :objType placeholder in the query.
        var qp = new Dictionary<string, object?> { ["objType"] = objType };

        // After either query, a requested cancellation returns before anything is added for this
        // object type.
        var srcRes = await src.ExecuteAsync(sql, qp, ct);
        if (ct.IsCancellationRequested) return;
        var tgtRes = await tgt.ExecuteAsync(sql, qp, ct);
        if (ct.IsCancellationRequested) return;

        var srcSet = ToSet(srcRes, $"Source 쪽 {objType} 목록(ALL_OBJECTS)");
        var tgtSet = ToSet(tgtRes, $"Target 쪽 {objType} 목록(ALL_OBJECTS)");

        foreach (var name in srcSet.Union(tgtSet))
        {
            if (ct.IsCancellationRequested) break;
            bool inSrc = srcSet.Contains(name);
            bool inTgt = tgtSet.Contains(name);

            if (inSrc && !inTgt)
                result.Add(new SchemaDiffItem(objType, name, DiffKind.Removed));
            else if (!inSrc && inTgt)
                result.Add(new SchemaDiffItem(objType, name, DiffKind.Added));
        }
    }

    /// <summary>
    /// Indexes are matched by INDEX_NAME alone, so the same name on a different table counts as
    /// equal.
    /// </summary>
    private async Task CompareIndexesAsync(
        IOracleSession src, IOracleSession tgt,
        List<SchemaDiffItem> result, CancellationToken ct)
    {
        const string sql = "SELECT INDEX_NAME, TABLE_NAME, UNIQUENESS FROM ALL_INDEXES ORDER BY INDEX_NAME";

        var srcRes = await src.ExecuteAsync(sql, ct);
        if (ct.IsCancellationRequested) return;
        var tgtRes = await tgt.ExecuteAsync(sql, ct);
        if (ct.IsCancellationRequested) return;

        var srcSet = ToSet(srcRes, "Source 쪽 인덱스 목록(ALL_INDEXES)", "INDEX_NAME");
        var tgtSet = ToSet(tgtRes, "Target 쪽 인덱스 목록(ALL_INDEXES)", "INDEX_NAME");

        foreach (var name in srcSet.Union(tgtSet))
        {
            if (ct.IsCancellationRequested) break;
            bool inSrc = srcSet.Contains(name);
            bool inTgt = tgtSet.Contains(name);

            if (inSrc && !inTgt)
                result.Add(new SchemaDiffItem("INDEX", name, DiffKind.Removed));
            else if (!inSrc && inTgt)
                result.Add(new SchemaDiffItem("INDEX", name, DiffKind.Added));
        }
    }

    // ── 컬럼 정보 수집 ──────────────────────────────────────────────────
       private async Task<Dictionary<string, List<ColumnDef>>> GetTableColumnsAsync(
        IOracleSession session, CancellationToken ct)
    {
        // ORDER BY COLUMN_ID keeps each table's list in declared column order, which the generated
        // CREATE TABLE text follows.
        const string sql = "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE, DATA_DEFAULT FROM ALL_TAB_COLUMNS WHERE OWNER = SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA') ORDER BY TABLE_NAME, COLUMN_ID";
        // 실패를 '빈 컬럼셋'으로 삼키면(`?? ""`) 양쪽이 다 비어 구조 해금(=DDL 스크립트 생성) 같은
        // 가드를 속일 수 있다. 실패하면 명시적으로 던져 상류가 처리/표시하게 한다.
        DataTable dt = QueryFailureGuard.RequireTable(await session.ExecuteAsync(sql, ct), "스키마 비교용 컬럼 목록(ALL_TAB_COLUMNS)");

        // Maps table name to its columns, ignoring case, matching the keys used by
        // CompareTablesAsync.
        var result = new Dictionary<string, List<ColumnDef>>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in dt.Rows)
        {
            string table = row["TABLE_NAME"]?.ToString() ?? "";
            if (!result.ContainsKey(table))
                result[table] = new List<ColumnDef>();

            // SQL NULL arrives as DBNull, whose ToString is empty, so a NULL precision or scale
            // becomes "" and TypeSpec treats it as absent.
            result[table].Add(new ColumnDef(
                Name: row["COLUMN_NAME"]?.ToString() ?? "",
                DataType: row["DATA_TYPE"]?.ToString() ?? "",
                DataLength: row["DATA_LENGTH"]?.ToString() ?? "",
                Nullable: row["NULLABLE"]?.ToString() ?? "Y",
                Default: row["DATA_DEFAULT"]?.ToString() ?? "")
            {
                Precision = row["DATA_PRECISION"]?.ToString() ?? "",
                Scale = row["DATA_SCALE"]?.ToString() ?? ""
            });
        }
        return result;
    }

    /// <summary>
    /// 컬럼 단위 delta 스크립트(ALTER) 생성.
    /// 추가/삭제/타입 변경을 다룬다. 타입 동일 판단은 TypeSpec 기준.
    /// </summary>
    private static List<string> CompareColumns(
        string tableName, List<ColumnDef> srcCols, List<ColumnDef> tgtCols)
    {
        var script = new List<string>();
        // ToDictionary throws if two columns of one table have names equal ignoring case.
        var srcMap = srcCols.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var tgtMap = tgtCols.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        // Added in target
        foreach (var tgtCol in tgtCols.Where(c => !srcMap.ContainsKey(c.Name)))
            script.Add($"ALTER TABLE {tableName} ADD ({tgtCol.Name} {tgtCol.TypeSpec});");

        // Removed in target
        foreach (var srcCol in srcCols.Where(c => !tgtMap.ContainsKey(c.Name)))
            script.Add($"ALTER TABLE {tableName} DROP COLUMN {srcCol.Name};");

        // Modified
        foreach (var tgtCol in tgtCols.Where(c => srcMap.ContainsKey(c.Name)))
        {
            // Script order is all ADD lines, then all DROP COLUMN lines, then all MODIFY lines.
            var srcCol = srcMap[tgtCol.Name];
            // Example: source VARCHAR2 length 50 and target length 100 give "VARCHAR2(50)" against
            // "VARCHAR2(100)", so a MODIFY line with VARCHAR2(100) is added.
            if (srcCol.TypeSpec != tgtCol.TypeSpec)
            {
                script.Add($"ALTER TABLE {tableName} MODIFY ({tgtCol.Name} {tgtCol.TypeSpec});");
            }
        }

        return script;
    }

    private static string BuildCreateTableDdl(string tableName, List<ColumnDef> cols)
    {
        // Example: Name "ID", NUMBER precision 10 scale 0, Nullable "N", default "0" gives "    ID NUMBER(10)
        // NOT NULL DEFAULT 0".
        var colDefs = cols.Select(c =>
            $"    {c.Name} {c.TypeSpec}{(c.Nullable == "N" ? " NOT NULL" : "")}{(string.IsNullOrEmpty(c.Default) ? "" : " DEFAULT " + c.Default)}");
        // Columns are joined with ",\n", so each sits on its own indented line with no trailing
        // comma before the closing parenthesis.
        return $"CREATE TABLE {tableName} (\n{string.Join(",\n", colDefs)}\n);";
    }

    /// <summary>
    /// 컬럼 정의. TypeSpec 은 DDL 에 쓰는 타입 표기.
    /// </summary>
    private record ColumnDef(
        string Name, string DataType, string DataLength,
        string Nullable, string Default)
    {
        /// <summary>
        /// Set through the initializer rather than the constructor, and both default to "" when not
        /// given.
        /// </summary>
        public string Precision { get; init; } = "";
        public string Scale { get; init; } = "";

        /// <summary>
        /// Examples: NUMBER with precision 10 and scale 2 gives NUMBER(10,2); precision 10 with
        /// scale 0 gives NUMBER(10); no precision with scale 0 gives NUMBER(*,0); VARCHAR2 with
        /// length 30 gives VARCHAR2(30); DATE stays DATE.
        /// </summary>
        public string TypeSpec => DataType switch
        {
            "NUMBER" when Precision != "" => Scale is "" or "0" ? $"NUMBER({Precision})" : $"NUMBER({Precision},{Scale})",
            "NUMBER" when Scale != "" => $"NUMBER(*,{Scale})",
            "NUMBER" => "NUMBER",
            "VARCHAR2" or "NVARCHAR2" or "CHAR" => $"{DataType}({DataLength})",
            _ => DataType
        };
    }

    /// <summary>단일 컬럼 쿼리 결과(NULL/빈 문자열 제외)를 대소문자 무시 집합으로.</summary>
    private static HashSet<string> ToSet(QueryResult res, string what, string colName = "OBJECT_NAME")
        => QueryFailureGuard.RequireTable(res, what).Rows.Cast<DataRow>()
            .Select(r => r[colName]?.ToString() ?? "")
            .Where(s => !string.IsNullOrEmpty(s))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
