/*
 * Runs the MySQL provider against a live MariaDB server, covering connecting, queries, data
 * changes, errors, catalog and table-detail reads, grants, object source and plans. The first test
 * builds its own manager. The rest share one MySqlSchemaFixture through the collection: one open
 * session and one throwaway schema with parent and child tables and five seeded rows. Checks go
 * through either Session, the legacy facade whose results carry IsSuccess, Data and ErrorCode, or
 * Neutral, the inner IDbSession whose outcomes carry Value, Kind and Failure. Because the fixture
 * is shared, the test that writes data makes its own table instead of touching the seeded ones.
 */
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;
using MelraFen.Providers.MySql;
using MySqlConnector;

namespace MelraFen.Tests.MySql;

/// <summary>
/// The MySQL provider's jobs against the MariaDB server of <c>.ci/run</c>, each run the way the
/// program runs it (ConnectionManager over the default provider registrations).
/// </summary>
[Collection(MySqlServerCollection.Name)]
public class MySqlServerJobTests
{
    /// <summary>
    /// Built once for the collection and shared by its tests, so anything one test leaves in the
    /// schema is still there for the others.
    /// </summary>
    private readonly MySqlSchemaFixture _db;

    public MySqlServerJobTests(MySqlSchemaFixture db) => _db = db;

    [Fact]
    public async Task Connects_and_refuses_a_wrong_password_with_a_classified_failure()
    {
        // A manager of its own rather than the fixture's, so the Sessions count below sees only
        // the sessions opened here; it is disposed when the test ends.
        using var manager = MySqlTestServer.NewConnectionManager();

        // Goes the program's way: a ConnectionInfo with Provider MySql is turned into a session
        // wrapped in the legacy facade and registered in Sessions under its Id.
        var session = await manager.CreateSessionAsync(MySqlTestServer.Info());
        Assert.True(session.IsConnected);
        Assert.True(manager.Sessions.ContainsKey(session.Id));
        // Neutral asserts the facade type and unwraps it; the inner session must be the MySQL one.
        var neutral = MySqlTestServer.Neutral(session);
        Assert.IsType<MySqlSession>(neutral);
        Assert.Equal(DbProviderId.MySql, neutral.ProviderId);
        Assert.Equal(DbProviderId.MySql, session.Info.Provider);

        // A failed login surfaces as a thrown MySqlException, not as a result object; the test
        // expects server error number 1045 and that the classifier maps it to NotPermitted.
        var refused = await Assert.ThrowsAsync<MySqlException>(
            () => manager.CreateSessionAsync(MySqlTestServer.Info(password: "not-the-password")));
        Assert.Equal(1045, refused.Number);
        Assert.Equal(DbFailureKind.NotPermitted, new MySqlErrorClassifier().Classify(refused.Number));
        // The refused session is never registered.
        Assert.Single(manager.Sessions);
    }

    [Fact]
    public async Task Runs_a_query_and_returns_its_columns_and_rows()
    {
        // The error message is passed as the assertion text, so a failing run shows the server's
        // reason.
        var result = await _db.Session.ExecuteAsync(
            $"SELECT id, code, name FROM `{_db.Schema}`.parent ORDER BY id");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var table = result.Data!;
        // Column order follows the select list.
        Assert.Equal(["id", "code", "name"], table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(2, table.Rows.Count);
        // The fixture inserted ('A','alpha') then ('B','beta') into an auto-increment key, so
        // ordering by id puts A first and beta second.
        Assert.Equal("A", table.Rows[0]["code"]);
        Assert.Equal("beta", table.Rows[1]["name"]);

        // A join repeats the parent's primary key; every row must still come back.
        var joined = await _db.Session.ExecuteAsync(
            $"SELECT p.id, c.note FROM `{_db.Schema}`.parent p JOIN `{_db.Schema}`.child c ON c.parent_id = p.id ORDER BY c.id");
        Assert.True(joined.IsSuccess, joined.ErrorMessage);
        Assert.Equal(["first", "second", "third"], joined.Data!.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["note"]));

        // Named parameters in the program's ":name" form reach the server as bound values.
        var bound = await _db.Neutral.ExecuteAsync(
            $"SELECT name FROM `{_db.Schema}`.parent WHERE code = :code",
            new Dictionary<string, object?> { ["code"] = "B" });
        Assert.Equal("beta", Assert.Single(bound.Value.Rows.Cast<System.Data.DataRow>())["name"]);

        // A paging wrap of text that ends in a line comment still runs.
        var paged = await _db.Session.ExecuteAsync(MySqlSqlDialect.Instance.ApplyLimit(
            $"SELECT id FROM `{_db.Schema}`.parent ORDER BY id -- first page", 1));
        Assert.True(paged.IsSuccess, paged.ErrorMessage);
        Assert.Single(paged.Data!.Rows);
    }

