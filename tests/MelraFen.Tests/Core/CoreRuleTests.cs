using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;
using MelraFen.Core.Optimization;
using MelraFen.Core.Optimization.PlSql;
using MelraFen.Core.Providers;
using MelraFen.Core.Services;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.SqlBuilder;
using MelraFen.Providers.MySql;
using MelraFen.Providers.Oracle;

namespace MelraFen.Tests.Core;

/// <summary>Connections: password masking, the old model's bridge, the provider registry.</summary>
public class CoreConnectionRuleTests
{
    [Fact]
    public void Scrub_masks_password_values_and_identified_by_but_keeps_the_keys()
    {
        // The password value is quoted and holds a semicolon, so the scrubber must mask the whole
        // quoted value and keep the ";Data Source=db" after it. The count of 2 is one Password
        // value plus one IDENTIFIED BY value.
        var (text, count) = CredentialScrubber.Scrub(
            "User Id=scott;Password=\"ti;ger\";Data Source=db; ALTER USER bob IDENTIFIED BY s3cret;");

        Assert.Equal("User Id=scott;Password=****;Data Source=db; ALTER USER bob IDENTIFIED BY ****;", text);
        Assert.Equal(2, count);
        // Text with nothing to mask comes back unchanged, with a count of zero.
        Assert.Equal(("Data Source=db", 0), CredentialScrubber.Scrub("Data Source=db"));
    }

    [Fact]
    public void Bridge_carries_every_field_of_the_old_model_and_refuses_an_unknown_mode()
    {
        var old = new ConnectionInfo
        {
            Name = "prod", Host = "h", Port = 1522, ServiceName = "ORCL", UserId = "sys", Password = "pw",
            Mode = ConnectionMode.Sysdba, InputMethod = ConnectionInputMethod.TnsAlias,
            TnsAlias = "PROD", TnsAdmin = "/tns", RawConnectionString = "raw",
        };

        // The old ServiceName arrives as Database, and the provider id comes from the argument
        // rather than from the old model.
        var neutral = old.ToNeutral(DbProviderId.Oracle);

        Assert.Equal((DbProviderId.Oracle, "prod", "h", 1522, "ORCL", "sys", "pw"),
            (neutral.Provider, neutral.Name, neutral.Host, neutral.Port, neutral.Database, neutral.UserId, neutral.Password));
        Assert.Equal((DbConnectionMode.Sysdba, ConnectionInputMethod.TnsAlias, "PROD", "/tns", "raw"),
            (neutral.Mode, neutral.InputMethod, neutral.TnsAlias, neutral.TnsAdmin, neutral.RawConnectionString));
        // A mode outside the enum throws instead of falling back to some default mode.
        Assert.Throws<ArgumentOutOfRangeException>(() => ConnectionInfoBridge.ToNeutralMode((ConnectionMode)99));
    }

    [Fact]
    public void Default_registry_refuses_unknown_ignores_a_repeat_and_rejects_a_second_instance()
    {
        // A provider whose Id is Unknown is refused with ArgumentException before anything is
        // stored.
        Assert.Throws<ArgumentException>(() => DbProviderRegistry.RegisterDefault(new UnknownProvider()));

        // This call's return value is not asserted because the default registry is static, and
        // earlier use in the same process may already hold this instance.
        DbProviderRegistry.RegisterDefault(MySqlDbProvider.Instance);
        // Registering the very same instance again returns false rather than throwing.
        Assert.False(DbProviderRegistry.RegisterDefault(MySqlDbProvider.Instance));
        // A second, different instance for an id already held throws.
        Assert.Throws<InvalidOperationException>(() => DbProviderRegistry.RegisterDefault(new MySqlDbProvider()));
        Assert.Same(MySqlDbProvider.Instance, DbProviderRegistry.CreateDefault().Get(DbProviderId.MySql));
    }

