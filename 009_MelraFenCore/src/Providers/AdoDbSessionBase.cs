/*
 * Gives ADO.NET database sessions their shared plumbing. It keeps a private copy of the connection
 * info and opens one connection in ConnectAsync. All SQL then runs through a single
 * command-building path. Subclasses supply connection creation, error classification, the dialect,
 * capabilities and the procedural, plan and source operations. A query made before a successful
 * connect returns a Disconnected failure instead of throwing. A provider DbException becomes a
 * failed outcome via ClassifyException, while cancellation propagates. Dispose or DisposeAsync
 * releases the connection, after which connect and query calls throw ObjectDisposedException.
 */
using System.Data;
using System.Data.Common;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Providers;
namespace MelraFen.Core.Providers;

/// <summary>
/// ADO.NET 기반 세션의 공통 부분.<br/>
/// 하위 클래스는 <see cref="CreateConnection"/>, <see cref="ClassifyException"/> 과 기능 묶음들만 구현해요.
/// </summary>
public abstract class AdoDbSessionBase : IDbSession
{
    /// <summary>
    /// Shared empty map used when a caller passes no parameters, so CreateCommand always receives a
    /// non-null dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoParameters =
        new Dictionary<string, object?>();

    private readonly DbConnectionInfo _info;
    /// <summary>
    /// Set only after OpenAsync succeeds in ConnectAsync and cleared on dispose; IsConnected and
    /// every query read it.
    /// </summary>
    private DbConnection? _connection;
    private bool _disposed;

    public Guid Id { get; } = Guid.NewGuid();
    public abstract ISqlDialect Dialect { get; }
    public abstract IProviderCapabilities Capabilities { get; }

    protected AdoDbSessionBase(DbConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // A new DbConnectionInfo is built, with its own Extra entries, so later changes to the
        // caller's object or its Extra entries do not reach the session.
        _info = Copy(info);
    }

    public DbConnectionInfo Info => _info;
    public virtual DbProviderId ProviderId => Dialect.Id;
    /// <summary>
    /// True only while the connection reports Open; a connection that was opened and later closed
    /// or broken reads as not connected.
    /// </summary>
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    // ── 하위 클래스가 만드는 것들 ───────────────────────────────────

    protected abstract DbConnection CreateConnection(DbConnectionInfo info);

    /// <summary>DB 마다 예외를 읽는 방법이 달라서 여기서는 모른 척해요.</summary>
    protected abstract DbFailure ClassifyException(DbException exception);

    /// <summary>
    /// 이 연결 전용 명령 설정. 모든 세션 명령이 이 한 점을 지나요.
    /// </summary>
    protected virtual void ConfigureCommand(DbCommand command) { }

    // ── IDbSession ──────────────────────────────────────────────────

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var conn = CreateConnection(_info);
        // The field is assigned only after the open succeeds; on any failure the new connection is
        // disposed and the exception rethrown, leaving the previous field value untouched.
        try { await conn.OpenAsync(ct).ConfigureAwait(false); _connection = conn; }
        catch { await conn.DisposeAsync().ConfigureAwait(false); throw; }
    }

    public Task<QueryOutcome<DataTable>> ExecuteAsync(string sql, CancellationToken ct = default) =>
        ExecuteAsync(sql, NoParameters, ct);

    public async Task<QueryOutcome<DataTable>> ExecuteAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(parameters);

        // Without an open connection this returns a Disconnected failure outcome instead of
        // throwing; a disposed session still throws.
        if (!TryGetOpenConnection(out var conn, out var failure))
            return QueryOutcome<DataTable>.Failed(failure);

        // Only DbException becomes a failed outcome, classified by the subclass; cancellation is
        // rethrown, and any other exception also reaches the caller.
        try
        {
            using var cmd = CreateCommand(conn, sql, parameters);
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var table = new DataTable();
            // Load reads every row into memory before the reader and command are disposed by the
            // using declarations.
            table.Load(reader);
            return QueryOutcome<DataTable>.Ok(table);
        }
        catch (OperationCanceledException) { throw; }
        catch (DbException ex) { return QueryOutcome<DataTable>.Failed(ClassifyException(ex)); }
    }

    public async Task<QueryOutcome<int>> ExecuteNonQueryAsync(
        string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        if (!TryGetOpenConnection(out var conn, out var failure))
            return QueryOutcome<int>.Failed(failure);

        try
        {
            // A null parameter map is treated the same as no parameters.
            using var cmd = CreateCommand(conn, sql, parameters ?? NoParameters);
            var rows = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return QueryOutcome<int>.Ok(rows);
        }
        catch (OperationCanceledException) { throw; }
        catch (DbException ex) { return QueryOutcome<int>.Failed(ClassifyException(ex)); }
    }

    public abstract Task<QueryOutcome<ProceduralResult>> ExecuteProceduralAsync(
        string body, CancellationToken ct = default);

    public abstract Task<QueryOutcome<DataTable>> GetExecutionPlanAsync(
        string sql, CancellationToken ct = default);

    public abstract Task<QueryOutcome<string?>> GetObjectSourceAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default);

    // ── 내부 도우미 ─────────────────────────────────────────────────

    private DbCommand CreateCommand(
        DbConnection conn, string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        // The key list and the loop below enumerate the same unchanged dictionary, so the dialect
        // receives the names in the order the parameters are added.
        var orderedNames = parameters.Keys.ToList();
        var cmd = conn.CreateCommand();
        cmd.CommandText = Dialect.RewriteParameters(sql, orderedNames);
        // 항상 적어요. 비워 두면 provider 기본값이라 세션마다 제한이 엇갈려요.
        cmd.CommandTimeout = 300;
        foreach (var (name, value) in parameters)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // ADO.NET represents SQL NULL as DBNull.Value, so a null entry is sent as DBNull.
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        // Runs last, after text, timeout and parameters are set, so a subclass sees the finished
        // command and can still change any of it.
        ConfigureCommand(cmd);
        return cmd;
    }

    private bool TryGetOpenConnection(out DbConnection conn, out DbFailure failure)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (IsConnected)
        {
            conn = _connection!;
            failure = null!;
            return true;
        }

        conn = null!;
        failure = new DbFailure(DbFailureKind.Disconnected, null,
            "세션이 아직 연결되지 않았어요. ConnectAsync 를 먼저 부르세요.");
        return false;
    }

    private static DbConnectionInfo Copy(DbConnectionInfo info)
    {
        var copy = new DbConnectionInfo
        {
            Name = info.Name,
            Provider = info.Provider,
            Host = info.Host,
            Port = info.Port,
            Database = info.Database,
            UserId = info.UserId,
            Password = info.Password,
            Mode = info.Mode,
            RawConnectionString = info.RawConnectionString,
        };
        foreach (var (k, v) in info.Extra)
            copy.Extra[k] = v;
        return copy;
    }

    public void Dispose()
    {
        // Repeat calls return at once; after the first, connect and query calls throw
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _connection?.Dispose();
        _connection = null;
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_connection is not null)
            await _connection.DisposeAsync().ConfigureAwait(false);
        _connection = null;
        GC.SuppressFinalize(this);
    }
}
