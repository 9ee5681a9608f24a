/*
 * Exercises the diagram rules through small hand-built inputs: the PlantUML layout (ranking, cycle
 * edges, crossing counts, package clusters), the exporter's legacy and readable output,
 * level-to-level DFD balancing, sharing of Mermaid classDef blocks in the appendix, external tool
 * path resolution, font coverage read from a font file's cmap, and the empty-source check in
 * render planning. Each test builds its own input, mostly through the Graph helper, calls one
 * static or freshly constructed component, and asserts on the values it returns, so no state is
 * shared between tests.
 */
using MelraFen.Diagrams;
using MelraFen.Diagrams.Dfd;
using MelraFen.Diagrams.Export;
using MelraFen.Diagrams.MiniSpec;
using MelraFen.Diagrams.Report;

namespace MelraFen.Tests.Diagrams;

/// <summary>The rules under the diagram jobs.</summary>
public sealed class DiagramRuleTests
{
    /// <summary>
    /// Builds nodes n0..n(nodes-1) with labels like "PKG0.P0". Because % binds tighter than +,
    /// even-indexed nodes fall in PKG0 and odd ones in PKG1, e.g. n3 gets "PKG1.P3". Edge pairs are
    /// indices turned into those ids.
    /// </summary>
    private static DiagramGraph Graph(int nodes, params (int From, int To)[] edges) => new()
    {
        Nodes = Enumerable.Range(0, nodes).Select(i => new DiagramNode { Id = "n" + i, Label = "PKG" + i % 2 + ".P" + i }).ToList(),
        Edges = edges.Select(e => new DiagramEdge { Source = "n" + e.From, Target = "n" + e.To }).ToList(),
    };

    [Fact]
    public void Layout_ranks_nodes_keeps_cycles_and_never_adds_crossings()
    {
        // Edges 0→1→2→0 form a loop; 0→3→4 and 1→4 hang off it. A zero threshold yields no
        // clusters in this case.
        var layout = PlantUmlLayout.Compute(Graph(5, (0, 1), (1, 2), (2, 0), (0, 3), (3, 4), (1, 4)), clusterThreshold: 0);

        // Only n2→n0, the edge that closes the loop, is reported as a cycle edge; the rest of the
        // loop keeps its direction.
        Assert.Equal(new[] { ("n2", "n0") }, layout.CycleEdges);
        // With the closing edge set aside, the chain n0→n1→n2 gives ranks 0, 1 and 2.
        Assert.Equal((0, 1, 2), (layout.Ranks["n0"], layout.Ranks["n1"], layout.Ranks["n2"]));
        Assert.Equal(5, layout.NodeOrder.Count);
        // Crossing reduction may leave the count unchanged but must not raise it.
        Assert.True(layout.CrossingsAfter <= layout.CrossingsBefore);
        Assert.Empty(layout.Clusters);
    }

    [Fact]
    public void Layout_clusters_by_package_only_above_the_threshold()
    {
        var graph = Graph(6, (0, 1), (2, 3), (4, 5));
        // Six nodes with a threshold of 6 give no clusters, while a threshold of 5 does, so
        // clustering needs more nodes than the threshold.
        Assert.Empty(PlantUmlLayout.Compute(graph, clusterThreshold: 6).Clusters);
        var clusters = PlantUmlLayout.Compute(graph, clusterThreshold: 5).Clusters;
        // Cluster names are the label text before the dot, PKG0 first.
        Assert.Equal(new[] { "PKG0", "PKG1" }, clusters.Select(c => c.Name));
        // The even-indexed nodes make up PKG0, as the Graph helper's labels dictate.
        Assert.Equal(new[] { "n0", "n2", "n4" }, clusters[0].NodeIds.OrderBy(n => n));
    }

    [Fact]
    public void Legacy_options_write_no_layout_and_readable_ones_bundle_cluster_edges()
    {
        // All three edges run from a PKG0 node to a PKG1 node, so after clustering they bundle
        // into one package edge counted ×3.
        var graph = Graph(6, (0, 1), (0, 3), (2, 5));
        // Export without options produces no direction or package lines.
        var legacy = new PlantUmlExporter().Export(graph);
        Assert.DoesNotContain("direction", legacy);
        Assert.DoesNotContain("package", legacy);

        var readable = PlantUmlOptions.Readable(dark: true);
        // A threshold of 3 lies below the six nodes, so package clusters and bundled edges are
        // written.
        readable.ClusterThreshold = 3;
        readable.LegendLines.Add("legend line");
        var text = new PlantUmlExporter().Export(graph, readable);
        Assert.Contains("top to bottom direction", text);
        Assert.Contains("package \"PKG0\" {", text);
        Assert.Contains("\"PKG0\" -[bold]-> \"PKG1\" : ×3", text);
        Assert.Contains("skinparam backgroundColor #1E1E2E", text);
        // Line endings are normalised so the two-line legend match holds whether the exporter
        // writes CRLF or LF.
        Assert.Contains("legend bottom\nlegend line", text.Replace("\r\n", "\n"));
    }

