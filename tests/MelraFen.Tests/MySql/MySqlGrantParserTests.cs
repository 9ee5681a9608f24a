/*
 * Tests grant-line parsing and the privilege checks built on it, using literal grant output as
 * input. Parse turns lines into grants with privileges, scope and flags for role grants or
 * unreadable lines. The grants answer scope and privilege checks, and MySqlAccountPrivileges.From
 * builds on Parse to give Granted, Denied or Unknown verdicts.
 */
using MelraFen.Abstractions;
using MelraFen.Providers.MySql;

namespace MelraFen.Tests.MySql;

public class MySqlGrantParserTests
{
    [Fact]
    public void Parses_global_database_and_table_grants()
    {
        // The USAGE line and the empty line give no grant and are not counted as unreadable, which
        // leaves two grants.
        var set = MySqlGrantParser.Parse(
        [
            "GRANT USAGE ON *.* TO `app`@`%`",
            "GRANT SELECT, INSERT, UPDATE ON `shop`.* TO `app`@`%`",
            "GRANT DELETE ON `shop`.`orders` TO `app`@`%` WITH GRANT OPTION",
            "",
        ]);

        Assert.False(set.HasRoleGrant);
        Assert.False(set.HasUnreadableLine);
        Assert.Equal(2, set.Grants.Count);
        Assert.Equal(new[] { "SELECT", "INSERT", "UPDATE" }, set.Grants[0].Privileges);
        // A database-wide grant keeps "*" as its object.
        Assert.Equal(("shop", "*"), (set.Grants[0].Database, set.Grants[0].Object));
        Assert.Equal(("shop", "orders"), (set.Grants[1].Database, set.Grants[1].Object));
    }

    [Fact]
    public void Reads_the_line_MariaDB_prints_for_all_privileges_with_a_password_hash()
    {
        // The hash is kept as an opaque string that the parser must skip past.
        var set = MySqlGrantParser.Parse(
            ["GRANT ALL PRIVILEGES ON *.* TO `melrafen`@`127.0.0.1` IDENTIFIED BY PASSWORD '*F5B903D5B467F3793E985953EAC427CEB2FC37CC'"]);

        var grant = Assert.Single(set.Grants);
        // ALL PRIVILEGES collapses to the single AllPrivileges value, which covers any scope and
        // any privilege except USAGE, case-insensitively.
        Assert.Equal([MySqlGrantParser.AllPrivileges], grant.Privileges);
        Assert.True(grant.CoversScope("anything", "t"));
        Assert.True(grant.CoversPrivilege("drop"));
        Assert.False(grant.CoversPrivilege("USAGE"));
    }

    [Fact]
    public void Keeps_column_scoped_privileges_apart_and_quoted_names_whole()
    {
        // The comma inside `a,b` must not split the column list, the dot inside `my.db` must not
        // split the scope, and a doubled backtick stands for one.
        var set = MySqlGrantParser.Parse(
            ["GRANT SELECT (`id`, `a,b`), UPDATE (`name`) ON `my.db`.`we``ird` TO 'u'@'h'"]);

        var grant = Assert.Single(set.Grants);
        Assert.Empty(grant.Privileges);
        Assert.Equal(["SELECT", "UPDATE"], grant.ColumnScopedPrivileges);
        Assert.Equal("my.db", grant.Database);
        Assert.Equal("we`ird", grant.Object);
        // A privilege limited to columns does not cover the whole table, but it is reported as
        // partial cover.
        Assert.False(grant.CoversPrivilege("SELECT"));
        Assert.True(grant.CoversPrivilegePartially("select"));
    }

    [Fact]
    public void Marks_role_grants_and_unreadable_lines()
    {
        // The role line sets HasRoleGrant, the REVOKE line sets HasUnreadableLine, and the
        // PROCEDURE keyword is skipped so the object is shop.refresh.
        var set = MySqlGrantParser.Parse(
        [
            "GRANT `reporting` TO `app`@`%`",
            "REVOKE SELECT ON x.* FROM y",
            "GRANT EXECUTE ON PROCEDURE `shop`.`refresh` TO `app`@`%`",
        ]);

        Assert.True(set.HasRoleGrant);
        Assert.True(set.HasUnreadableLine);
        var grant = Assert.Single(set.Grants);
        Assert.Equal(("shop", "refresh"), (grant.Database, grant.Object));
    }

    [Fact]
    public void Database_scope_is_a_like_pattern()
    {
        // The pattern holds an escaped underscore and a % wildcard: the underscore is literal and
        // matching ignores case, so "appx" fails where "app_one" and "APP_two" pass.
        var grant = Assert.Single(MySqlGrantParser.Parse(["GRANT SELECT ON `app\\_%`.* TO u@h"]).Grants);

        Assert.True(grant.CoversScope("app_one", null));
        Assert.True(grant.CoversScope("APP_two", "t"));
        Assert.False(grant.CoversScope("appx", "t"));
        // Without a schema only a *.* grant can apply.
        Assert.False(grant.CoversScope(null!, null));
    }

    [Fact]
    public void Privileges_judge_granted_denied_and_unknown()
    {
        var complete = MySqlAccountPrivileges.From(
        [
            "GRANT SELECT ON `shop`.* TO u@h",
            "GRANT UPDATE (`note`) ON `shop`.`orders` TO u@h",
        ]);
        // No role grant appears, so a privilege not shown counts as denied.
        Assert.True(complete.IsComplete);
        Assert.Equal(PrivilegeVerdict.Granted, complete.Judge(PrivilegeTarget.OnTable("SELECT", "shop", "orders")));
        Assert.Equal(PrivilegeVerdict.Denied, complete.Judge(PrivilegeTarget.OnTable("DELETE", "shop", "orders")));
        // UPDATE is held only on the note column, so for the whole table the answer is Unknown
        // rather than Granted.
        Assert.Equal(PrivilegeVerdict.Unknown, complete.Judge(PrivilegeTarget.OnTable("UPDATE", "shop", "orders")));
        // The grants name only shop, so another schema is denied.
        Assert.Equal(PrivilegeVerdict.Denied, complete.Judge(PrivilegeTarget.OnTable("SELECT", "hr", "emp")));

        // A role may hold what the lines do not show, so nothing is denied.
        var withRole = MySqlAccountPrivileges.From(["GRANT SELECT ON `shop`.* TO u@h", "GRANT `r` TO u@h"]);
        Assert.False(withRole.IsComplete);
        Assert.Equal(PrivilegeVerdict.Unknown, withRole.Judge(PrivilegeTarget.OnTable("DELETE", "shop", "orders")));
    }
}
