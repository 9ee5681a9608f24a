namespace MelraFen.Abstractions;

/// <summary>How the connection target is specified.</summary>
public enum ConnectionInputMethod
{
    /// <summary>
    /// First member, so it is the enum's zero value and the default of an unset field.
    /// </summary>
    DirectFields,
    TnsAlias,
    Raw,
}
