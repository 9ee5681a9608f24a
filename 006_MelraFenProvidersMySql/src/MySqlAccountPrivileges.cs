namespace MelraFen.Providers.MySql;

using MelraFen.Abstractions;

/// <summary>MySQL 계정 권한 묶음(SHOW GRANTS 해석 결과).</summary>
public sealed class MySqlAccountPrivileges : IAccountPrivileges
{
    private readonly MySqlGrantSet _grants;

    private MySqlAccountPrivileges(MySqlGrantSet grants) { _grants = grants; }

    public static MySqlAccountPrivileges From(IEnumerable<string> lines)
        => new(MySqlGrantParser.Parse(lines));

    public static MySqlAccountPrivileges From(MySqlGrantSet grants)
    {
        ArgumentNullException.ThrowIfNull(grants);
        return new MySqlAccountPrivileges(grants);
    }

    /// <summary>
    /// 해석하지 못한 줄도, 역할 부여도 없을 때만 권한을 전부 읽은 것으로 본다.
    /// </summary>
    public bool IsComplete => !_grants.HasUnreadableLine && !_grants.HasRoleGrant;

    /// <summary>
    /// SHOW GRANTS 줄을 대상에 견준다. 범위와 권한을 모두 덮는 줄이 있으면
    /// 허용, 일부만 덮는 줄이 있으면 Unknown, 아무 줄도 덮지 않으면
    /// 전부 읽힌 계정은 거절, 아니면 Unknown 으로 둔다.
    /// </summary>
    public PrivilegeVerdict Judge(PrivilegeTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.Validated();

        var coversPartially = false;
        foreach (var grant in _grants.Grants)
        {
            // Grants that do not reach the target's schema and table are skipped before privileges
            // are compared.
            if (!MySqlGrantParser.CoversScope(grant, target.Schema, target.Table)) { continue; }
            if (MySqlGrantParser.CoversPrivilege(grant, target.Privilege))
            {
                // One fully covering line is enough, so the scan stops at the first match.
                return PrivilegeVerdict.Granted;
            }
            if (MySqlGrantParser.CoversPrivilegePartially(grant, target.Privilege))
            {
                coversPartially = true;
            }
        }

        // A partial match outranks a denial: some line touched the privilege, so refusing could be
        // wrong.
        if (coversPartially)
        {
            return PrivilegeVerdict.Unknown;
        }
        // Denial is given only when every line was parsed and no role grants exist, because either
        // could hide the privilege.
        return IsComplete ? PrivilegeVerdict.Denied : PrivilegeVerdict.Unknown;
    }
}
