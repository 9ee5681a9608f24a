namespace MelraFen.Abstractions.ObjectCatalog;

/// <summary>
/// How much of an object's definition a catalog read established.
/// </summary>
public enum CatalogInfoLevel
{
    /// <summary>Not established.</summary>
    Unknown,

    /// <summary>The dictionary holds its full definition for this kind.</summary>
    Complete,

    /// <summary>Only part of the definition was established.</summary>
    Partial,

    /// <summary>Only the name was established.</summary>
    NameOnly,
}
