using MelraFen.Abstractions;

namespace MelraFen.Diagrams.Erd;

/// <summary>
/// Constrains the graph ERD renders.
/// </summary>
/// <param name="Seeds">Tables, possibly schema-qualified.</param>
/// <param name="ExpandHops">How many relation steps beyond the seeds to pull in.</param>
/// <param name="Direction">Which side of each relation to follow.</param>
/// <param name="KeepOrphans">Keep seeds that turned out to have no relations at all.</param>
/// <param name="MaxEntities">Entity budget. 0 = no limit.</param>
/// <param name="MaxRelations">Relation budget. 0 = no limit.</param>
public sealed record ErdScope(
    IReadOnlyList<ObjectName> Seeds,
    int ExpandHops,
    ErdExpandDirection Direction,
    bool KeepOrphans,
    int MaxEntities,
    int MaxRelations)
{
    /// <summary>The default budget.</summary>
    public const int DefaultMaxEntities = 60;
    /// <summary>
    /// Relation budget used by Recommended.
    /// </summary>
    public const int DefaultMaxRelations = 200;
    /// <summary>
    /// Zero doubles as "no limit" for both budgets, so a budget that admits no entities or
    /// relations cannot be expressed.
    /// </summary>
    public const int NoLimit = 0;

    /// <summary>Seeds plus one hop of relations, budget-capped.</summary>
    public static ErdScope Recommended(IReadOnlyList<ObjectName> seeds) =>
        new(seeds, 1, ErdExpandDirection.Both, true, DefaultMaxEntities, DefaultMaxRelations);

    /// <summary>
    /// Drops both budgets but keeps orphans; only hops and direction still bound the graph, so a
    /// large hop count can pull in every connected table.
    /// </summary>
    public static ErdScope Unlimited(
        IReadOnlyList<ObjectName> seeds,
        int expandHops = 1,
        ErdExpandDirection direction = ErdExpandDirection.Both) =>
        new(seeds, expandHops, direction, true, NoLimit, NoLimit);
}
