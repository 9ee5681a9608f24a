/*
 * Reads the privileges of the session's current account by running SHOW GRANTS for CURRENT_USER()
 * and passing the first column of every returned row to MySqlAccountPrivileges.From. A
 * disconnected session, a query outcome without a value, or zero rows yields
 * AccountPrivileges.Unknown instead of a parsed result.
 */
namespace MelraFen.Providers.MySql;

using System.Data;
using MelraFen.Abstractions;

/// <summary>MySQL 현재 계정의 SHOW GRANTS 판독기. 실패는 Unknown.</summary>
public sealed class MySqlAccountPrivilegeReader : IAccountPrivilegeReader
{
    internal const string ShowGrantsSql = "SHOW GRANTS FOR CURRENT_USER()";

    public static MySqlAccountPrivilegeReader Instance { get; } = new();

    public async Task<IAccountPrivileges> ReadAsync(
        IDbSession session, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ct.ThrowIfCancellationRequested();
        if (!session.IsConnected) { return AccountPrivileges.Unknown; }

        QueryOutcome<DataTable> outcome;
        try
        {
            // Cancellation is rethrown so callers observe it; any other exception from the query
            // is reported as Unknown.
            outcome = await session.ExecuteAsync(ShowGrantsSql, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return AccountPrivileges.Unknown; }

        if (!outcome.TryGetValue(out var table)) { return AccountPrivileges.Unknown; }
        if (table.Rows.Count == 0) { return AccountPrivileges.Unknown; }
        return MySqlAccountPrivileges.From(FirstColumn(table));
    }

    private static IReadOnlyList<string> FirstColumn(DataTable table)
    {
        // A table without columns gives the parser an empty list of lines.
        if (table.Columns.Count == 0) { return Array.Empty<string>(); }
        var lines = new List<string>(table.Rows.Count);
        foreach (DataRow row in table.Rows) { lines.Add(row[0]?.ToString()!); }
        return lines;
    }
}
