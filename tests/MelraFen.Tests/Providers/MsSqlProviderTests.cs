/*
 * Exercises the SQL Server provider pieces without a server: connection string building, dialect
 * quoting and rewriting, error number classification, foreign key row grouping, catalog row
 * mapping, completion lists and capability flags. Most checks call the shared instances or static
 * helpers directly. The catalog test instead drives the object catalog reader through a
 * CannedSession, which picks a canned table by the SQL text it receives and records what was sent,
 * so the test can check both the mapped objects and the query text.
 */
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;
using MelraFen.Providers.MSSql;
using Microsoft.Data.SqlClient;

namespace MelraFen.Tests.Providers;

public class MsSqlProviderTests
{
    private static readonly MsSqlDbProvider Provider = MsSqlDbProvider.Instance;
    private static readonly MsSqlSqlDialect Dialect = MsSqlSqlDialect.Instance;

    [Fact]
    public void Connection_string_puts_the_port_after_a_comma()
    {
        var info = new DbConnectionInfo { Provider = DbProviderId.SqlServer, Host = "db1", Database = "Sales", UserId = "sa", Password = "pw" };
        info.Extra["Application Name"] = "MelraFen";
        // The output is parsed back through SqlConnectionStringBuilder, so the assertions compare
        // keyword values rather than exact string text or key order.
        var built = new SqlConnectionStringBuilder(Provider.BuildConnectionString(info));
        // No Port is set, yet the data source carries 1433, the SQL Server default, joined to the
        // host with a comma instead of a colon.
        Assert.Equal("db1,1433", built.DataSource);
        Assert.Equal("Sales", built.InitialCatalog);
        Assert.Equal("sa", built.UserID);
        // Neither timeout nor pooling is set on info, so 10 and false come from the provider
        // itself.
        Assert.Equal(10, built.ConnectTimeout);
        Assert.False(built.Pooling);
        // Entries in Extra pass straight through as connection string keywords.
        Assert.Equal("MelraFen", built.ApplicationName);

        // A whitespace-only database name gives an empty initial catalog, and an explicit Port
        // replaces the default; with Provider left at its default the call still succeeds.
        var noCatalog = new SqlConnectionStringBuilder(Provider.BuildConnectionString(new DbConnectionInfo { Host = "db1", Port = 14330, Database = " " }));
        Assert.Equal("db1,14330", noCatalog.DataSource);
        Assert.Equal("", noCatalog.InitialCatalog);

        // Sysdba mode is refused as unsupported, while info naming a different provider is refused
        // as a bad argument.
        Assert.Throws<NotSupportedException>(() => Provider.BuildConnectionString(new DbConnectionInfo { Host = "db1", Mode = DbConnectionMode.Sysdba }));
        Assert.Throws<ArgumentException>(() => Provider.BuildConnectionString(new DbConnectionInfo { Provider = DbProviderId.Oracle, Host = "db1" }));
    }

