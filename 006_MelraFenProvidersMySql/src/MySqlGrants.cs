using System;
using System.Collections.Generic;

namespace MelraFen.Providers.MySql;

/// <summary>
/// MySQL/MariaDB 권한 부여 한 건 — 권한 목록, 컬럼 단위 권한, 데이터베이스, 대상 객체예요.
/// </summary>
public sealed record MySqlGrant(
    IReadOnlyList<string> Privileges,
    IReadOnlyList<string> ColumnScopedPrivileges,
    string Database,
    string Object);

/// <summary>한 MySQL/MariaDB 계정의 권한 식별 결과예요.</summary>
/// <param name="Grants">읽은 권한 부여들.</param>
/// <param name="HasRoleGrant">부여된 역할이 있는지.</param>
/// <param name="HasUnreadableLine">읽지 못한 줄이 있었는지.</param>
public sealed record MySqlGrantSet(
    IReadOnlyList<MySqlGrant> Grants,
    bool HasRoleGrant,
    bool HasUnreadableLine);
