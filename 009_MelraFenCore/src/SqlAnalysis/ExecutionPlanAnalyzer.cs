using System.Data;
using System.Text.RegularExpressions;
using MelraFen.Core.Models;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// Execution plan (via DBMS_XPLAN) analyzer.
/// </summary>
public class ExecutionPlanAnalyzer
{
    /// <summary>
    /// Parses the results of DBMS_XPLAN.DISPLAY into a tree structure.
    /// </summary>
    public ExecutionPlanTree Parse(DataTable planTable)
    {
        // Only the first column of each row is read. A null cell becomes an empty line, which the
        // regex skips.
        var lines   = planTable.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? "").ToList();
        var rawJoin = string.Join(Environment.NewLine, lines);

        var tree = new ExecutionPlanTree { RawText = rawJoin };

        // DBMS_XPLAN output line: | Id | Operation | Name | Rows | Bytes | Cost (%CPU) | Time |
        var nodeRegex = new Regex(
            @"^\|\s*\*?\s*(?<id>\d+)\s*\|(?<op>[^|]+?)\s*\|\s*(?<name>[^|]*?)\s*\|\s*(?<rows>[^|]*?)\s*\|\s*(?<bytes>[^|]*?)\s*\|\s*(?<cost>[^|]*?)\s*\|",
            RegexOptions.Compiled);

        foreach (var line in lines)
        {
            var m = nodeRegex.Match(line);
            // Header, separator and predicate lines have no numeric Id cell, so they are skipped.
            if (!m.Success) continue;

            var rawOp  = m.Groups["op"].Value;
            ParseOperation(rawOp, out var op, out var options);

            // The Id is always digits here, so only a value too large for int falls back to 0.
            var node = new ExecutionPlanNode
            {
                Id          = int.TryParse(m.Groups["id"].Value.Trim(), out var id) ? id : 0,
                Depth       = Math.Max(0, CountLeadingSpaces(rawOp) - 1),
                Operation   = op,
                Options     = options,
                ObjectName  = m.Groups["name"].Value.Trim(),
                Cardinality = ParseLong(m.Groups["rows"].Value),
                Bytes       = ParseLong(m.Groups["bytes"].Value),
                Cost        = ParseLong(m.Groups["cost"].Value.Split('(')[0])
            };

            tree.AllNodes.Add(node);
        }

        BuildTree(tree);
        // With no matching lines Root stays null and TotalCost is 0.
        tree.TotalCost = tree.Root?.Cost ?? 0;
        return tree;
    }

    /// <summary>
    /// Nesting is recovered by walking in plan order with a stack: a node's parent is the
    /// nearest open node with a smaller depth.
    /// </summary>
    private static void BuildTree(ExecutionPlanTree tree)
    {
        if (tree.AllNodes.Count == 0) return;

        var stack = new Stack<ExecutionPlanNode>();
        foreach (var node in tree.AllNodes)
        {
            // Example: depths 0,1,2,1. The fourth node pops the depth-2 and depth-1 nodes and
            // hangs under the depth-0 node.
            while (stack.Count > 0 && stack.Peek().Depth >= node.Depth)
                stack.Pop();

            if (stack.Count > 0)
            {
                node.ParentId = stack.Peek().Id;
                stack.Peek().Children.Add(node);
            }
            else
            {
                // A node with no open ancestor replaces Root, so with several top-level nodes the
                // last one wins.
                tree.Root = node;
            }

            stack.Push(node);
        }
    }

    /// <summary>
    /// Separates Operation from Options. Body sample: SELECT STATEMENT / TABLE ACCESS FULL /
    /// INDEX RANGE SCAN / INDEX UNIQUE SCAN / VIEW / NESTED LOOPS / HASH JOIN / SORT ORDER BY ...
    /// </summary>
    private static void ParseOperation(string raw, out string op, out string opts)
    {
        var text = raw.TrimStart();

        // Known option terms, matched against the end of the operation text
        var knownOptions = new[]
        {
            "FULL", "BY INDEX ROWID", "BY INDEX ROWID BATCHED",
            "RANGE SCAN", "UNIQUE SCAN", "FAST FULL SCAN", "SKIP SCAN"
        };

        // The first suffix that matches wins. "TABLE ACCESS BY INDEX ROWID BATCHED" ends with
        // BATCHED, so only the longer term matches it. Text with no listed suffix keeps the whole
        // text as Operation.
        foreach (var opt in knownOptions)
        {
            if (text.EndsWith(opt, StringComparison.OrdinalIgnoreCase))
            {
                op   = text[..^opt.Length].Trim();
                opts = opt;
                return;
            }
        }

        op   = text;
        opts = string.Empty;
    }

    private static int CountLeadingSpaces(string s)
    {
        int count = 0;
        foreach (var ch in s) { if (ch == ' ') count++; else break; }
        return count;
    }

    private static long? ParseLong(string s)
    {
        // "1,234" gives 1234, "12K" gives 12000 and "3M" gives 3000000. Anything still not a whole
        // number gives null, not 0.
        s = s.Trim().Replace(",", "").Replace("K", "000").Replace("M", "000000");
        return long.TryParse(s, out var v) ? v : null;
    }
}
