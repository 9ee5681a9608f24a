using System.Data;
using MelraFen.Core.Optimization;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.Workspace;

namespace MelraFen.Tests.Core;

/// <summary>Non-UI logic the main window's jobs reach: explain plan → hints, saving into the workspace.</summary>
public class MainWindowJobTests
{
    [Fact]
    public void Explain_plan_parsed_from_dbms_xplan_feeds_the_optimizer()
    {
        var plan = new DataTable();
        plan.Columns.Add("PLAN_TABLE_OUTPUT", typeof(string));
        plan.Rows.Add("| Id  | Operation         | Name | Rows  | Bytes | Cost (%CPU)| Time     |");
        // The Cost column holds the cost followed by the CPU percentage in parentheses.
        plan.Rows.Add("|   0 | SELECT STATEMENT  |      | 50000 |  1000K|   120   (1)| 00:00:01 |");
        plan.Rows.Add("|   1 |  TABLE ACCESS FULL| EMP  | 50000 |  1000K|   120   (1)| 00:00:01 |");

        var tree = new ExecutionPlanAnalyzer().Parse(plan);
        var result = new SqlOptimizer().Run("SELECT * FROM emp", tree);

        Assert.Equal(2, tree.AllNodes.Count);
        Assert.True(tree.AllNodes[1].IsFullTableScan);
        Assert.Contains(result.Hints, h => h.RuleId == "FTS001");

        var nested = new DataTable();
        nested.Columns.Add("PLAN_TABLE_OUTPUT", typeof(string));
        // This plan has no header row, and the "*" before Id 2 must not stop the row from being
        // parsed.
        nested.Rows.Add("|   0 | SELECT STATEMENT            |        |     1 |    20 |     3   (0)| 00:00:01 |");
        nested.Rows.Add("|   1 |  TABLE ACCESS BY INDEX ROWID| EMP    |     1 |    20 |     3   (0)| 00:00:01 |");
        nested.Rows.Add("|*  2 |   INDEX RANGE SCAN          | EMP_IX |     1 |       |     2   (0)| 00:00:01 |");

        var deep = new ExecutionPlanAnalyzer().Parse(nested);

        Assert.Equal(3, deep.AllNodes.Count);
        Assert.Equal(0, deep.Root!.Id);
        // Depth follows the indent of the operation name: two leading spaces give depth 2 under
        // node 1.
        Assert.Equal((2, 1), (deep.AllNodes[2].Depth, deep.AllNodes[2].ParentId));
        // TotalCost is the root's cost of 3, not the sum of all nodes.
        Assert.Equal(3, deep.TotalCost);
    }

    [Fact]
    public void Duplicate_work_title_is_found_trimmed_and_case_insensitive_among_works_only()
    {
        var siblings = new[]
        {
            new WorkspaceSibling("Monthly report", IsWork: false),
            new WorkspaceSibling("  monthly REPORT ", IsWork: true),
        };

        // The match trims and ignores case; the non-work sibling with the exact name is skipped.
        Assert.Equal(siblings[1], WorkspaceNameGuard.FindDuplicate("Monthly report", siblings));
        Assert.Null(WorkspaceNameGuard.FindDuplicate("Weekly", siblings));
        // A blank title never counts as a duplicate.
        Assert.Null(WorkspaceNameGuard.FindDuplicate("   ", siblings));
    }

    [Fact]
    public void Save_route_asks_when_the_linked_work_is_gone_and_otherwise_follows_the_preference()
    {
        // With no linked work title and a false flag, the route is Ask with the picked work, even
        // though the preference is AlwaysFile.
        var broken = SaveTargetResolver.Resolve(new SaveContext("w1", null, false, "w2", "Picked", SaveDefaultPreference.AlwaysFile));
        var linked = SaveTargetResolver.Resolve(new SaveContext("w1", "Linked", true, "w2", "Picked", SaveDefaultPreference.AlwaysWorkspace));

        Assert.Equal(new SaveRoute(SaveTargetKind.Ask, "w2", "Picked"), broken);
        Assert.Equal(new SaveRoute(SaveTargetKind.Work, "w1", "Linked"), linked);
        Assert.Equal(SaveDefaultPreference.AlwaysFile, SaveDefaultPreferences.Parse(SaveDefaultPreferences.ToStorageValue(SaveDefaultPreference.AlwaysFile), out var known));
        Assert.True(known);
    }
}
