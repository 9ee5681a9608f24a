/*
 * Opens a dedicated Oracle session for building a report and bundles it with readers that work on
 * that session. OpenAsync wraps the factory's session in a GatedOracleSession and connects it. It
 * then builds an object repository and hands the same session to the foreign-key and table-detail
 * factories. The resulting scope owns the session and disposes it at most once. Cancellation
 * disposes the session and rethrows, while any other failure disposes it and returns an Unknown
 * outcome whose message has the password masked.
 */
using System.Threading;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Report;

public sealed class ReportBuildScope : IAsyncDisposable
{
    private readonly IOracleSession _session;
    /// <summary>
    /// Stays 0 until disposal; Interlocked.Exchange lets only the first DisposeAsync call dispose
    /// the session, even when calls race.
    /// </summary>
    private int _disposed;

    internal ReportBuildScope(
        IOracleSession session,
        IObjectRepository objects,
        IForeignKeyReader? foreignKeys,
        ITableDetailReader? tableDetails = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        Objects = objects ?? throw new ArgumentNullException(nameof(objects));
        ForeignKeys = foreignKeys;
        TableDetails = tableDetails;
    }

    internal IOracleSession Session => _session;

    public IObjectRepository Objects { get; }

    public IForeignKeyReader? ForeignKeys { get; }

    public ITableDetailReader? TableDetails { get; }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _session.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}

public static class ReportBuildScopeOpener
{
    /// <summary>
    /// This overload passes a factory that returns null, so the scope has no table-detail reader.
    /// </summary>
    public static Task<QueryOutcome<ReportBuildScope>> OpenAsync(
        ConnectionInfo info,
        Func<ConnectionInfo, IOracleSession> sessionFactory,
        Func<IOracleSession, IForeignKeyReader> foreignKeyReaderFactory,
        CancellationToken ct)
        => OpenAsync(
            info,
            sessionFactory,
            foreignKeyReaderFactory,
            tableDetailReaderFactory: _ => null,
            ct);

    public static async Task<QueryOutcome<ReportBuildScope>> OpenAsync(
        ConnectionInfo info,
        Func<ConnectionInfo, IOracleSession> sessionFactory,
        Func<IOracleSession, IForeignKeyReader> foreignKeyReaderFactory,
        Func<IOracleSession, ITableDetailReader?> tableDetailReaderFactory,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(sessionFactory);
        ArgumentNullException.ThrowIfNull(foreignKeyReaderFactory);
        ArgumentNullException.ThrowIfNull(tableDetailReaderFactory);

        IOracleSession? session = null;
        try
        {
            // The session is assigned before ConnectAsync, so a failed or cancelled connect can
            // still dispose it in the catch blocks below.
            session = new GatedOracleSession(sessionFactory(info));
            await session.ConnectAsync(ct).ConfigureAwait(false);

            var objects = new ObjectBrowserRepository(session);
            var foreignKeys = foreignKeyReaderFactory(session);
            var tableDetails = tableDetailReaderFactory(session);
            return QueryOutcome<ReportBuildScope>.Ok(
                new ReportBuildScope(session, objects, foreignKeys, tableDetails));
        }
        catch (OperationCanceledException)
        {
            session?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            session?.Dispose();
            // The password is masked in the error text; e.g. with password abc, "login abc denied"
            // becomes "login **** denied".
            return QueryOutcome<ReportBuildScope>.Unknown(WithoutPassword(ex.Message, info.Password));
        }
    }

    private static string WithoutPassword(string message, string password)
    {
        // A blank message is replaced by fixed text, so the outcome always carries a reason.
        var clean = string.IsNullOrWhiteSpace(message)
            ? "보고서 전용 연결을 열지 못했습니다 (사유를 받지 못함)."
            : message;
        return string.IsNullOrEmpty(password)
            ? clean
            : clean.Replace(password, "****", StringComparison.Ordinal);
    }
}
