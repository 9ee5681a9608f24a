/*
 * Lists the roles and object privileges granted to one Oracle user by querying DBA_ROLE_PRIVS and
 * DBA_TAB_PRIVS on the session passed to each call. The class keeps no state; both methods build
 * the same upper-cased grantee filter and map rows to records, with empty strings for null cells.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// 사용자 권한 분석 서비스 (DBA_ROLE_PRIVS, DBA_TAB_PRIVS 기반 조회)
/// </summary>
public class UserManageService : IUserManageService
{
    /// <summary>
    /// 특정 사용자에게 부여된 롤 목록 조회
    /// </summary>
    public async Task<IReadOnlyList<UserPrivInfo>> GetUserRolesAsync(string username, IOracleSession session, CancellationToken ct = default)
    {
        // Upper-casing lets scott match the grantee SCOTT, and doubling each single quote keeps
        // the name inside the quoted literal.
        var sql = $@"SELECT GRANTEE, GRANTED_ROLE, ADMIN_OPTION, DEFAULT_ROLE
FROM DBA_ROLE_PRIVS WHERE GRANTEE='{username.ToUpper().Replace("'", "''")}' ORDER BY GRANTED_ROLE";
        var dt = await session.ExecuteAsync(sql, ct);

        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new UserPrivInfo(
            r["GRANTEE"]?.ToString() ?? "",
            r["GRANTED_ROLE"]?.ToString() ?? "",
            r["ADMIN_OPTION"]?.ToString() ?? "",
            r["DEFAULT_ROLE"]?.ToString() ?? "")).ToList().AsReadOnly();
    }

    /// <summary>
    /// 특정 사용자에게 부여된 오브젝트 권한 목록 조회
    /// </summary>
    public async Task<IReadOnlyList<ObjectPrivInfo>> GetUserObjectPrivsAsync(string username, IOracleSession session, CancellationToken ct = default)
    {
        // TABLE_NAME feeds ObjectName; ordering by owner, object and privilege keeps grants on one
        // object together.
        var sql = $@"SELECT GRANTEE, OWNER, TABLE_NAME, PRIVILEGE, GRANTABLE
FROM DBA_TAB_PRIVS WHERE GRANTEE='{username.ToUpper().Replace("'", "''")}' ORDER BY OWNER, TABLE_NAME, PRIVILEGE";
        var dt = await session.ExecuteAsync(sql, ct);

        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new ObjectPrivInfo(
            r["GRANTEE"]?.ToString() ?? "",
            r["OWNER"]?.ToString() ?? "",
            r["TABLE_NAME"]?.ToString() ?? "",
            r["PRIVILEGE"]?.ToString() ?? "",
            r["GRANTABLE"]?.ToString() ?? "")).ToList().AsReadOnly();
    }
}
