using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions;

/// <summary>
/// Abstraction over starting and ending a DB connection and issuing SQL.
/// Create instances via <see cref="IDbProvider.CreateSession"/>.
/// </summary>
public interface IDbSession : IDisposable, IAsyncDisposable
{
    /// <summary>Identifier of this session (for log / diagnostic correlation).</summary>
    Guid Id { get; }

    /// <summary>Connection information (target for reconnection).</summary>
    DbConnectionInfo Info { get; }

    /// <summary>Provider this session belongs to.</summary>
    DbProviderId ProviderId { get; }

    /// <summary>SQL dialect this session belongs to.</summary>
    ISqlDialect Dialect { get; }

    /// <summary>
    /// Provider capabilities this session belongs to.
    /// </summary>
    IProviderCapabilities Capabilities { get; }

    /// <summary>
    /// True if connected to the DB (the connection is established and is open).
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Opens a connection to the DB.
    /// </summary>
    Task ConnectAsync(CancellationToken ct = default);

    /// <summary>Executes a query and returns the result as a <see cref="DataTable"/>.</summary>
    Task<QueryOutcome<DataTable>> ExecuteAsync(string sql, CancellationToken ct = default);

    /// <summary>
    /// Executes a query using the specified bind parameters and returns the result
    /// as a <see cref="DataTable"/>.
    /// </summary>
    Task<QueryOutcome<DataTable>> ExecuteAsync(
        string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken ct = default);

    /// <summary>
    /// Executes an UPDATE / DELETE / INSERT / MERGE etc. that returns no
    /// result set, and returns the number of affected rows.
    /// </summary>
    Task<QueryOutcome<int>> ExecuteNonQueryAsync(
        string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default);

    /// <summary>
    /// Executes a procedural script (PL/SQL block for Oracle etc.) and returns its
    /// <see cref="ProceduralResult"/>.
    /// </summary>
    Task<QueryOutcome<ProceduralResult>> ExecuteProceduralAsync(string body, CancellationToken ct = default);

    /// <summary>
    /// Retrieves the execution plan for the specified SQL.
    /// </summary>
    Task<QueryOutcome<DataTable>> GetExecutionPlanAsync(
        string sql, CancellationToken ct = default);

    /// <summary>
    /// Retrieves the source text for the specified schema object.
    /// </summary>
    Task<QueryOutcome<string>> GetObjectSourceAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default);
}
