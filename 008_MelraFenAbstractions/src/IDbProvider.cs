using System.Diagnostics.CodeAnalysis;

namespace MelraFen.Abstractions;

/// <summary>
/// Properties and creation methods identifying a specific DB.
/// </summary>
/// <remarks>
/// Implementations typically exist per vendor.
/// The registry that holds them is <see cref="IDbProviderRegistry"/>.
/// </remarks>
public interface IDbProvider
{
    /// <summary>Identifier of this provider (used as registry key and persistence value).</summary>
    DbProviderId Id { get; }

    /// <summary>
    /// Display name of this provider.
    /// </summary>
    string DisplayName { get; }

    /// <summary>Default port (e.g. 1521 for Oracle, 3306 for MySQL/MariaDB).</summary>
    int DefaultPort { get; }

    /// <summary>
    /// Localization key prefix for this provider's UI texts (e.g. "Oracle.", "Informix.").
    /// </summary>
    string LocalizationPrefix { get; }

    /// <summary>
    /// SQL dialect (object naming, pagination syntax, identifier case handling).
    /// </summary>
    ISqlDialect Dialect { get; }

    /// <summary>
    /// Capability matrix of this provider.
    /// </summary>
    IProviderCapabilities Capabilities { get; }

    /// <summary>
    /// Builds a connection string from the given connection info.
    /// </summary>
    string BuildConnectionString(DbConnectionInfo info);

    /// <summary>
    /// Creates a session bound to the given connection info (connection state:
    /// not connected). Call <see cref="IDbSession.ConnectAsync"/> to actually connect.
    /// </summary>
    IDbSession CreateSession(DbConnectionInfo info);

    /// <summary>
    /// Creates a metadata repository attached to the given session.
    /// </summary>
    IMetadataRepository CreateMetadataRepository(IDbSession session);

    /// <summary>Creates an error translator for this DB.</summary>
    IErrorTranslator CreateErrorTranslator();
}
