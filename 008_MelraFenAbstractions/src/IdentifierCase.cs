namespace MelraFen.Abstractions;

/// <summary>
/// The case a database stores an unquoted identifier in, used to normalise an as-typed
/// name before it is looked up.
/// </summary>
public enum IdentifierCase
{
    /// <summary>
    /// Keep the identifier as typed.
    /// </summary>
    Preserve,

    /// <summary>
    /// The database stores an unquoted identifier upper-cased.
    /// </summary>
    /// <remarks>Oracle.</remarks>
    Upper,

    /// <summary>
    /// The database stores an unquoted identifier lower-cased.
    /// </summary>
    /// <remarks>PostgreSQL.</remarks>
    Lower,
}
