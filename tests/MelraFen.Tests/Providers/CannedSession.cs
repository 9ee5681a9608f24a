/*
 * Answers queries with no database behind it: ExecuteAsync records each statement and its
 * parameters in Sent, then succeeds with whatever table Answer gives for that text. A catalog
 * reader can thus be checked on how it maps rows, with the Table helper building the answer
 * tables. Non-queries, procedural bodies, plans, source and Capabilities all throw
 * NotSupportedException, so a reader under test that reaches for them fails at once.
 */
using System.Data;
using MelraFen.Abstractions;

namespace MelraFen.Tests.Providers;

/// <summary>
/// A session with no server behind it: each query is answered by <see cref="Answer"/> (a table,
/// or null for an empty one), so catalog readers can be checked on their row mapping alone.
/// </summary>
internal sealed class CannedSession(ISqlDialect dialect, Func<string, DataTable?> answer) : IDbSession
{
    public Func<string, DataTable?> Answer { get; } = answer;
    /// <summary>
    /// Kept in call order, so a test can check which SQL and bound values a reader sent and in what
    /// sequence.
    /// </summary>
    public List<(string Sql, IReadOnlyDictionary<string, object?>? Parameters)> Sent { get; } = [];

    public Guid Id { get; } = Guid.NewGuid();
    public DbConnectionInfo Info { get; } = new();
    public DbProviderId ProviderId => dialect.Id;
    public ISqlDialect Dialect => dialect;
    /// <summary>
    /// Throws as soon as it is read, so a reader under test must not consult capabilities.
    /// </summary>
    public IProviderCapabilities Capabilities => throw new NotSupportedException();
    public bool IsConnected => true;

    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<QueryOutcome<DataTable>> ExecuteAsync(string sql, CancellationToken ct = default)
        => ExecuteAsync(sql, null, ct);

    public Task<QueryOutcome<DataTable>> ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken ct = default)
    {
        Sent.Add((sql, parameters));
        // Every query succeeds; a null answer becomes an empty table with no columns.
        return Task.FromResult(QueryOutcome<DataTable>.Ok(Answer(sql) ?? new DataTable()));
    }

    public Task<QueryOutcome<int>> ExecuteNonQueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default)
        => throw new NotSupportedException();

    public Task<QueryOutcome<ProceduralResult>> ExecuteProceduralAsync(string body, CancellationToken ct = default)
        => throw new NotSupportedException();

    public Task<QueryOutcome<DataTable>> GetExecutionPlanAsync(string sql, CancellationToken ct = default)
        => throw new NotSupportedException();

    public Task<QueryOutcome<string>> GetObjectSourceAsync(ObjectName name, DbObjectType type, CancellationToken ct = default)
        => throw new NotSupportedException();

    public void Dispose() { }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Builds a table from column names and rows of values (null becomes DBNull).</summary>
    public static DataTable Table(string[] columns, params object?[][] rows)
    {
        var table = new DataTable();
        foreach (var column in columns)
        {
            // Every column is typed object, so values of any type fit.
            table.Columns.Add(column, typeof(object));
        }
        foreach (var row in rows)
        {
            // Null is mapped to DBNull.Value, the DataTable's marker for a missing value.
            table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
        }
        return table;
    }
}
