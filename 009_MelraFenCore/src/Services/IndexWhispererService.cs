/*
 * Reads a table's indexes from Oracle's dictionary views, flags never-used, UNUSABLE and
 * same-column indexes as recommendations, and switches on usage monitoring through DDL.
 * GetIndexesAsync runs one ALL_INDEXES query, one usage query and then one ALL_IND_COLUMNS query
 * per index. AnalyzeAsync builds its recommendations from that list. Every method runs on the
 * session passed to the call.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

/// <summary>
/// 인덱스 조회 서비스 구현체.
/// AnalyzeAsync: 인덱스 전체 조회 → 미사용/UNUSABLE/중복 인덱스 식별 → 삭제·재빌드 권고 생성
/// EnableMonitoring: ALTER INDEX ... MONITORING USAGE 실행
/// </summary>
public class IndexWhispererService : IIndexWhispererService
{
    private readonly IOracleSession _session;

    public IndexWhispererService(IOracleSession session) => _session = session;

    /// <summary>
    /// Returns indexes in INDEX_NAME order with columns in COLUMN_POSITION order. SizeMb is always
    /// null, and IsUnused comes from the usage map loaded once before the loop.
    /// </summary>
    public async Task<IReadOnlyList<IndexInfo>> GetIndexesAsync(
        string tableName, string owner, IOracleSession session,
        CancellationToken ct = default)
    {
        // 테이블·소유자는 식별자 검증 후 :파라미터로만 바인딩한다.
        SqlIdentifierGuard.ValidateQualified(tableName, 128);
        SqlIdentifierGuard.ValidateQualified(owner, 128);

        // Both names are upper-cased before binding. Unquoted Oracle identifiers are stored in
        // upper case, so a lower-case argument still matches.
        var result = await session.ExecuteAsync(
            "SELECT i.OWNER, i.INDEX_NAME, i.TABLE_NAME, i.INDEX_TYPE, i.STATUS, i.UNIQUENESS FROM ALL_INDEXES i WHERE i.TABLE_NAME = :tableName AND i.TABLE_OWNER = :owner ORDER BY i.INDEX_NAME",
            new Dictionary<string, object>
            {
                ["tableName"] = tableName.ToUpper(),
                ["owner"] = owner.ToUpper()
            },
            ct);
        var idxTable = QueryFailureGuard.RequireTable(result, $"{owner}.{tableName} 인덱스 목록(ALL_INDEXES)");

        // V$OBJECT_USAGE 에서 어떤 인덱스가 사용 모니터링 대상인지, 실제 사용됐는지 함께 조회(한 번만)
        var usage = await LoadIndexUsageAsync(session, ct);

        var indexes = new List<IndexInfo>();
        foreach (DataRow row in idxTable.Rows)
        {
            var indexName = row["INDEX_NAME"]?.ToString() ?? "";
            var indexOwner = row["OWNER"]?.ToString() ?? "";
            // One column query per index, run in index-name order, filtered by the index's owner
            // so a same-named index in another schema adds no columns.
            var colResult = await session.ExecuteAsync(
                "SELECT COLUMN_NAME FROM ALL_IND_COLUMNS WHERE INDEX_OWNER = :idxOwner AND INDEX_NAME = :idxName AND TABLE_NAME = :tableName ORDER BY COLUMN_POSITION",
                new Dictionary<string, object> { ["idxOwner"] = indexOwner, ["idxName"] = indexName, ["tableName"] = tableName.ToUpper() },
                ct);
            var colRows = QueryFailureGuard.RequireTable(colResult, $"인덱스 {indexName} 컬럼 구성(ALL_IND_COLUMNS)").Rows;
            // A null COLUMN_NAME becomes an empty string, so the list keeps one entry per returned
            // row.
            var cols = colRows.Cast<DataRow>().Select(r => r["COLUMN_NAME"]?.ToString() ?? "").ToList().AsReadOnly();

            // True only when the OWNER.INDEX_NAME key exists with MONITORING "YES" and USED "NO".
            // For example, HR.EMP_IX with ("YES","NO") is unused. An index absent from the map, or
            // with USED "YES", is not.
            var isUnused = usage.TryGetValue(indexOwner + "." + indexName, out var u) && u.Monitoring == "YES" && u.Used == "NO";

            indexes.Add(new IndexInfo(
                Owner: indexOwner,
                IndexName: indexName,
                TableName: row["TABLE_NAME"]?.ToString() ?? "",
                IndexType: row["INDEX_TYPE"]?.ToString() ?? "",
                Status: row["STATUS"]?.ToString() ?? "",
                Uniqueness: row["UNIQUENESS"]?.ToString() ?? "",
                Columns: cols,
                SizeMb: null,
                IsUnused: isUnused));
        }
        return indexes.AsReadOnly();
    }

    /// <summary>V$OBJECT_USAGE 에서 인덱스별 모니터링 대상 여부(MONITORING)·실제 사용(USED) 현황을 조회. 권한 부족·실패 시 빈 Map 반환.</summary>
    private static async Task<Dictionary<string, (string Monitoring, string Used)>> LoadIndexUsageAsync(
        IOracleSession session, CancellationToken ct)
    {
        // The case-insensitive comparer lets "hr.emp_ix" and "HR.EMP_IX" hit the same key.
        var map = new Dictionary<string, (string Monitoring, string Used)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // V$OBJECT_USAGE lists only the session user's own indexes, so each is keyed as
            // USER.INDEX_NAME.
            var usage = await session.ExecuteAsync("SELECT USER AS OWNER, INDEX_NAME, MONITORING, USED FROM V$OBJECT_USAGE", ct);
            // A failed or empty result yields an empty map, so every index then reports IsUnused
            // false.
            if (!usage.IsSuccess || usage.Data == null) return map;
            foreach (DataRow row in usage.Data.Rows)
            {
                var name = row["INDEX_NAME"]?.ToString();
                if (!string.IsNullOrEmpty(name))
                    map[row["OWNER"] + "." + name] = (row["MONITORING"]?.ToString() ?? "", row["USED"]?.ToString() ?? "");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { } // V$OBJECT_USAGE 미조회 권한·버전 차이 시 사용 현황(미사용 인덱스 식별)은 생략
        return map;
    }

    public async Task<IReadOnlyList<IndexRecommendation>> AnalyzeAsync(
        string tableName, string owner, IOracleSession session,
        CancellationToken ct = default)
    {
        // Recommendations are appended in three passes: unused drops, then UNUSABLE rebuilds, then
        // duplicate groups. One index can therefore appear in several entries.
        var indexes = await GetIndexesAsync(tableName, owner, session, ct);
        var recs = new List<IndexRecommendation>();

        // 미사용 인덱스 식별
        var unused = indexes.Where(i => i.IsUnused);
        foreach (var idx in unused)
        {
            // The DROP statement uses the index's own owner, not the owner argument.
            recs.Add(new IndexRecommendation(
                TableName: tableName,
                Description: $"{idx.IndexName}: 모니터링 중 사용 없음 — 삭제 검토",
                Kind: RecommendationKind.DropIfConfirmed,
                Sql: $"DROP INDEX {idx.Owner}.{idx.IndexName};"));
        }

        // UNUSABLE 인덱스 식별
        var unusable = indexes.Where(i => i.Status == "UNUSABLE");
        foreach (var idx in unusable)
        {
            recs.Add(new IndexRecommendation(
                TableName: tableName,
                Description: $"{idx.IndexName}: UNUSABLE 상태 — 재빌드 필요",
                Kind: RecommendationKind.Rebuild,
                Sql: $"ALTER INDEX {idx.Owner}.{idx.IndexName} REBUILD;"));
        }

        // 중복 인덱스 후보: 같은 컬럼 구성을 가진 인덱스 2개 이상 표시
        var dups = indexes.GroupBy(i => string.Join(",", i.Columns)).Where(g => g.Count() > 1);
        // The grouping key is the column names joined by commas, so order matters. Two indexes on
        // (DEPT_ID, HIRE_DATE) share "DEPT_ID,HIRE_DATE" and form one entry with no SQL. An index
        // on (HIRE_DATE, DEPT_ID) does not join them. Indexes with no listed columns all share the
        // empty key.
        foreach (var group in dups)
        {
            var names = string.Join(", ", group.Select(i => i.IndexName));
            recs.Add(new IndexRecommendation(
                TableName: tableName,
                Description: $"중복 인덱스: {names} — 동일 컬럼 구성",
                Kind: RecommendationKind.DropIfConfirmed,
                Sql: null));
        }

        // A single Monitor entry is added when nothing was found, so the returned list is never
        // empty.
        if (!recs.Any())
        {
            recs.Add(new IndexRecommendation(
                TableName: tableName,
                Description: "인덱스 구성 양호 — 특이사항 없음",
                Kind: RecommendationKind.Monitor,
                Sql: null));
        }

        return recs.AsReadOnly();
    }

    public async Task<bool> EnableMonitoringAsync(string indexName, string owner,
        IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(indexName, 128);
        SqlIdentifierGuard.ValidateQualified(owner, 128);
        // Identifiers cannot be bound as parameters in DDL, so both names are validated above and
        // then interpolated.
        var ddl = $"ALTER INDEX {owner}.{indexName} MONITORING USAGE";
        var result = await session.ExecuteAsync(ddl, ct);
        // Reports the outcome through the result's IsSuccess instead of inspecting any returned
        // rows.
        return result.IsSuccess;
    }
}
