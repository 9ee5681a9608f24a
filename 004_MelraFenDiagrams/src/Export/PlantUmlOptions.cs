namespace MelraFen.Diagrams.Export;

/// <summary>
/// How a <see cref="DiagramGraph"/> is written out (PlantUML and Mermaid alike): layout, theme,
/// title, tuning badges and legend. Mutable — screens start from a preset and adjust it.
/// </summary>
public sealed class PlantUmlOptions
{
    /// <summary>
    /// The plain output: no layout pass (no ranking, clusters or bundling), light theme. A new
    /// instance each time, so a caller changing it never changes anyone else's.
    /// </summary>
    public static PlantUmlOptions Legacy => new();

    /// <summary>
    /// The readable preset: hierarchical layout with crossing reduction, clusters above 40 nodes
    /// and bundled edges between clusters.
    /// </summary>
    public static PlantUmlOptions Readable(bool dark) => new()
    {
        UseHierarchicalLayout = true,
        MinimizeCrossings = true,
        ClusterThreshold = 40,
        BundleEdges = true,
        DarkTheme = dark
    };

    /// <summary>Writes the direction line and ranks nodes into layers.</summary>
    public bool UseHierarchicalLayout { get; set; }

    /// <summary>Orders nodes by the barycenter heuristic to reduce edge crossings.</summary>
    public bool MinimizeCrossings { get; set; }

    /// <summary>Nodes are grouped into clusters when the graph has more nodes than this. 0 or less: never.</summary>
    public int ClusterThreshold { get; set; }

    public PlantUmlDirection Direction { get; set; } = PlantUmlDirection.TopToBottom;

    /// <summary>Title written instead of the graph's own title; null keeps the graph's.</summary>
    public string? TitleOverride { get; set; }

    public bool DarkTheme { get; set; }

    /// <summary>Edges between two different clusters are drawn as one bold edge per cluster pair ("×N").</summary>
    public bool BundleEdges { get; set; }

    /// <summary>Node ids that carry a tuning finding (drawn with 🔴).</summary>
    public HashSet<string> TuningNodeIds { get; } = new(StringComparer.Ordinal);

    /// <summary>Short tuning label per node id (for example a rule id).</summary>
    public Dictionary<string, string> TuningLabels { get; } = new(StringComparer.Ordinal);

    /// <summary>Lines of the legend written at the bottom of the PlantUML diagram.</summary>
    public List<string> LegendLines { get; } = new();
}