    /// <summary>The one provider that claims no product; no real provider does.</summary>
    private sealed class UnknownProvider : DbProviderBase
    {
        /// <summary>
        /// Only Id is read on the refused path, so every other member throws to show it is never
        /// reached.
        /// </summary>
        public override DbProviderId Id => DbProviderId.Unknown;
        public override string DisplayName => "?";
        public override int DefaultPort => 0;
        public override string LocalizationPrefix => "?";
        public override ISqlDialect Dialect => throw new NotSupportedException();
        public override IProviderCapabilities Capabilities => throw new NotSupportedException();
        protected override string BuildVendorConnectionString(DbConnectionInfo info, int port) => throw new NotSupportedException();
        public override IDbSession CreateSession(DbConnectionInfo info) => throw new NotSupportedException();
        public override IMetadataRepository CreateMetadataRepository(IDbSession session) => throw new NotSupportedException();
        public override IErrorTranslator CreateErrorTranslator() => throw new NotSupportedException();
    }
}

/// <summary>PL/SQL control flow and plan-based tuning rules.</summary>
public class CoreFlowRuleTests
{
    [Fact]
    public void Control_flow_finds_nested_loops_and_cuts_off_code_after_return()
    {
        const string source = """
            PROCEDURE p IS
            BEGIN
              FOR i IN 1..10 LOOP
                WHILE x < i LOOP
                  x := x + 1;
                END LOOP;
              END LOOP;
              RETURN;
              x := 0;
            END;
            """;
        // Single asserts that the procedure splits into exactly one unit.
        var unit = PlSqlSourceSplitter.Split(PlSqlStatementReader.Read(source), "P").Single();
        var cfg = new PlSqlCfgBuilder().Build(unit.Name, unit.Statements);
        var dom = cfg.Dominators!;

        Assert.True(cfg.IsComplete, cfg.IncompleteReason);
        Assert.Equal([PlSqlStatementKind.ForRangeLoop, PlSqlStatementKind.WhileLoop],
            cfg.Loops.Select(l => l.HeaderStatement!.Kind));
        // Depth counts from 1 at the outermost loop, so the WHILE inside the FOR is at depth 2.
        Assert.Equal([1, 2], cfg.Loops.Select(l => l.Depth));
        // Every path into the WHILE header passes through the FOR header.
        Assert.True(dom.Dominates(cfg.Loops[0].Header, cfg.Loops[1].Header));

        // The assignment after RETURN gets a block that no path from the entry reaches.
        var dead = cfg.BlockOf(cfg.Statements.Single(s => s.Raw.Contains("x := 0")).Index);
        Assert.False(dom.IsReachable(dead));
        // Unreachable blocks are left out, and every reachable block must be dominated by the
        // entry.
        Assert.True(cfg.Blocks.Where(b => dom.IsReachable(b.Id)).All(b => dom.Dominates(cfg.EntryBlock, b.Id)));
    }

    [Fact]
    public void Package_member_keeps_its_local_procedure_and_finds_a_labelled_loop()
    {
        const string source = """
            PACKAGE BODY pk IS
            PROCEDURE p IS
              PROCEDURE q IS
              BEGIN
                NULL;
              END;
            BEGIN
              <<outer>>
              LOOP
                EXIT WHEN x > 5;
              END LOOP;
            END;
            PROCEDURE r IS
            BEGIN
              NULL;
            END;
            END;
            """;
        var units = PlSqlSourceSplitter.Split(PlSqlStatementReader.Read(source), "PK");
        var p = units.Single(u => u.Name == "P");

        // The package body is a unit under the name passed in, followed by its top-level members.
        // The local procedure Q stays inside P and is not a unit of its own.
        Assert.Equal(["PK", "P", "R"], units.Select(u => u.Name));
        Assert.Equal(PlSqlStatementKind.LoopStart,
            Assert.Single(new PlSqlCfgBuilder().Build(p.Name, p.Statements).Loops).HeaderStatement!.Kind);
    }

