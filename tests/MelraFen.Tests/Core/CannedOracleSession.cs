using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Tests.Core;

/// <summary>
/// An Oracle session with no server behind it: each statement is answered by <see cref="Answer"/>
/// from its SQL and bound parameters — a table, or null for a failed query (ORA-00942) — and
/// recorded in <see cref="Sent"/>, so Core services can be checked on what they send and read.
/// </summary>
internal sealed class CannedOracleSession(Func<string, IReadOnlyDictionary<string, object>?, DataTable?> answer) : IOracleSession
{
    public List<(string Sql, IReadOnlyDictionary<string, object>? Parameters)> Sent { get; } = [];

    public Guid Id { get; } = Guid.NewGuid();
    public ConnectionInfo Info { get; } = new();
    public bool IsConnected => true;

    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) => Run(sql, null);

    public Task<QueryResult> ExecuteAsync(string sql, IReadOnlyDictionary<string, object> parameters, CancellationToken ct = default)
        => Run(sql, parameters);

    private Task<QueryResult> Run(string sql, IReadOnlyDictionary<string, object>? parameters)
    {
        Sent.Add((sql, parameters));
        var table = answer(sql, parameters);
        return Task.FromResult(table is null
            ? new QueryResult { IsSuccess = false, ErrorCode = 942, ErrorMessage = "ORA-00942: table or view does not exist", Sql = sql }
            : new QueryResult { IsSuccess = true, Data = table, Sql = sql, ResultType = QueryResultType.Select });
    }

    public Task<(QueryResult Result, string Output)> ExecutePlSqlAsync(string sql, CancellationToken ct = default)
        => throw new NotSupportedException();

    public Task<DataTable> GetExecutionPlanAsync(string sql, CancellationToken ct = default)
        => throw new NotSupportedException();

    public Task<string> GetObjectSourceAsync(string owner, string name, OracleObjectType type, CancellationToken ct = default)
        => throw new NotSupportedException();

    public void Dispose() { }

    /// <summary>Builds a table from column names and rows of values (null becomes DBNull).</summary>
    public static DataTable Table(string[] columns, params object?[][] rows)
    {
        var table = new DataTable();
        foreach (var column in columns) table.Columns.Add(column, typeof(object));
        foreach (var row in rows) table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
        return table;
    }
}
