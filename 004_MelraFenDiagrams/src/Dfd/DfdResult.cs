namespace MelraFen.Diagrams.Dfd;

/// <summary>
/// One DFD view: the graph to draw, the flows that cross its boundary (for the balance check) and
/// the counts shown in the status line.
/// </summary>
public sealed class DfdResult
{
    public DiagramGraph Graph { get; init; } = new();

    /// <summary>Flows between the object and the outside (callers, stores, external packages), deduplicated and sorted.</summary>
    public IReadOnlyList<DfdFlow> ExternalFlows { get; init; } = Array.Empty<DfdFlow>();

    public int ProcessCount { get; init; }

    public int StoreCount { get; init; }

    public int ExternalCount { get; init; }

    /// <summary>Dynamic SQL whose target could not be read, one "L{line} {fragment}" entry each.</summary>
    public IReadOnlyList<string> Unknowns { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One external flow: its endpoint and whether data flows into the process. Value equality, so
/// two views can be compared as sets.
/// </summary>
public sealed record DfdFlow
{
    public DfdFlow(string endpoint, bool inbound)
    {
        Endpoint = endpoint ?? string.Empty;
        Inbound = inbound;
    }

    public string Endpoint { get; }

    public bool Inbound { get; }
}

/// <summary>
/// Result of comparing the context view with the member-level view: the flows found on one side
/// only. The views balance when there are none.
/// </summary>
public sealed class DfdBalanceResult
{
    public IReadOnlyList<string> Mismatches { get; init; } = Array.Empty<string>();

    public bool Balanced => Mismatches.Count == 0;
}
