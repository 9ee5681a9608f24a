namespace MelraFen.Core.Services;

/// <summary>
/// Tree node representing an object in dependency graph using immutable record.
/// </summary>
public record DependNode(
    string Owner,
    string Name,
    string Type,
    IReadOnlyList<DependNode> DependsOn,
    IReadOnlyList<DependNode> UsedBy);
