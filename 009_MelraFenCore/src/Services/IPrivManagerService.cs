/*
 * Reads user roles, object privileges, and all user and role names, and grants or revokes a role.
 * No member takes a session parameter.
 */
namespace MelraFen.Core.Services;

public interface IPrivManagerService
{
    Task<IReadOnlyList<UserPrivInfo>> GetUserRolesAsync(string username, CancellationToken ct = default);
    Task<IReadOnlyList<ObjectPrivInfo>> GetObjectPrivsAsync(string grantee, CancellationToken ct = default);
    /// <summary>
    /// Grant and revoke use the same (username, role) argument order.
    /// </summary>
    Task GrantRoleAsync(string username, string role, CancellationToken ct = default);
    Task RevokeRoleAsync(string username, string role, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetAllUsersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetAllRolesAsync(CancellationToken ct = default);
}
