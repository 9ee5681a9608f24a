/*
 * Contract for one Oracle connection: its id, connection info and connected state, a connect call,
 * and async calls for plain and parameterised queries, PL/SQL with its text output, execution
 * plans and stored source. As an IDisposable, it must be disposed by whoever holds it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection
{
    public interface IOracleSession : IDisposable
    {
        Guid Id { get; }
        ConnectionInfo Info { get; }
        bool IsConnected { get; }
        Task ConnectAsync(CancellationToken ct = default);
        Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default);
        Task<QueryResult> ExecuteAsync(string sql, IReadOnlyDictionary<string, object> parameters, CancellationToken ct = default);
        Task<(QueryResult Result, string Output)> ExecutePlSqlAsync(string sql, CancellationToken ct = default);
        Task<DataTable> GetExecutionPlanAsync(string sql, CancellationToken ct = default);
        Task<string> GetObjectSourceAsync(string owner, string name, OracleObjectType type, CancellationToken ct = default);
    }
}
