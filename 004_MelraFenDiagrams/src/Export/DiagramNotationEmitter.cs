/*
 * Runs the PlantUML exporter's layout-aware export and copies its source text and graph statistics
 * into a smaller result. PlantUmlEmitter is the IDiagramNotationEmitter for the PlantUml notation,
 * and it writes files with the .puml extension.
 */
namespace MelraFen.Diagrams.Export;

/// <summary><see cref="PlantUmlExporter.ExportWithLayout"/> 결과에서 원본과 통계만 간추린 결과입니다.</summary>
public sealed class DiagramEmitResult
{
    /// <summary>렌더러에 넘기는 PlantUML 원본입니다.</summary>
    public string Source { get; init; } = string.Empty;

    public int NodeCount { get; init; }

    public int EdgeCount { get; init; }

    public int ClusterCount { get; init; }

    public int ClusteredNodeCount { get; init; }

    public int CycleEdgeCount { get; init; }

    public int BundledEdgeCount { get; init; }

    /// <summary>엣지 가지런하게 정렬 전의 교차(크로싱) 수입니다.</summary>
    public int CrossingsBefore { get; init; }

    /// <summary>엣지 가지런하게 정렬 후의 교차(크로싱) 수입니다.</summary>
    public int CrossingsAfter { get; init; }
}

/// <summary>PlantUML 원본(<c>.puml</c>) 내보내기입니다.</summary>
public sealed class PlantUmlEmitter : IDiagramNotationEmitter
{
    /// <summary>
    /// One exporter instance is created per emitter and reused for every Emit call.
    /// </summary>
    private readonly PlantUmlExporter _exporter = new();

    public DiagramNotation Notation => DiagramNotation.PlantUml;

    public string FileExtension => ".puml";

    public DiagramEmitResult Emit(DiagramGraph graph, PlantUmlOptions options)
    {
        // Every value in the returned result is copied one-to-one from the exporter's result, and
        // nothing is recomputed here. A new statistic must therefore be added both to
        // DiagramEmitResult and to this initializer, or it will read as zero.
        var r = _exporter.ExportWithLayout(graph, options);
        return new DiagramEmitResult
        {
            Source = r.Source,
            NodeCount = r.NodeCount,
            EdgeCount = r.EdgeCount,
            ClusterCount = r.ClusterCount,
            ClusteredNodeCount = r.ClusteredNodeCount,
            CycleEdgeCount = r.CycleEdgeCount,
            BundledEdgeCount = r.BundledEdgeCount,
            CrossingsBefore = r.CrossingsBefore,
            CrossingsAfter = r.CrossingsAfter
        };
    }
}
