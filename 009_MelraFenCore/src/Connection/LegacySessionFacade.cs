/*
 * Adapts a neutral database session to the older Oracle-style session contract. Each call goes to
 * the wrapped session, which reports results as outcome values rather than exceptions. Success
 * becomes a QueryResult, DataTable or string. Failure becomes a failed QueryResult in the
 * execution methods, but a thrown OracleQueryException in the plan and source lookups. Connection
 * info is converted once at construction and cached, and Dispose reaches the wrapped session at
 * most once.
 */
using System.Data;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection;

/// <summary>
/// <see cref="IOracleSession"/>의 시그니처를 그대로 둔 채, 밑에 있는 중립 세션
/// (<see cref="MelraFen.Abstractions.IDbSession"/>)에게 일을 나누는 얇은 어댑터예요.
/// <para>
/// 실행 결과가 예외 대신 <c>QueryOutcome</c>으로 내려오고, 다양한 DB 값이 <c>object</c>로
/// 내려오는 세션을, 기존 예외·<c>DataTable</c>·<c>QueryResult</c> 계약에 맞춰요.
/// </para>
/// </summary>
public sealed class LegacySessionFacade : IOracleSession
{
    /// <summary>
    /// This shared empty map lets the parameterless ExecuteAsync reuse the parameterized path;
    /// nothing in this class adds to it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> NoParameters = new Dictionary<string, object>();

    private readonly MelraFen.Abstractions.IDbSession _session;
    private readonly ConnectionInfo _info;
    private bool _disposed;

    public LegacySessionFacade(MelraFen.Abstractions.IDbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        _session = session;
        // The conversion happens once here, so Info returns the same object on every read. A
        // connection mode with no legacy counterpart makes the constructor throw.
        _info = ToLegacyInfo(session.Info, session.ProviderId);
    }

    /// <summary>감싸고 있는 중립 세션이에요(진단·기능 창처럼 중립 세션이 필요한 호출자용).</summary>
    public MelraFen.Abstractions.IDbSession Inner => _session;

    public Guid Id => _session.Id;

    public ConnectionInfo Info => _info;

    public bool IsConnected => _session.IsConnected;

