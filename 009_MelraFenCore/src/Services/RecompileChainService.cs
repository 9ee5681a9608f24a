/*
 * Lists INVALID objects from ALL_OBJECTS and recompiles them one at a time with ALTER ... COMPILE
 * statements. RecompileAllAsync gets the list through GetInvalidObjectsAsync and sorts it by a
 * fixed object-type rank. It then passes each entry to RecompileObjectAsync on the same session,
 * reporting progress and checking cancellation between objects.
 */
namespace MelraFen.Core.Services;

using MelraFen.Core.Connection;
using MelraFen.Core.Security;

// INVALID 오브젝트 조회 + 의존성 순서대로 재컴파일
public class RecompileChainService(IOracleSession session) : IRecompileChainService
{
    private readonly IOracleSession _session = session;

    // INVALID 오브젝트 목록 추출
    public async Task<IReadOnlyList<InvalidObject>> GetInvalidObjectsAsync(
        string? owner = null, IOracleSession? session = null, CancellationToken ct = default)
    {
        if (owner != null)
            SqlIdentifierGuard.ValidateQualified(owner);

        // session 매개변수가 null 이면 필드 session 사용
        var effectiveSession = session ?? _session;

        // WHERE 절 조립
        var ownerClause = owner != null ? " WHERE OWNER = :owner" : " WHERE STATUS='INVALID'";
        // With an owner the filter is WHERE OWNER = :owner AND STATUS='INVALID'. Without one the
        // query covers INVALID objects of every owner visible in ALL_OBJECTS.
        var statusClause = owner != null ? " AND STATUS='INVALID'" : "";
        var sql = "SELECT OWNER, OBJECT_NAME, OBJECT_TYPE, STATUS FROM ALL_OBJECTS" +
                  ownerClause + statusClause +
                  " ORDER BY OWNER, OBJECT_TYPE, OBJECT_NAME";
        var parameters = new Dictionary<string, object>();
        // The owner is bound uppercased, matching how unquoted names are stored in the dictionary.
        if (owner != null) parameters["owner"] = owner.ToUpperInvariant();
        var dt = QueryFailureGuard.RequireTable(await effectiveSession.ExecuteAsync(sql, parameters, ct), "INVALID 오브젝트 목록(ALL_OBJECTS)");
        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new InvalidObject(
            r["OWNER"]?.ToString() ?? "", r["OBJECT_NAME"]?.ToString() ?? "",
            r["OBJECT_TYPE"]?.ToString() ?? "", r["STATUS"]?.ToString() ?? "")).ToList().AsReadOnly();
    }

    // 의존성 순서대로 일괄 재컴파일
    public async Task<IReadOnlyList<RecompileResult>> RecompileAllAsync(
        string owner, IOracleSession session,
        IProgress<(int current, int total, string name)>? progress = null, CancellationToken ct = default)
    {
        var invalids = await GetInvalidObjectsAsync(owner, session, ct);
        var results = new List<RecompileResult>();
        // 타입·패키지 명세를 함수·프로시저보다 먼저 컴파일
        var ordered = invalids.OrderBy(o => GetCompileOrder(o.ObjectType)).ToList();
        // OrderBy is stable, so objects of equal rank keep the query's owner, type and name order.
        // The rank depends on object type alone.
        for (int i = 0; i < ordered.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var obj = ordered[i];
            // Progress is one-based and is reported before the compile, for example (1, 12, name)
            // for the first of twelve objects.
            progress?.Report((i + 1, ordered.Count, obj.Name));
            // A compile whose IsSuccess is false is still recorded, and the loop goes on to the
            // next object.
            results.Add(await RecompileObjectAsync(obj.Owner, obj.Name, obj.ObjectType, session, ct));
        }
        return results.AsReadOnly();
    }

    // 단일 오브젝트 재컴파일 (BODY 유형은 COMPILE BODY)
    public async Task<RecompileResult> RecompileObjectAsync(
        string owner, string name, string objectType,
        IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(name);
        // Spaces become underscores only for this check, so PACKAGE BODY passes validation.
        SqlIdentifierGuard.ValidateQualified(objectType.Replace(' ', '_'));
        var bodyKeyword = objectType.Contains("BODY") ? " BODY" : "";
        var baseType = objectType.Replace(" BODY", "");
        // PACKAGE BODY for HR.PAY_PKG gives ALTER PACKAGE "HR"."PAY_PKG" COMPILE BODY. The quotes
        // make names case-exact, so they must be passed as stored.
        var sql = $"ALTER {baseType} \"{owner}\".\"{name}\" COMPILE{bodyKeyword}";
        var r = await session.ExecuteAsync(sql, ct);
        return new RecompileResult(name, objectType, r.IsSuccess, r.ErrorMessage);
    }

    // 의존성 순서 결정 (낮을수록 먼저)
    private static int GetCompileOrder(string type) => type switch
    {
        "TYPE"         => 1,
        "TYPE BODY"    => 2,
        "PACKAGE"      => 3,
        "FUNCTION"     => 4,
        "PROCEDURE"    => 5,
        "PACKAGE BODY" => 6,
        "TRIGGER"      => 7,
        "VIEW"         => 8,
        _              => 9
    };
}