    [Fact]
    public void Order_by_cost_warns_on_a_costly_sort_and_skips_small_and_top_n_sorts()
    {
        // Every plan sorts a full scan and has TotalCost 1000, so only the sort's cost, its
        // options and the scanned rows vary between cases.
        static ExecutionPlanTree Plan(string options, long sortCost, long rows)
        {
            var scan = new ExecutionPlanNode { Operation = "TABLE ACCESS", Options = "FULL", Cost = 100, Cardinality = rows };
            var sort = new ExecutionPlanNode { Operation = "SORT", Options = options, Cost = sortCost };
            sort.Children.Add(scan);
            return new ExecutionPlanTree { Root = sort, AllNodes = [sort, scan], TotalCost = 1000 };
        }
        var rule = new OrderByCostRule();

        // A sort cost of 900 out of a total of 1000 gives a warning.
        var hint = Assert.Single(rule.Evaluate("", Plan("ORDER BY", 900, 50)));
        Assert.Equal(("ORD001", HintSeverity.Warning), (hint.RuleId, hint.Severity));
        // A cheap sort over 20,000 scanned rows still gives an Info hint, while the same cost over
        // 50 rows gives nothing.
        Assert.Equal(HintSeverity.Info, Assert.Single(rule.Evaluate("", Plan("ORDER BY", 110, 20_000))).Severity);
        Assert.Empty(rule.Evaluate("", Plan("ORDER BY", 110, 50)));
        // A STOPKEY sort is skipped even at a high cost over 50,000 rows.
        Assert.Empty(rule.Evaluate("", Plan("ORDER BY STOPKEY", 900, 50_000)));
    }
}

/// <summary>Rules of the table designer's snapshot and of the usage search's line numbers.</summary>
public class CoreModelRuleTests
{
    [Fact]
    public void Table_snapshot_finds_columns_by_any_case_picks_the_pk_and_refuses_columns_it_cannot_rebuild()
    {
        // Only the name and the virtual and identity flags vary; every other positional field is
        // null or false.
        static SnapshotColumn Col(string name, bool isVirtual = false, bool identity = false) =>
            new(name, "NUMBER", null, null, null, null, null, false, null, null, IsVirtual: isVirtual, IsIdentity: identity);
        var pk = new SnapshotConstraint("PK_T", "P", ["ID"]);
        var plain = new TableSnapshot("HR", "T", [Col("ID"), Col("AMT")],
            [new SnapshotConstraint("UK_T", "U", ["AMT"]), pk], [], [], null);

        Assert.Equal("AMT", plain.FindColumn("amt")?.Name);
        // The primary key is found by type "P" even though it is listed after the unique
        // constraint.
        Assert.Same(pk, plain.PrimaryKey);
        Assert.False(plain.HasUnsupportedColumns);

        var odd = plain with { Columns = [Col("ID", identity: true), Col("V", isVirtual: true)] };
        Assert.True(odd.HasUnsupportedColumns);
        // There is one reason for each unsupported column: the identity ID and the virtual V.
        Assert.Equal(2, odd.UnsupportedColumnReasons.Count);
    }

    [Fact]
    public void Source_line_index_maps_offsets_to_one_based_lines()
    {
        var index = SourceLineIndex.BuildLineIndex("ab\ncd\n\nx");

        Assert.Equal([0, 3, 6, 7], index);
        Assert.Equal([1, 1, 2, 3, 4, 4], new[] { 0, 2, 3, 6, 7, 99 }.Select(o => SourceLineIndex.LineOf(index, o)));
    }
}

/// <summary>Bind variables that the run hook asks for and substitutes before a script is sent.</summary>
public class CoreBindVariableRuleTests
{
    [Fact]
    public void Binds_in_literals_and_comments_are_skipped_and_real_binds_take_rendered_literals()
    {
        var dialect = OracleSqlDialect.Instance;
        // ':skip' sits inside a string literal, :gone in a line comment and :hidden in a block
        // comment, so none of them is a bind.
        const string sql = "SELECT ':skip' FROM t -- :gone\nWHERE id = :id AND name = :name /* :hidden */";

        var scan = BindVariableScanner.Extract(sql, dialect);
        Assert.Equal(BindScanStatus.Ok, scan.Status);
        Assert.Equal(["id", "name"], scan.Names);

        // In Auto mode "7" is rendered as a bare number, and "O'Neil" as a quoted literal with its
        // quote doubled.
        var done = BindVariableScanner.Substitute(sql, dialect,
            [new("id", BindValueKind.Auto, "7"), new("name", BindValueKind.Auto, "O'Neil")]);
        Assert.Equal("SELECT ':skip' FROM t -- :gone\nWHERE id = 7 AND name = 'O''Neil' /* :hidden */", done.Sql);

        // A bind left without a value gives no SQL, so the run hook cancels instead of sending it.
        var partial = BindVariableScanner.Substitute(sql, dialect,
            [new("id", BindValueKind.Auto, "7")]);
        Assert.Null(partial.Sql);
    }
}
