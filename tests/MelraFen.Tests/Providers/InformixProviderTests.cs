/*
 * Checks the Informix provider without a server: connection strings and the refused session. It
 * covers the dialect's paging with SKIP and FIRST, quoting and literals, and positional parameters
 * that leave Informix's own colons alone. It ends with the completion lists and the capabilities.
 */
using MelraFen.Abstractions;
using MelraFen.Providers.Informix;

namespace MelraFen.Tests.Providers;

public class InformixProviderTests
{
    private static readonly InformixDbProvider Provider = InformixDbProvider.Instance;
    private static readonly InformixSqlDialect Dialect = InformixSqlDialect.Instance;

    [Fact]
    public void Connection_string_names_host_service_and_server()
    {
        // With no port the Service defaults to 9088; the server entry is found under lower-case
        // server here and Server below, and other Extra entries follow at the end.
        var info = new DbConnectionInfo { Host = "ifx1", Database = "stores", UserId = "informix", Password = "pw" };
        info.Extra["server"] = "ol_informix";
        info.Extra["Client_Locale"] = "en_us.utf8";
        Assert.Equal("Host=ifx1;Service=9088;Server=ol_informix;Protocol=onsoctcp;Database=stores;UID=informix;PWD=pw;Client_Locale=en_us.utf8",
            Provider.BuildConnectionString(info));

        // Without a database the Database part is left out, and the given port replaces the
        // default.
        var noDatabase = new DbConnectionInfo { Host = "ifx1", Port = 9090, UserId = "u", Password = "p" };
        noDatabase.Extra["Server"] = "ol";
        Assert.Equal("Host=ifx1;Service=9090;Server=ol;Protocol=onsoctcp;UID=u;PWD=p", Provider.BuildConnectionString(noDatabase));

        // Host alone, with no Server entry or login, is rejected, and Sysoper mode is not
        // supported.
        Assert.Throws<ArgumentException>(() => Provider.BuildConnectionString(new DbConnectionInfo { Host = "ifx1" }));
        Assert.Throws<NotSupportedException>(() => Provider.BuildConnectionString(
            new DbConnectionInfo { Host = "ifx1", Mode = DbConnectionMode.Sysoper }));
    }

    [Fact]
    public void Session_refuses_with_the_driver_gap_reason()
    {
        Assert.Throws<ArgumentNullException>(() => Provider.CreateSession(null!));
        // Any info, even an empty one, gets the Informix driver gap text; the provider still
        // reports its id and hands out the same dialect instance.
        var ex = Assert.Throws<NotSupportedException>(() => Provider.CreateSession(new DbConnectionInfo()));
        Assert.Equal(InformixDriverGap.Reason, ex.Message);
        Assert.Equal(DbProviderId.Informix, Provider.Id);
        Assert.Same(Dialect, Provider.Dialect);
    }

    [Fact]
    public void Dialect_limits_with_skip_and_first()
    {
        // Pages with SELECT FIRST n over a derived table whose alias is unquoted and has no AS; an
        // offset becomes SKIP placed before FIRST.
        Assert.Equal("SELECT FIRST 50 * FROM (SELECT a FROM t) soldalor_page", Dialect.ApplyLimit("SELECT a FROM t;", 50));
        Assert.Equal("SELECT SKIP 100 FIRST 50 * FROM (SELECT a FROM t) soldalor_page", Dialect.ApplyLimit("SELECT a FROM t", 50, 100));
        // Zero rows or a negative skip is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => Dialect.ApplyLimit("SELECT a FROM t", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Dialect.ApplyLimit("SELECT a FROM t", 5, -1));
    }

    [Fact]
    public void Dialect_quotes_qualifies_and_writes_literals()
    {
        Assert.Equal("\"customer\"", Dialect.QuoteIdentifier("customer"));
        Assert.Equal("\"informix\".\"customer\"", Dialect.Qualify(new ObjectName("informix", "customer")));
        // Three-part names are refused here too.
        Assert.Throws<ArgumentException>(() => Dialect.Qualify(new ObjectName("stores", "informix", "customer")));
        // Unquoted names fold to lower case.
        Assert.Equal("customer", Dialect.NormalizeIdentifier("CUSTOMER"));
        Assert.Equal("sysmaster:sysdual", Dialect.DualTable);
        Assert.Equal("NVL(a, 0)", Dialect.NullSafe("a", "0"));
        Assert.Equal("a || b", Dialect.Concat("a", "b"));
        Assert.Equal("'it''s'", Dialect.StringLiteral("it's"));
        // Datetime literals use DATETIME (...) YEAR TO SECOND; a date alone becomes MDY with
        // month, day and year, so 2 January 2024 gives MDY(1, 2, 2024).
        Assert.Equal("DATETIME (2024-01-02 03:04:05) YEAR TO SECOND", Dialect.DateLiteral(new DateTime(2024, 1, 2, 3, 4, 5), true));
        Assert.Equal("MDY(1, 2, 2024)", Dialect.DateLiteral(new DateTime(2024, 1, 2), false));
    }

    [Fact]
    public void Dialect_binds_by_position_and_leaves_database_colons()
    {
        // Colons in sysmaster:sysdual and b::int are not markers; :a and :b become ? in their
        // order of appearance.
        Assert.Equal("SELECT 1 FROM sysmaster:sysdual WHERE a = ? AND b::int = ?",
            Dialect.RewriteParameters("SELECT 1 FROM sysmaster:sysdual WHERE a = :a AND b::int = :b", ["a", "b"]));
        // The colon in stores@ol:customer stays, :c becomes ? even with an empty name list, and :x
        // inside braces, an Informix comment, is left as written.
        Assert.Equal("SELECT * FROM stores@ol:customer WHERE c = ? { :x }",
            Dialect.RewriteParameters("SELECT * FROM stores@ol:customer WHERE c = :c { :x }", []));
        // Names listed out of their order of appearance are refused.
        Assert.Throws<ArgumentException>(() => Dialect.RewriteParameters("x = :a AND y = :b", ["b", "a"]));
        // Semicolons inside braces and quotes do not split, and the trailing semicolon leaves no
        // empty statement.
        Assert.Equal(new[] { "a", "{ x; }\nb", "'c;d'" }, Dialect.SplitStatements("a; { x; }\nb; 'c;d';"));
    }

    [Fact]
    public void Completion_lists_and_capabilities()
    {
        Assert.Same(InformixCompletionLists.Keywords, Dialect.CompletionKeywords);
        Assert.Same(InformixCompletionLists.Snippets, Dialect.CompletionSnippets);
        // The dual table name is offered as a completion keyword, and the pag snippet opens with a
        // SKIP 0 FIRST 100 page.
        Assert.Contains(Dialect.DualTable, Dialect.CompletionKeywords);
        Assert.Contains(Dialect.CompletionSnippets, s => s.Trigger == "pag" && s.Body.StartsWith("SELECT SKIP 0 FIRST 100"));

        var caps = Provider.Capabilities;
        // The combined feature flags are reported supported; Packages and DbLinks are not.
        Assert.True(caps.Supports(DbFeature.ExecutionPlan | DbFeature.Synonyms | DbFeature.Sequences | DbFeature.Scheduler));
        Assert.False(caps.Supports(DbFeature.Packages));
        Assert.False(caps.Supports(DbFeature.DbLinks));
    }
}