    [Fact]
    public void Dialect_brackets_names_and_limits_with_top()
    {
        // A closing bracket inside a name is doubled, so a]b becomes [a]]b].
        Assert.Equal("[a]]b]", Dialect.QuoteIdentifier("a]b"));
        Assert.Equal("[Sales].[dbo].[Orders]", Dialect.Qualify(new ObjectName("Sales", "dbo", "Orders")));
        Assert.Equal("Orders", Dialect.NormalizeIdentifier("Orders"));
        // ApplyLimit drops the trailing semicolon and whitespace, wraps the query as a derived
        // table and puts TOP (50) outside it, so the limit works whatever the inner query looks
        // like.
        Assert.Equal("SELECT TOP (50) * FROM (SELECT a FROM t) AS [soldalor_page]", Dialect.ApplyLimit("SELECT a FROM t; ", 50));
        // Passing a third argument is refused rather than ignored.
        Assert.Throws<NotSupportedException>(() => Dialect.ApplyLimit("SELECT a FROM t", 50, 1));
        // Only :name outside string literals and bracketed identifiers becomes @name, a double
        // colon is left alone, and an empty parameter collection is enough for the rewrite.
        Assert.Equal("a = @id AND b = ':x' AND [c:d] = @e AND f::g", Dialect.RewriteParameters("a = :id AND b = ':x' AND [c:d] = :e AND f::g", []));
        // Strings become Unicode N'' literals with embedded quotes doubled.
        Assert.Equal("N'it''s'", Dialect.StringLiteral("it's"));
        // With false as the second argument the time part is dropped, leaving midnight of the same
        // day in ISO form.
        Assert.Equal("'2024-01-02T00:00:00'", Dialect.DateLiteral(new DateTime(2024, 1, 2, 3, 4, 5), false));
        Assert.Equal("ISNULL(a, 0)", Dialect.NullSafe("a", "0"));
        Assert.Equal("a + b", Dialect.Concat("a", "b"));
        // Reading DualTable throws, since SQL Server can select without a FROM table.
        Assert.Throws<NotSupportedException>(() => Dialect.DualTable);
        // Semicolons inside nested block comments and inside brackets do not end a statement, and
        // the pieces come back trimmed.
        Assert.Equal(new[] { "a", "/* x /* y; */ z; */ b", "[c;d]" }, Dialect.SplitStatements("a; /* x /* y; */ z; */ b; [c;d]"));
    }

    [Fact]
    public void Classifier_reads_error_numbers()
    {
        // The listed numbers map to NotPermitted or Defect; 1205 and a null number both fall
        // through to Unknown.
        var classifier = new MsSqlErrorClassifier();
        Assert.Equal(DbFailureKind.NotPermitted, classifier.Classify(18456));
        Assert.Equal(DbFailureKind.NotPermitted, classifier.Classify(229));
        Assert.Equal(DbFailureKind.Defect, classifier.Classify(102));
        Assert.Equal(DbFailureKind.Defect, classifier.Classify(4104));
        Assert.Equal(DbFailureKind.Unknown, classifier.Classify(1205));
        Assert.Equal(DbFailureKind.Unknown, classifier.Classify(null));
    }

    [Fact]
    public void Foreign_key_rows_group_per_constraint_in_column_order()
    {
        string[] columns = ["CONSTRAINT_NAME", "FROM_SCHEMA", "FROM_TABLE", "FROM_COLUMN", "COL_POSITION", "TO_SCHEMA", "TO_TABLE",
            "TO_COLUMN", "UPDATE_RULE", "DELETE_RULE", "IS_DISABLED", "IS_NOT_TRUSTED", "UNIQUE_CONSTRAINT_NAME"];
        // The rows arrive out of position order and one row is repeated, so Map must sort each
        // constraint's columns by COL_POSITION and drop the duplicate.
        var rows = CannedSession.Table(columns,
            ["FK_Line_Order", "dbo", "Line", "OrderNo", 2, "dbo", "Order", "No", "NO_ACTION", "CASCADE", false, true, "PK_Order"],
            ["FK_Line_Order", "dbo", "Line", "OrderYear", 1, "dbo", "Order", "Year", "NO_ACTION", "CASCADE", false, true, "PK_Order"],
            ["FK_Line_Order", "dbo", "Line", "OrderYear", 1, "dbo", "Order", "Year", "NO_ACTION", "CASCADE", false, true, "PK_Order"],
            ["FK_Line_Item", "dbo", "Line", "ItemId", 1, "inv", "Item", "Id", "SET_NULL", "NO_ACTION", true, true, null]);

        var keys = MsSqlForeignKeyReader.Map(rows);

        // FK_Line_Order comes first even though it sorts after FK_Line_Item by name, so grouping
        // is not by name order.
        Assert.Equal(2, keys.Count);
        var order = keys[0];
        Assert.Equal("FK_Line_Order", order.ConstraintName);
        Assert.Equal(new ObjectName("dbo", "Order"), order.ToTable);
        Assert.Equal(new[] { "OrderYear", "OrderNo" }, order.Columns.Select(c => c.FromColumn));
        // Enabled but not trusted maps to EnabledNotValidated, and the rule texts NO_ACTION and
        // CASCADE map to their enum members.
        Assert.Equal((FkDeleteRule.Cascade, FkUpdateRule.NoAction, FkConstraintState.EnabledNotValidated, "PK_Order"),
            (order.DeleteRule, order.UpdateRule, order.State, order.ReferencedConstraintName));
        var item = keys[1];
        // The inv schema differs from dbo, so the key crosses schemas; a disabled flag wins over
        // not trusted, and a null unique constraint name stays null.
        Assert.True(item.IsCrossSchema);
        Assert.Equal((FkUpdateRule.SetNull, FkConstraintState.Disabled), (item.UpdateRule, item.State));
        Assert.Null(item.ReferencedConstraintName);

        // An enabled key with an unknown trust flag still counts as Enabled, but an unknown
        // disabled flag gives Unknown.
        Assert.Equal(FkConstraintState.Enabled, MsSqlForeignKeyReader.ParseState(false, null));
        Assert.Equal(FkConstraintState.Unknown, MsSqlForeignKeyReader.ParseState(null, null));
    }

