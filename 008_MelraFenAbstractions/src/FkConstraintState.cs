namespace MelraFen.Abstractions;

/// <summary>The enforcement state of a foreign key constraint.</summary>
public enum FkConstraintState
{
    /// <summary>The provider could not report the state.</summary>
    Unknown,

    /// <summary>
    /// Real states follow Unknown, so a zero default never claims the key is enforced.
    /// </summary>
    Enabled,
    Disabled,

    /// <summary>Enabled without validating existing rows (Oracle <c>ENABLED NOTVALIDATED</c>).</summary>
    EnabledNotValidated,
}
