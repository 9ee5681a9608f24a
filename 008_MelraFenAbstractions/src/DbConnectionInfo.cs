namespace MelraFen.Abstractions;

/// <summary>
/// The provider-neutral connection model. A provider builds its vendor connection string from it;
/// <see cref="RawConnectionString"/>, when set, is used as it is.
/// </summary>
public sealed class DbConnectionInfo
{
    public string Name { get; init; } = string.Empty;
    public DbProviderId Provider { get; init; }
    public string Host { get; init; } = string.Empty;

    /// <summary>0 or less means the vendor's default port.</summary>
    public int Port { get; init; }

    /// <summary>Database, service name or catalog, as the vendor calls it.</summary>
    public string Database { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public DbConnectionMode Mode { get; init; }
    public ConnectionInputMethod InputMethod { get; init; }
    public string TnsAlias { get; init; } = string.Empty;
    public string TnsAdmin { get; init; } = string.Empty;
    public string RawConnectionString { get; init; } = string.Empty;

    /// <summary>Vendor options added to the connection string as key=value pairs.</summary>
    public Dictionary<string, string> Extra { get; } = new(StringComparer.OrdinalIgnoreCase);
}