    public Task ConnectAsync(CancellationToken ct = default)
    {
        return _session.ConnectAsync(ct);
    }

    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default)
    {
        return ExecuteAsync(sql, NoParameters, ct);
    }

    public async Task<QueryResult> ExecuteAsync(
        string sql, IReadOnlyDictionary<string, object> parameters, CancellationToken ct = default)
    {
        // Both null checks run before the statement is classified, so a null argument never
        // reaches the session.
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(parameters);

        // Known writes and DDL return no rows: they report the count the session returns. Everything
        // else (SELECT, SHOW, DESCRIBE, EXEC, an unknown word) is read as rows.
        if (MelraFen.Core.SqlAnalysis.StatementKindClassifier.IsKnownWriteOrDdl(sql))
        {
            // On success only the row count is reported, with no Data. A failed outcome becomes a
            // failed QueryResult rather than an exception.
            var changed = await _session.ExecuteNonQueryAsync(sql, parameters, ct).ConfigureAwait(false);
            if (!changed.TryGetValue(out var count))
                return Failure(changed.Failure, sql);

            return new QueryResult { IsSuccess = true, AffectedRows = count, Sql = sql, ResultType = QueryResultType.NonQuery };
        }

        var outcome = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);

        // For reads, AffectedRows is the number of rows returned; for example, a SELECT yielding 3
        // rows reports 3.
        if (outcome.TryGetValue(out var table))
            return new QueryResult
            {
                IsSuccess = true,
                Data = table,
                AffectedRows = table.Rows.Count,
                Sql = sql,
                ResultType = QueryResultType.Select
            };

        // A failed read is returned, not thrown, the same as a failed write.
        return Failure(outcome.Failure, sql);
    }

    public async Task<(QueryResult Result, string Output)> ExecutePlSqlAsync(string sql, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        var outcome = await _session.ExecuteProceduralAsync(sql, ct).ConfigureAwait(false);

        // On failure the output text is string.Empty, so the tuple's second item is never null in
        // that case.
        if (!outcome.TryGetValue(out var run))
            return (Failure(outcome.Failure, sql), string.Empty);

        // ResultType follows whether the run produced a table: if run.Data is non-null it is
        // Select, otherwise NonQuery with the session's affected count.
        var result = new QueryResult
        {
            IsSuccess = true,
            Data = run.Data,
            AffectedRows = run.AffectedRows,
            Sql = sql,
            ResultType = run.Data is not null ? QueryResultType.Select : QueryResultType.NonQuery
        };

        return (result, run.ServerOutput);
    }

    public async Task<DataTable> GetExecutionPlanAsync(string sql, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        var outcome = await _session.GetExecutionPlanAsync(sql, ct).ConfigureAwait(false);

        if (outcome.TryGetValue(out var plan))
            return plan;

        // Unlike ExecuteAsync, this lookup throws. The exception carries the SQL and the failure's
        // error code.
        throw Throwable(outcome.Failure, sql);
    }

    public async Task<string> GetObjectSourceAsync(
        string owner, string name, OracleObjectType type, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);

        // A null, empty or whitespace owner yields a name with no owner part; otherwise both parts
        // are passed.
        var objectName = string.IsNullOrWhiteSpace(owner)
            ? new MelraFen.Abstractions.ObjectName(name)
            : new MelraFen.Abstractions.ObjectName(owner, name);

        var outcome = await _session.GetObjectSourceAsync(objectName, ToNeutralObjectType(type), ct).ConfigureAwait(false);

        if (outcome.TryGetValue(out var source))
            return source;

        // The exception's SQL slot holds a label with the object name instead of a statement.
        throw Throwable(outcome.Failure, $"소스 조회: {objectName}");
    }

    private static QueryResult Failure(MelraFen.Core.Diagnostics.DbFailure failure, string sql)
    {
        return new QueryResult
        {
            IsSuccess = false,
            ErrorMessage = failure.Message,
            ErrorCode = failure.ErrorCode,
            Sql = sql,
            ResultType = QueryResultType.Error
        };
    }

    /// <summary>
    /// This only builds the exception; each caller throws it itself.
    /// </summary>
    private static OracleQueryException Throwable(MelraFen.Core.Diagnostics.DbFailure failure, string sql)
        => new(failure.Message, sql, failure.ErrorCode);

    private static ConnectionInfo ToLegacyInfo(MelraFen.Abstractions.DbConnectionInfo info, MelraFen.Abstractions.DbProviderId providerId)
    {
        // The neutral Database value fills ServiceName, and the password and provider id are
        // copied as they are.
        return new ConnectionInfo
        {
            Name = info.Name,
            Host = info.Host,
            Port = info.Port,
            ServiceName = info.Database,
            UserId = info.UserId,
            Password = info.Password,
            Mode = ToLegacyMode(info.Mode),
            Provider = providerId
        };
    }

    private static ConnectionMode ToLegacyMode(MelraFen.Abstractions.DbConnectionMode mode)
    {
        // Only Normal, Sysdba and Sysoper map; any other value throws ArgumentOutOfRangeException.
        return mode switch
        {
            MelraFen.Abstractions.DbConnectionMode.Normal => ConnectionMode.Normal,
            MelraFen.Abstractions.DbConnectionMode.Sysdba => ConnectionMode.Sysdba,
            MelraFen.Abstractions.DbConnectionMode.Sysoper => ConnectionMode.Sysoper,

            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "옛 모델에 대응하는 접속 모드가 없어요.")
        };
    }

    public static MelraFen.Abstractions.DbObjectType ToNeutralObjectType(OracleObjectType type)
    {
        // Each legacy kind maps to the neutral kind of the same name, except DBLink, which maps to
        // DatabaseLink. Any unlisted value throws.
        return type switch
        {
            OracleObjectType.Table => MelraFen.Abstractions.DbObjectType.Table,
            OracleObjectType.View => MelraFen.Abstractions.DbObjectType.View,
            OracleObjectType.Procedure => MelraFen.Abstractions.DbObjectType.Procedure,
            OracleObjectType.Function => MelraFen.Abstractions.DbObjectType.Function,
            OracleObjectType.Package => MelraFen.Abstractions.DbObjectType.Package,
            OracleObjectType.PackageBody => MelraFen.Abstractions.DbObjectType.PackageBody,
            OracleObjectType.Sequence => MelraFen.Abstractions.DbObjectType.Sequence,
            OracleObjectType.Synonym => MelraFen.Abstractions.DbObjectType.Synonym,
            OracleObjectType.Trigger => MelraFen.Abstractions.DbObjectType.Trigger,
            OracleObjectType.Index => MelraFen.Abstractions.DbObjectType.Index,
            OracleObjectType.Type => MelraFen.Abstractions.DbObjectType.Type,
            OracleObjectType.DBLink => MelraFen.Abstractions.DbObjectType.DatabaseLink,

            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "중립 열거형에 대응하는 오브젝트 종류가 없어요.")
        };
    }

    public void Dispose()
    {
        // The flag turns repeat calls into no-ops, so the inner session is disposed only once.
        if (_disposed)
            return;

        // The flag is set before the inner Dispose runs, so if that call throws, a later Dispose
        // will not try again.
        _disposed = true;
        _session.Dispose();
    }
}
