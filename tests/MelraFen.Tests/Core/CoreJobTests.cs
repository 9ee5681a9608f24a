using MelraFen.Core.Optimization;
using MelraFen.Core.Services;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.SqlBuilder;

namespace MelraFen.Tests.Core;

/// <summary>Jobs of the main window whose work is Core's and needs no database.</summary>
public class CoreJobTests
{
    [Fact]
    public void Format_sql_puts_each_clause_on_its_own_line_and_keeps_the_text()
    {
        var outcome = SqlPrettyFormatter.Format("select a,b from t where a=1 order by b");

        Assert.False(outcome.Skipped);
        var lines = outcome.Text.Split('\n').Select(l => l.Trim()).ToList();
        Assert.Contains(lines, l => l.StartsWith("FROM", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(lines, l => l.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(lines, l => l.StartsWith("ORDER BY", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("", SqlPrettyFormatter.Format("   ").Text.Trim());
    }

    [Fact]
    public void Crud_skeletons_bind_every_column_by_name()
    {
        var cols = new[] { "ID", "NAME" };
        Assert.Contains(":NAME", CrudSqlTemplateBuilder.BuildInsert("HR.EMP", cols));
        Assert.Contains("NAME = :NAME", CrudSqlTemplateBuilder.BuildUpdate("HR.EMP", ["NAME"], ["ID"]));
        Assert.EndsWith("WHERE 1=1", CrudSqlTemplateBuilder.BuildUpdate("HR.EMP", ["NAME"], []));
        Assert.StartsWith("SELECT ID", CrudSqlTemplateBuilder.BuildSelect("HR.EMP", cols));
        Assert.Contains("ID = :ID", CrudSqlTemplateBuilder.BuildDelete("HR.EMP", ["ID"]));
    }

    [Fact]
    public void Static_analysis_flags_having_without_aggregate_and_literals_instead_of_binds()
    {
        var hints = new SqlOptimizer().Analyze(
            "SELECT dept, COUNT(*) FROM emp WHERE status = 'A' AND id = 42 GROUP BY dept HAVING dept = 10");

        Assert.Contains(hints, h => h.RuleId == "HAV001");
        Assert.Contains(hints, h => h.RuleId == "LIT001");
        Assert.DoesNotContain(new SqlOptimizer().Analyze("SELECT dept FROM emp WHERE id = :id GROUP BY dept HAVING COUNT(*) > :n"),
            h => h.RuleId is "HAV001" or "LIT001");
    }

    [Fact]
    public void Row_limit_policy_maps_the_combo_and_refuses_caps_it_does_not_offer()
    {
        Assert.Equal(RowLimitPolicy.Default, RowLimitPolicy.FromComboIndex(null));
        foreach (var limit in RowLimitPolicy.Allowed)
            Assert.Equal(limit, RowLimitPolicy.FromComboIndex(RowLimitPolicy.ToComboIndex(limit)));

        var unlimited = RowLimitPolicy.Apply("SELECT * FROM t", RowLimitPolicy.Unlimited, null, _ => false, true);
        Assert.False(unlimited.Applied);
        Assert.Equal("SELECT * FROM t", unlimited.Sql);
        var block = RowLimitPolicy.Apply("BEGIN NULL; END;", 50, null, _ => true, true);
        Assert.False(block.Applied);
        Assert.Equal(RowLimitSkipReason.ProceduralBlock, block.Reason);
    }

    [Fact]
    public void Completion_catalog_offers_tables_and_columns_it_was_given()
    {
        var catalog = new SqlCompletionCatalog();
        catalog.SetTables(["EMPLOYEES", "DEPARTMENTS"]);
        catalog.SetColumns("EMPLOYEES", ["EMP_ID", "EMP_NAME"]);

        Assert.Contains(catalog.GetCompletions("emp"), i => i.Text == "EMPLOYEES");
        Assert.Equal(["EMP_ID", "EMP_NAME"], catalog.GetColumnCompletions("EMPLOYEES").Select(i => i.Text).Order());
        Assert.False(catalog.HasColumns("DEPARTMENTS"));
    }

    [Fact]
    public async Task Workspace_keeps_a_work_and_restores_its_previous_text()
    {
        var root = Path.Combine(Path.GetTempPath(), "melrafen-ws-" + Guid.NewGuid().ToString("N"));
        try
        {
            var ws = new WorkspaceService(root);
            await ws.WriteSqlAsync("w1", "SELECT 1 FROM dual");
            await ws.WriteSqlAsync("w1", "SELECT 2 FROM dual");
            Assert.Equal("SELECT 2 FROM dual", await ws.ReadSqlAsync("w1"));
            Assert.True(ws.HasPreviousSql("w1"));

            Assert.True(await ws.RestorePreviousSqlAsync("w1"));
            Assert.Equal("SELECT 1 FROM dual", await ws.ReadSqlAsync("w1"));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
