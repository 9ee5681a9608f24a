/*
 * Exports the DDL of every object of the requested Oracle object types. For each type it lists
 * owners and names from ALL_OBJECTS, then asks DBMS_METADATA.GET_DDL for each object one at a time
 * and stores the text under a TYPE.OWNER.NAME key. Failures on single objects go to the progress
 * callback and are skipped rather than thrown. BuildCombinedScript then turns that dictionary into
 * one script, sorted by key, with a header and a / line after each statement.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using System.Text;
using System.Text.Json;

namespace MelraFen.Core.Services;

/// <summary>
/// JAVIS DDLHarvest.harvestDDL() — 선택한 타입의 모든 오브젝트 DDL 일괄 추출.
/// </summary>
public class DdlHarvestService : IDdlHarvestService
{
    /// <summary>
    /// 선택한 타입의 모든 오브젝트 DDL 일괄 추출.
    /// JAVIS: DBMS_METADATA.GET_DDL + 진행상황 콜백.
    /// </summary>
    public async Task<Dictionary<string, string>> HarvestAsync(
        IOracleSession session,
        IEnumerable<string> objectTypes,
        IProgress<(int current, int total, string objectName)>? progress = null,
        CancellationToken ct = default)
    {
        // Keys are "TYPE.OWNER.NAME" compared without regard to case, so the same object under another
        // case of its type overwrites the earlier entry.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

        foreach (string objType in objectTypes)
        {
            // Cancellation noticed between types or objects ends the loops and returns what was
            // collected so far instead of throwing.
            if (ct.IsCancellationRequested) break;

            List<(string Owner, string Name)> names = QueryFailureGuard.RequireTable(
                await session.ExecuteAsync(
                    "SELECT OWNER, OBJECT_NAME FROM ALL_OBJECTS WHERE OBJECT_TYPE = :objType ORDER BY OWNER, OBJECT_NAME",
                    new Dictionary<string, object?> { ["objType"] = objType.ToUpper() }, ct),
                "ALL_OBJECTS " + objType.ToUpper() + " 목록")
                .Rows.Cast<DataRow>().Select(r => (Owner: r["OWNER"]?.ToString() ?? "", Name: r["OBJECT_NAME"]?.ToString() ?? ""))
                .Where(s => !string.IsNullOrEmpty(s.Name)).ToList();

            int idx = 0;
            foreach ((string owner, string name) in names)
            {
                if (ct.IsCancellationRequested) break;
                // idx is incremented before reporting, so progress runs from 1 to names.Count;
                // failure messages for the same object reuse that idx.
                progress?.Report((++idx, names.Count, objType + ": " + owner + "." + name));

                // A cancellation raised inside the query is rethrown rather than treated as an
                // object failure, unlike the checks above, which only break.
                try
                {
                    QueryResult ddl = await session.ExecuteAsync(
                        "SELECT DBMS_METADATA.GET_DDL(:objType, :objName, :objOwner) AS DDL FROM DUAL",
                        new Dictionary<string, object?>
                        {
                            ["objType"] = objType.ToUpper(),
                            ["objName"] = name.ToUpper(),
                            ["objOwner"] = owner
                        }, ct);

                    // A successful query that returns no rows stores nothing and reports nothing.
                    if (ddl.IsSuccess && ddl.Data?.Rows.Count > 0)
                    {
                        string ddlText = ddl.Data.Rows[0]["DDL"]?.ToString() ?? "";
                        result[objType + "." + owner + "." + name] = ddlText;
                    }
                    else if (!ddl.IsSuccess)
                    {
                        // 실패도 기록 (JAVIS처럼 오류를 던지지 않고 건너뜀)
                        progress?.Report((idx, names.Count,
                            $"⚠ {objType}: {name} — DDL 추출 실패: " + (ddl.ErrorMessage ?? "드라이버가 오류 메시지를 주지 않았습니다.")));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // DBMS_METADATA 권한 없음·정크 객체 등 개별 실패는 건너뛰고 계속
                    progress?.Report((idx, names.Count,
                        $"⚠ {objType}: {name} — DDL 추출 실패: {ex.Message}"));
                }
            }
        }

        return result;
    }

    /// <summary>모든 DDL을 스크립트 형태로 병합 (JAVIS buildCombinedScript)</summary>
    string IDdlHarvestService.BuildCombinedScript(Dictionary<string, string> ddls)
        => BuildCombinedScript(ddls);

    /// <summary>
    /// Static so the combined script can be built without a service instance; the interface member
    /// above only forwards to it.
    /// </summary>
    public static string BuildCombinedScript(Dictionary<string, string> ddls)
    {
        StringBuilder sb = new();
        sb.AppendLine($"-- DDLHarvest 추출 결과 — {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"-- 총 {ddls.Count}개 오브젝트");
        sb.AppendLine();

        // Entries are ordered by key with the default string comparer, so objects group by type,
        // then owner, then name.
        foreach (KeyValuePair<string, string> kv in ddls.OrderBy(k => k.Key))
        {
            string key = kv.Key, value = kv.Value;
            sb.AppendLine($"-- ============================================================");
            sb.AppendLine($"-- {key}");
            sb.AppendLine($"-- ============================================================");
            // Trailing whitespace is trimmed so the / terminator sits on its own line directly
            // after each statement.
            sb.AppendLine(value.TrimEnd());
            sb.AppendLine("/");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
