/*
 * Checks the Db2 provider without a server: connection strings, the refusal to open sessions, and
 * the dialect's quoting, paging, parameter and splitting rules. Also covers error-code
 * classification, completion lists and capabilities. The provider and dialect are singletons read
 * through Instance.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MelraFen.Providers.Db2;

namespace MelraFen.Tests.Providers;

public class Db2ProviderTests
{
    private static readonly Db2DbProvider Provider = Db2DbProvider.Instance;
    private static readonly Db2SqlDialect Dialect = Db2SqlDialect.Instance;

    [Fact]
    public void Connection_string_joins_host_and_port_and_needs_a_database()
    {
        // No port is given, so the default 50000 is joined to the host with a colon.
        var info = new DbConnectionInfo
        {
            Provider = DbProviderId.Db2, Host = "db1", Database = "SAMPLE", UserId = "db2inst1", Password = "p;w",
        };
        info.Extra["Security"] = "SSL";
        // The password holding a semicolon is wrapped in double quotes; the fixed Connect Timeout
        // comes before the Extra entries, which are appended as given.
        Assert.Equal("Server=db1:50000;Database=SAMPLE;UID=db2inst1;PWD=\"p;w\";Connect Timeout=10;Security=SSL",
            Provider.BuildConnectionString(info));

        // A blank database is rejected, and the Sysdba mode is not supported.
        Assert.Throws<ArgumentException>(() => Provider.BuildConnectionString(new DbConnectionInfo { Host = "db1", Database = " " }));
        Assert.Throws<NotSupportedException>(() => Provider.BuildConnectionString(
            new DbConnectionInfo { Host = "db1", Database = "SAMPLE", Mode = DbConnectionMode.Sysdba }));
    }

    [Fact]
    public void Session_refuses_with_the_driver_gap_reason()
    {
        // Sessions cannot be opened: null info is an argument error, and other info throws with
        // the shared Db2DriverGap.Reason text.
        Assert.Throws<ArgumentNullException>(() => Provider.CreateSession(null!));
        var ex = Assert.Throws<NotSupportedException>(() => Provider.CreateSession(new DbConnectionInfo { Database = "SAMPLE" }));
        Assert.Equal(Db2DriverGap.Reason, ex.Message);
    }

    [Fact]
    public void Dialect_quotes_qualifies_and_limits_with_fetch_first()
    {
        Assert.Equal("\"a\"\"b\"", Dialect.QuoteIdentifier("a\"b"));
        Assert.Equal("\"HR\".\"EMP\"", Dialect.Qualify(new ObjectName("HR", "EMP")));
        // Three-part names are refused; only schema and object are accepted.
        Assert.Throws<ArgumentException>(() => Dialect.Qualify(new ObjectName("DB", "HR", "EMP")));
        // Unquoted names fold to upper case.
        Assert.Equal("EMP", Dialect.NormalizeIdentifier("emp"));
        // Paging wraps the statement as a derived table and uses FETCH FIRST; a trailing line
        // comment gets a newline before the closing parenthesis.
        Assert.Equal("SELECT * FROM (SELECT a FROM t) AS \"soldalor_page\" FETCH FIRST 50 ROWS ONLY",
            Dialect.ApplyLimit("SELECT a FROM t;", 50));
        Assert.Equal("SELECT * FROM (SELECT a FROM t -- x\n) AS \"soldalor_page\" FETCH FIRST 50 ROWS ONLY",
            Dialect.ApplyLimit("SELECT a FROM t; -- x", 50));
        // This wrap takes no offset, so passing one is not supported.
        Assert.Throws<NotSupportedException>(() => Dialect.ApplyLimit("SELECT a FROM t", 50, 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => Dialect.ApplyLimit("SELECT a FROM t", 0));
        Assert.Equal("SYSIBM.SYSDUMMY1", Dialect.DualTable);
        Assert.Equal("COALESCE(a, 0)", Dialect.NullSafe("a", "0"));
        Assert.Equal("TIMESTAMP '2024-01-02 03:04:05'", Dialect.DateLiteral(new DateTime(2024, 1, 2, 3, 4, 5), true));
    }

    [Fact]
    public void Dialect_binds_by_position_in_order_of_appearance()
    {
        // Each occurrence becomes a ?, so :id used twice appears twice in OrderedNames; markers in
        // quotes, comments and :: casts are left.
        var positional = Dialect.RewriteParametersPositional("a = :id OR b = ':x' OR c = :id -- :y\n AND d::int = :n");
        Assert.Equal("a = ? OR b = ':x' OR c = ? -- :y\n AND d::int = ?", positional.Sql);
        Assert.Equal(new[] { "id", "id", "n" }, positional.OrderedNames);
        // RewriteParameters expects the names in order of appearance and throws when the list's
        // order differs.
        Assert.Equal("x = ?", Dialect.RewriteParameters("x = :v", ["v"]));
        Assert.Throws<ArgumentException>(() => Dialect.RewriteParameters("x = :a AND y = :b", ["b", "a"]));
        // Semicolons inside quotes do not split, and empty statements are dropped.
        Assert.Equal(new[] { "a", "'x;y'", "b" }, Dialect.SplitStatements("a; 'x;y'; ;b"));
    }

    [Fact]
    public void Classifier_reads_sqlcodes()
    {
        var classifier = new Db2ErrorClassifier();
        // The listed negative codes map to kinds; the positive 551 and a null code both fall to
        // Unknown.
        Assert.Equal(DbFailureKind.NotPermitted, classifier.Classify(-551));
        Assert.Equal(DbFailureKind.NotPermitted, classifier.Classify(-30082));
        Assert.Equal(DbFailureKind.ResourceConflict, classifier.Classify(-104));
        Assert.Equal(DbFailureKind.Unknown, classifier.Classify(551));
        Assert.Equal(DbFailureKind.Unknown, classifier.Classify(null));
    }

    [Fact]
    public void Completion_lists_and_capabilities()
    {
        // The dialect hands out the shared keyword list itself, the same instance.
        Assert.Same(Db2CompletionLists.Keywords, Dialect.CompletionKeywords);
        Assert.Contains("FETCH FIRST 100 ROWS ONLY", Dialect.CompletionKeywords);
        Assert.Contains(Dialect.CompletionSnippets, s => s.Trigger == "top" && s.Body.EndsWith("FETCH FIRST 100 ROWS ONLY"));

        var caps = Provider.Capabilities;
        // The combined flags are reported supported, while Awr and Sequences are not.
        Assert.True(caps.Supports(DbFeature.ExecutionPlan | DbFeature.Packages | DbFeature.Scheduler));
        Assert.False(caps.Supports(DbFeature.Awr));
        Assert.False(caps.Supports(DbFeature.Sequences));
    }
}
