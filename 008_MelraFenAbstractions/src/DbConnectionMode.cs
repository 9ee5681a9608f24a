namespace MelraFen.Abstractions;

/// <summary>Logon role.</summary>
public enum DbConnectionMode
{
    /// <summary>
    /// Zero value, so an unset mode never requests a SYSDBA or SYSOPER logon.
    /// </summary>
    Normal,
    /// <summary>SYSDBA logon.</summary>
    Sysdba,
    /// <summary>SYSOPER logon.</summary>
    Sysoper,
}
