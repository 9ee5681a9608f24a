namespace MelraFen.Core.Services;

using MelraFen.Core.Connection;

/// <summary>
/// 사용자 권한 분석 서비스 인터페이스
/// DBA_ROLE_PRIVS, DBA_TAB_PRIVS 기반 권한 조회
/// </summary>
public interface IUserManageService
{
    /// <summary>
    /// 특정 사용자에게 부여된 롤 목록
    /// </summary>
    Task<IReadOnlyList<UserPrivInfo>> GetUserRolesAsync(string username, IOracleSession session,
        CancellationToken ct = default);

    /// <summary>
    /// 특정 사용자에게 부여된 오브젝트 권한 목록
    /// </summary>
    Task<IReadOnlyList<ObjectPrivInfo>> GetUserObjectPrivsAsync(string username, IOracleSession session,
        CancellationToken ct = default);
}

/// <summary>역할 권한 정보 레코드</summary>
public record UserPrivInfo(
    string Username,
    string GrantedRole,
    string AdminOption,
    string DefaultRole);

/// <summary>오브젝트 권한 정보 레코드</summary>
public record ObjectPrivInfo(
    string Grantee,
    string Owner,
    string ObjectName,
    string Privilege,
    string Grantable);