    [Fact]
    public void Dfd_flows_compare_by_value_and_an_unmatched_flow_unbalances()
    {
        // L0 has an EMP flow and a PAYROLL flow; L1 has only a separately built EMP flow, so EMP
        // can match only by value.
        var l0 = new DfdResult { ExternalFlows = new[] { new DfdFlow("EMP", true), new DfdFlow("PAYROLL", false) } };
        var l1 = new DfdResult { ExternalFlows = new[] { new DfdFlow("EMP", true) } };
        var balance = new DfdGenerator().CheckBalance(l0, l1, new DiagramLabels());
        Assert.False(balance.Balanced);
        // Exactly one mismatch is reported, the PAYROLL flow missing going from L0 to L1.
        Assert.Single(balance.Mismatches, m => m.StartsWith("L0 → L1 : PAYROLL"));
        // A level compared with itself has no mismatches.
        Assert.True(new DfdGenerator().CheckBalance(l1, l1, new DiagramLabels()).Balanced);
    }

    [Fact]
    public void Appendix_shares_the_classdef_block_only_when_every_source_repeats_it()
    {
        // Two classDef lines that both sources end with.
        const string defs = "    classDef dgNode fill:#fff\n    classDef dgStore fill:#eee";
        var a = "flowchart TD\n    n0[\"A\"]\n" + defs;
        var b = "flowchart LR\n    n0[\"B\"]\n" + defs;

        // Both sources repeat the same trailing block, so it is returned as the shared block.
        Assert.Equal(defs, MiniSpecAppendixSource.SharedClassDefBlock(new[] { ("a", a), ("b", b) }));
        // Stripping removes the block together with the newline before it.
        Assert.Equal("flowchart TD\n    n0[\"A\"]", MiniSpecAppendixSource.StripClassDefs(a));
        // A source with no classDef lines means nothing is shared.
        Assert.Null(MiniSpecAppendixSource.SharedClassDefBlock(new[] { ("a", a), ("c", "erDiagram\n    EMP {\n    }") }));
        // A single source alone does not make a shared block.
        Assert.Null(MiniSpecAppendixSource.SharedClassDefBlock(new[] { ("a", a) }));
    }

    [Fact]
    public void External_tool_resolution_takes_the_setting_first_even_when_its_file_is_missing()
    {
        var env = new Dictionary<string, string?> { ["PLANTUML_JAR"] = "/opt/env/plantuml.jar" };
        // Only the environment's path counts as an existing file.
        bool Exists(string p) => p == "/opt/env/plantuml.jar";

        // A configured setting wins even though its file is missing: the result is FileMissing
        // from Settings, and the working environment path is not tried.
        var fromSetting = new ExternalToolResolver("/opt/set/plantuml.jar", fileExists: Exists, env: k => env.GetValueOrDefault(k)).ResolvePlantUmlJar();
        Assert.Equal((ExternalToolStatus.FileMissing, "Settings"), (fromSetting.Status, fromSetting.Source));

        // With no setting the PLANTUML_JAR variable is used, and its file exists, so the result is
        // Ready.
        var fromEnv = new ExternalToolResolver(fileExists: Exists, env: k => env.GetValueOrDefault(k)).ResolvePlantUmlJar();
        Assert.Equal((ExternalToolStatus.Ready, "/opt/env/plantuml.jar"), (fromEnv.Status, fromEnv.Path));

        // The file exists but does not end in .jar, which gives NotExecutable.
        var notJar = new ExternalToolResolver("/opt/env/plantuml.zip", fileExists: _ => true, env: _ => null).ResolvePlantUmlJar();
        Assert.Equal(ExternalToolStatus.NotExecutable, notJar.Status);

        // No setting, no environment value and no file give NotConfigured.
        var none = new ExternalToolResolver(fileExists: _ => false, env: _ => null).ResolvePlantUmlJar();
        Assert.Equal(ExternalToolStatus.NotConfigured, none.Status);
    }

    [Fact]
    public void Fonts_resolve_to_a_hangul_font_file_whose_coverage_is_read_from_its_cmap()
    {
        // The test relies on the host having this font file installed.
        var file = PdfFontResolver.Instance.FindFile("Malgun Gothic");
        Assert.NotNull(file);
        var coverage = TrueTypeCoverage.Read(file!);
        Assert.NotNull(coverage);
        // Coverage comes from the font's cmap, so it holds both the Hangul syllable and Latin
        // letters.
        Assert.Contains('명', coverage!);
        Assert.Contains('A', coverage);
        // The test assembly is not a TrueType file, so reading its coverage gives null rather than
        // throwing.
        Assert.Null(TrueTypeCoverage.Read(typeof(DiagramRuleTests).Assembly.Location));
    }

    [Fact]
    public async Task Empty_source_is_reported_before_tools_or_licence()
    {
        // The source is whitespace only and the resolver finds no jar, yet the plan reports
        // EmptyGraph, so the empty check runs before tool lookup or licence checks.
        var plan = await new LocalJarTarget(new PlantUmlRenderer(), new ExternalToolResolver(fileExists: _ => false, env: _ => null))
            .PrepareAsync("  ", dark: false, new DiagramLabels());
        Assert.Equal(DiagramRenderReason.EmptyGraph, plan.Reason);
    }
}
