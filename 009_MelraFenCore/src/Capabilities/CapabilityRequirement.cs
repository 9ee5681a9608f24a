namespace MelraFen.Core.Capabilities;

/// <summary>
/// The dictionary surface one <see cref="AppFeature"/> reads: which objects block it, which are only secondary,
/// and how they are checked.
/// </summary>
public sealed record CapabilityRequirement(
    AppFeature Feature,
    CapabilityScope Scope,
    IReadOnlyList<CatalogObject> Blocking,
    IReadOnlyList<CatalogObject> Secondary,
    bool AnyOf = false,
    bool AutoProbe = true,
    bool RoleOnly = false,
    string? CaveatKey = null);