    [Fact]
    public async Task Data_changing_sql_reports_the_rows_it_changed()
    {
        // Writes go to a table of its own, so the seeded parent and child rows that other tests
        // count stay as they were.
        var created = await _db.Session.ExecuteAsync($"CREATE TABLE `{_db.Schema}`.tally (n INT NOT NULL)");
        Assert.True(created.IsSuccess, created.ErrorMessage);

        var inserted = await _db.Session.ExecuteAsync($"INSERT INTO `{_db.Schema}`.tally (n) VALUES (1), (2), (3)");
        Assert.True(inserted.IsSuccess, inserted.ErrorMessage);
        // An INSERT is classed NonQuery and reports one affected row per VALUES tuple, three here.
        Assert.Equal(QueryResultType.NonQuery, inserted.ResultType);
        Assert.Equal(3, inserted.AffectedRows);

        var read = await _db.Session.ExecuteAsync($"SELECT n FROM `{_db.Schema}`.tally ORDER BY n");
        Assert.Equal(QueryResultType.Select, read.ResultType);
        Assert.Equal(3, read.Data!.Rows.Count);

        // DESCRIBE returns a row set, so it is classed Select although it is no SELECT; tally has
        // one column, hence one row.
        var described = await _db.Session.ExecuteAsync($"DESCRIBE `{_db.Schema}`.tally");
        Assert.True(described.IsSuccess, described.ErrorMessage);
        Assert.Equal(QueryResultType.Select, described.ResultType);
        Assert.Equal(1, described.Data!.Rows.Count);
    }

    [Fact]
    public async Task Bad_sql_gives_a_classified_error_and_the_session_goes_on()
    {
        // Unlike the refused login, bad SQL does not throw: the facade returns a failed result
        // carrying the server's error number.
        var syntax = await _db.Session.ExecuteAsync("SELEC 1 FROM");
        Assert.False(syntax.IsSuccess);
        Assert.Equal(1064, syntax.ErrorCode);
        Assert.False(string.IsNullOrWhiteSpace(syntax.ErrorMessage));

        // The same text through the neutral session comes back with a failure kind instead of a
        // raw number.
        var defect = await _db.Neutral.ExecuteAsync("SELEC 1 FROM");
        Assert.Equal(DbFailureKind.Defect, defect.Kind);

        // A missing table and an unknown database are both MissingObject, each keeping its own
        // server error code in Failure.
        var missing = await _db.Neutral.ExecuteAsync($"SELECT * FROM `{_db.Schema}`.no_such_table");
        Assert.Equal(DbFailureKind.MissingObject, missing.Kind);
        Assert.Equal(1146, missing.Failure.ErrorCode);

        var unknownDb = await _db.Neutral.ExecuteNonQueryAsync("USE melrafen_no_such_db");
        Assert.Equal(DbFailureKind.MissingObject, unknownDb.Kind);
        Assert.Equal(1049, unknownDb.Failure.ErrorCode);

        // None of the errors above dropped the connection; the same session still runs a query.
        Assert.True(_db.Session.IsConnected);
        var after = await _db.Session.ExecuteAsync("SELECT 1 AS one");
        Assert.True(after.IsSuccess, after.ErrorMessage);
    }