    [Fact]
    public async Task Catalog_rows_map_to_objects_by_type_code()
    {
        // The index query, recognised by sys.indexes in its SQL, gets one index row; every other
        // query gets object rows, including a padded U code and an unknown ZZ code.
        var session = new CannedSession(Dialect, sql => sql.Contains("sys.indexes")
            ? CannedSession.Table(["OBJECT_NAME", "LAST_MODIFIED"], ["IX_Orders_Date", null])
            : CannedSession.Table(["OBJECT_NAME", "OBJECT_CODE", "LAST_MODIFIED"],
                ["Orders", "U ", new DateTime(2024, 1, 2)], ["fn_total", "IF", null], ["odd", "ZZ", null]));
        var reader = new MsSqlObjectCatalogReader(session);

        // Types are requested as index, function, table, but results come back as tables,
        // functions, then indexes, and the ZZ row is dropped.
        var read = await reader.GetObjectsOfSchemaAsync("dbo", [DbObjectType.Index, DbObjectType.Function, DbObjectType.Table]);

        Assert.True(read.TryGetValue(out var list));
        Assert.Equal(new[] { (DbObjectType.Table, "Orders"), (DbObjectType.Function, "fn_total"), (DbObjectType.Index, "IX_Orders_Date") },
            list!.Items.Select(i => (i.Object.Type, i.Object.Name.Name)));
        Assert.All(list.Items, i => Assert.Equal(CatalogInfoLevel.Complete, i.Info));
        Assert.Equal(new DateTime(2024, 1, 2), list.Items[0].Object.LastModified);
        // Asking for functions puts all four function type codes into the first statement sent.
        Assert.Contains("'U', 'FN', 'IF', 'TF'", session.Sent[0].Sql);
        // Underscore and percent are escaped with a backslash, and the text is wrapped in % for a
        // contains match.
        Assert.Equal("%a\\_b\\%%", MsSqlObjectCatalogReader.LikeContains("a_b%"));
        // Packages are not a SQL Server object type, so the request fails instead of returning an
        // empty list.
        Assert.False((await reader.GetObjectsOfSchemaAsync("dbo", [DbObjectType.Package])).IsSuccess);
    }

    [Fact]
    public void Completion_lists_and_capabilities()
    {
        // The dialect exposes the shared keyword list itself, not a copy.
        Assert.Same(MsSqlCompletionLists.Keywords, Dialect.CompletionKeywords);
        Assert.Contains("TOP (100)", Dialect.CompletionKeywords);
        Assert.Contains(Dialect.CompletionSnippets, s => s.Trigger == "top" && s.Body.StartsWith("SELECT TOP (100)"));

        var caps = Provider.Capabilities;
        Assert.True(caps.Supports(DbFeature.IndexDdl | DbFeature.Sequences | DbFeature.Synonyms | DbFeature.Rule));
        Assert.False(caps.Supports(DbFeature.Packages));
        Assert.False(caps.Supports(DbFeature.DbLinks));
    }
}
