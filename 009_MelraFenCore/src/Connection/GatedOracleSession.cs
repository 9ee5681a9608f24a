/*
 * Passes calls on a wrapped session through a one-slot semaphore, so at most one connect, query,
 * PL/SQL run, plan fetch or source fetch per wrapper is in flight at a time. Other callers wait
 * asynchronously. Id, Info and IsConnected read through without the gate, and Dispose does not
 * take it either.
 */
using System.Data;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection;

/// <summary>
/// 감싼 세션의 호출을 한 번에 하나씩만 통과시키는 데코레이터예요.
/// </summary>
public sealed class GatedOracleSession : IOracleSession
{
    private readonly IOracleSession _inner;
    /// <summary>
    /// An initial and maximum count of one makes this a mutual-exclusion gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // 이중 Dispose 방지 — Interlocked.Exchange 로 한 번만 통과시켜요
    private int _disposed;

    public GatedOracleSession(IOracleSession inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public Guid Id => _inner.Id;
    public ConnectionInfo Info => _inner.Info;
    public bool IsConnected => _inner.IsConnected;

    public Task ConnectAsync(CancellationToken ct = default) =>
        RunAsync(() => _inner.ConnectAsync(ct), ct);

    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        RunAsync(() => _inner.ExecuteAsync(sql, ct), ct);

    public Task<QueryResult> ExecuteAsync(string sql, IReadOnlyDictionary<string, object> parameters, CancellationToken ct = default) =>
        RunAsync(() => _inner.ExecuteAsync(sql, parameters, ct), ct);

    public Task<(QueryResult Result, string Output)> ExecutePlSqlAsync(string sql, CancellationToken ct = default) =>
        RunAsync(() => _inner.ExecutePlSqlAsync(sql, ct), ct);

    public Task<DataTable?> GetExecutionPlanAsync(string sql, CancellationToken ct = default) =>
        RunAsync(() => _inner.GetExecutionPlanAsync(sql, ct), ct);

    public Task<string> GetObjectSourceAsync(string owner, string name, OracleObjectType type, CancellationToken ct = default) =>
        RunAsync(() => _inner.GetObjectSourceAsync(owner, name, type, ct), ct);

    public void Dispose()
    {
        // The first caller swaps in 1 and disposes the inner session. Every later caller sees 1
        // and returns.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _inner.Dispose();
    }

    private async Task RunAsync(Func<Task> call, CancellationToken ct)
    {
        // If cancellation hits while waiting, WaitAsync throws before the gate is taken. Because
        // this line is outside the try, Release is not called for a slot that was never held.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // Release sits in finally, so an inner call that throws or is cancelled still frees the
        // gate for the next caller.
        try { await call().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<T> RunAsync<T>(Func<Task<T>> call, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await call().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
}