    [Fact]
    public async Task Lists_schemas_and_objects()
    {
        // Reads the catalog through the neutral session, not the facade.
        var reader = new MySqlObjectCatalogReader(_db.Neutral);

        var schemas = await reader.GetSchemasAsync();
        Assert.True(schemas.Visible.IsSuccess, schemas.Visible.ToString());
        // The schema listing reports which query path it used; against this server it is Modern.
        Assert.Equal(SchemaReadPath.Modern, schemas.Path);
        // Exactly one visible schema has the fixture's name, it is not flagged system-managed, and
        // information_schema is left out of the visible list.
        var entry = Assert.Single(schemas.Visible.Value, s => s.Name == _db.Schema);
        Assert.False(entry.IsSystemManaged);
        Assert.DoesNotContain(schemas.Visible.Value, s => s.Name == "information_schema");
        // The session user comes back as the login name followed by '@' and a host part.
        Assert.StartsWith(MySqlTestServer.ConnectionString().UserID + "@", schemas.SessionUser);

        // One call with two object types returns both tables and both named indexes, and every
        // item carries the fixture's schema.
        var objects = await reader.GetObjectsOfSchemaAsync(_db.Schema, [DbObjectType.Table, DbObjectType.Index]);
        Assert.True(objects.IsSuccess, objects.ToString());
        var names = objects.Value.Items.Select(i => (i.Object.Type, i.Object.Name.Name)).ToList();
        Assert.Contains((DbObjectType.Table, "child"), names);
        Assert.Contains((DbObjectType.Table, "parent"), names);
        Assert.Contains((DbObjectType.Index, "ix_child_parent"), names);
        Assert.Contains((DbObjectType.Index, "uq_parent_code"), names);
        Assert.All(objects.Value.Items, i => Assert.Equal(_db.Schema, i.Object.Name.Schema));

        var tables = await reader.GetObjectsAsync(_db.Schema, DbObjectType.Table);
        // Asking for tables alone yields exactly the two tables, child before parent.
        Assert.Equal(["child", "parent"], tables.Value.Items.Select(i => i.Object.Name.Name));

        // The upper-case fragment finds the lower-case table, so this search matches part of a
        // name regardless of case.
        var found = await reader.SearchAsync(new ObjectSearchRequest("PAREN", false, [DbObjectType.Table], 50));
        Assert.Contains(found.Value.Items, i => i.Object.Name == new ObjectName(_db.Schema, "parent"));
    }

    [Fact]
    public async Task Reads_a_tables_columns_indexes_and_foreign_keys()
    {
        var details = new MySqlTableDetailReader(_db.Neutral);
        var parent = new ObjectName(_db.Schema, "parent");
        var child = new ObjectName(_db.Schema, "child");

        // Columns come in table order: AUTO_INCREMENT id reads as identity, VARCHAR(20) code as
        // char length 20, and name's DEFAULT 'none' is checked with Contains so quoting around it
        // does not matter.
        var columns = await details.GetColumnFactsAsync(parent);
        Assert.True(columns.IsSuccess, columns.ToString());
        Assert.Equal(["id", "code", "name"], columns.Value.Select(c => c.ColumnName));
        Assert.True(columns.Value[0].IsIdentity);
        Assert.Equal(20, columns.Value[1].CharLength);
        Assert.Contains("none", columns.Value[2].DefaultText);

        var indexes = await details.GetIndexesAsync(child);
        Assert.True(indexes.IsSuccess, indexes.ToString());
        // MySQL names the primary key index PRIMARY; it is unique on id, while ix_child_parent is
        // non-unique on parent_id.
        var primary = Assert.Single(indexes.Value, i => i.Name == "PRIMARY");
        Assert.True(primary.IsUnique);
        Assert.Equal("id", Assert.Single(primary.Columns).ColumnName);
        var byParent = Assert.Single(indexes.Value, i => i.Name == "ix_child_parent");
        Assert.False(byParent.IsUnique);
        Assert.Equal("parent_id", Assert.Single(byParent.Columns).ColumnName);

        // Only the named unique key is listed for parent, not the primary key.
        var uniques = await details.GetUniqueAndCheckConstraintsAsync(parent);
        var unique = Assert.Single(uniques.Value);
        Assert.Equal("uq_parent_code", unique.Name);
        Assert.Equal(TableConstraintKind.Unique, unique.Kind);

        // The table COMMENT from the fixture's DDL comes back as a one-element list.
        var comment = await details.GetTableCommentAsync(parent);
        Assert.Equal(["parent rows"], comment.Value);

        var foreignKeys = new MySqlForeignKeyReader(_db.Neutral);
        // Outgoing keys are read from the referencing table, child; incoming ones below from the
        // referenced table, parent.
        var outgoing = await foreignKeys.GetOutgoingForeignKeysAsync(child);
        Assert.True(outgoing.IsSuccess, outgoing.ToString());
        var fk = Assert.Single(outgoing.Value);
        Assert.Equal("fk_child_parent", fk.ConstraintName);
        Assert.Equal(child, fk.FromTable);
        Assert.Equal(parent, fk.ToTable);
        Assert.Equal(new ForeignKeyColumnPair("parent_id", "id", 1), Assert.Single(fk.Columns));
        // The rules mirror the DDL's ON DELETE CASCADE and ON UPDATE RESTRICT.
        Assert.Equal(FkDeleteRule.Cascade, fk.DeleteRule);
        Assert.Equal(FkUpdateRule.Restrict, fk.UpdateRule);

        var incoming = await foreignKeys.GetIncomingForeignKeysAsync(parent);
        Assert.Equal("fk_child_parent", Assert.Single(incoming.Value).ConstraintName);
        // The schema holds one foreign key, so the schema-wide read finds just that one.
        var inSchema = await foreignKeys.GetForeignKeysForSchemaAsync(_db.Schema);
        Assert.Single(inSchema.Value);

        // A missing table is a classified failure, not an empty answer.
        var missing = await details.GetIndexesAsync(new ObjectName(_db.Schema, "no_such_table"));
        Assert.Equal(DbFailureKind.MissingObject, missing.Kind);
    }

