namespace MelraFen.Abstractions;

/// <summary>
/// Types of objects that may be present in a database schema.
/// </summary>
public enum DbObjectType
{
    /// <summary>
    /// Values run implicitly from zero, so inserting a member renumbers every later one.
    /// </summary>
    Table,

    View,

    Procedure,

    Function,

    /// <summary>Package specification (spec).</summary>
    Package,

    /// <summary>Package body.</summary>
    PackageBody,

    Sequence,

    Synonym,

    Trigger,

    Index,

    Type,

    /// <summary>Database link.</summary>
    DatabaseLink,
}
