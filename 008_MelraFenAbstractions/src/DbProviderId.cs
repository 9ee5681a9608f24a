namespace MelraFen.Abstractions;

/// <summary>
/// Enumeration of database providers supported by this tool.
/// </summary>
/// <remarks>
/// Add a new member when a new provider is added. Numbering should remain stable
/// once published — there is a risk that serialized values identifying the target
/// provider stored in project files, audit logs, etc. would change.
/// </remarks>
public enum DbProviderId
{
    /// <summary>Not specified / unresolved. Must be set before use.</summary>
    Unknown = 0,

    /// <summary>Oracle Database.</summary>
    Oracle = 1,

    /// <summary>MySQL.</summary>
    MySql,

    /// <summary>MariaDB.</summary>
    MariaDb,

    /// <summary>Microsoft SQL Server.</summary>
    SqlServer,

    /// <summary>IBM Db2.</summary>
    Db2,

    /// <summary>IBM Informix.</summary>
    Informix,

    /// <summary>PostgreSQL.</summary>
    PostgreSql,
}