    [Fact]
    public async Task Reads_the_test_users_grants_and_privileges()
    {
        // Each row's first column is one GRANT line; the parser must read every line and find a
        // global grant on *.* that includes all privileges.
        var grants = await _db.Neutral.ExecuteAsync("SHOW GRANTS FOR CURRENT_USER()");
        var lines = grants.Value.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToList();
        var parsed = MySqlGrantParser.Parse(lines);
        Assert.False(parsed.HasUnreadableLine);
        var global = Assert.Single(parsed.Grants, g => g.Database == "*" && g.Object == "*");
        Assert.Contains(MySqlGrantParser.AllPrivileges, global.Privileges);

        // With every privilege granted globally, the account reader reports a complete picture and
        // judges table, schema and global targets as granted.
        var privileges = await MySqlAccountPrivilegeReader.Instance.ReadAsync(_db.Neutral);
        Assert.IsType<MySqlAccountPrivileges>(privileges);
        Assert.True(privileges.IsComplete);
        Assert.Equal(PrivilegeVerdict.Granted, privileges.Judge(PrivilegeTarget.OnTable("SELECT", _db.Schema, "parent")));
        Assert.Equal(PrivilegeVerdict.Granted, privileges.Judge(PrivilegeTarget.OnSchema("CREATE", _db.Schema)));
        Assert.Equal(PrivilegeVerdict.Granted, privileges.Judge(PrivilegeTarget.Global("PROCESS")));
    }

    [Fact]
    public async Task Reads_object_source_and_plan_through_the_program_session()
    {
        // The legacy facade still takes OracleObjectType for MySQL; the returned DDL names the
        // table without its schema and includes the foreign key.
        var ddl = await _db.Session.GetObjectSourceAsync(_db.Schema, "child", MelraFen.Core.Models.OracleObjectType.Table);
        Assert.Contains("CREATE TABLE `child`", ddl);
        Assert.Contains("fk_child_parent", ddl);

        // A trailing semicolon is accepted, and the plan's columns include one named table.
        var plan = await _db.Session.GetExecutionPlanAsync($"SELECT * FROM `{_db.Schema}`.child WHERE parent_id = 1;");
        Assert.Contains("table", plan.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));

        // MySQL has no synonyms; the neutral session answers with a NotSupported failure instead
        // of throwing.
        var synonym = await _db.Neutral.GetObjectSourceAsync(new ObjectName(_db.Schema, "x"), DbObjectType.Synonym);
        Assert.Equal(DbFailureKind.NotSupported, synonym.Kind);
        // The facade, by contrast, throws OracleQueryException for a missing table's source rather
        // than returning a failed result.
        await Assert.ThrowsAsync<OracleQueryException>(
            () => _db.Session.GetObjectSourceAsync(_db.Schema, "no_such_table", MelraFen.Core.Models.OracleObjectType.Table));
    }
}
