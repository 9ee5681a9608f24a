/*
 * Wraps an Oracle session so it speaks the neutral IDbSession contract. Each call is forwarded to
 * the inner session, and its old-style result is turned into a QueryOutcome. Failures are
 * classified through the injected error classifier. Answers that cannot be told apart, such as a
 * null plan or an empty source string, become Unknown instead of an empty success. Identity and
 * connection state are read live from the inner session, while the neutral connection info is
 * computed once at construction. Whether disposal also disposes the inner session depends on the
 * ownsSession flag.
 */
using System.Data;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection;

/// <summary>
/// <see cref="IDbSession"/> 의 계약을 기존 <see cref="IOracleSession"/> 위에 입혀요. '정말로 비었음' 과 '실패함' 이 <see cref="QueryOutcome{T}"/> 로 갈려요.
/// </summary>
public sealed class DbSessionAdapter : IDbSession
{
    /// <summary>
    /// Shared empty parameter map, so calls without parameters never pass null to the inner
    /// session.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> NoParameters =
        new Dictionary<string, object>();

    private readonly IOracleSession _session;
    private readonly ISqlDialect _dialect;
    private readonly IProviderCapabilities _capabilities;
    /// <summary>
    /// Turns a failed inner result into a classified failure inside QueryOutcome.
    /// </summary>
    private readonly IDbErrorClassifier _classifier;
    /// <summary>
    /// True when this adapter must dispose the wrapped session; false when the session is borrowed.
    /// </summary>
    private readonly bool _ownsSession;
    private readonly DbConnectionInfo _info;
    /// <summary>
    /// Set by whichever of Dispose or DisposeAsync runs first, so the later call returns at once.
    /// </summary>
    private bool _disposed;

    public DbSessionAdapter(
        IOracleSession session,
        ISqlDialect dialect,
        IProviderCapabilities capabilities,
        IDbErrorClassifier classifier,
        bool ownsSession = true)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(dialect);
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(classifier);
        _session = session;
        _dialect = dialect;
        _capabilities = capabilities;
        _classifier = classifier;
        _ownsSession = ownsSession;
        // Built once from the session's Info at construction. The provider id comes from the
        // dialect, not from the session.
        _info = session.Info.ToNeutral(dialect.Id);
    }

    /// <summary>감싼 Oracle 세션이에요.</summary>
    public IOracleSession Inner => _session;

    /// <summary>
    /// Id, IsConnected and ConnectAsync pass straight through to the inner session, so they reflect
    /// its current state.
    /// </summary>
    public Guid Id => _session.Id;

    public DbConnectionInfo Info => _info;

    public DbProviderId ProviderId => _dialect.Id;

    public ISqlDialect Dialect => _dialect;

    public IProviderCapabilities Capabilities => _capabilities;

    public bool IsConnected => _session.IsConnected;

    public Task ConnectAsync(CancellationToken ct = default) => _session.ConnectAsync(ct);

    public Task<QueryOutcome<DataTable>> ExecuteAsync(string sql, CancellationToken ct = default)
        => ExecuteAsync(sql, NoParameters, ct);

    public async Task<QueryOutcome<DataTable>> ExecuteAsync(
        string sql, IReadOnlyDictionary<string, object> parameters, CancellationToken ct = default)
    {
        // Null parameters throw here. The overload without parameters passes the shared empty map
        // instead.
        ArgumentNullException.ThrowIfNull(parameters);
        var result = await _session.ExecuteAsync(sql, parameters, ct).ConfigureAwait(false);
        return result.ToTableOutcome(_classifier);
    }

    public async Task<QueryOutcome<int>> ExecuteNonQueryAsync(
        string sql, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default)
    {
        // Unlike ExecuteAsync, null parameters are allowed and replaced by the empty map. The same
        // inner ExecuteAsync runs, and only the conversion to a row count differs.
        var result = await _session.ExecuteAsync(sql, parameters ?? NoParameters, ct).ConfigureAwait(false);
        return result.ToRowCountOutcome(_classifier);
    }

    public async Task<QueryOutcome<ProceduralResult>> ExecuteProceduralAsync(
        string body, CancellationToken ct = default)
    {
        // The inner call returns the result and the server output text together as a tuple.
        var (result, returnedOutput) = await _session.ExecutePlSqlAsync(body, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // On failure the output text is dropped, and only the classified failure is returned.
            return QueryOutcome<ProceduralResult>.Failed(result.ToFailure(_classifier));
        }
        // A null output becomes an empty string, so the returned ProceduralResult never carries
        // null output.
        return QueryOutcome<ProceduralResult>.Ok(new ProceduralResult(
            result.Data,
            result.AffectedRows,
            returnedOutput ?? string.Empty));
    }

    public async Task<QueryOutcome<DataTable>> GetExecutionPlanAsync(
        string sql, CancellationToken ct = default)
    {
        var plan = await _session.GetExecutionPlanAsync(sql, ct).ConfigureAwait(false);
        return plan is null
            // 옛 경로는 계획을 못 받았을 때 null 을 돌려줘요 — '비었음' 이 아니라 '단정할 수 없음' 으로 돌려요
            ? QueryOutcome<DataTable>.Unknown("실행계획을 받지 못했어요 (옛 경로가 표 대신 null 을 돌려줬어요).")
            : QueryOutcome<DataTable>.Ok(plan);
    }

    public async Task<QueryOutcome<string>> GetObjectSourceAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default)
    {
        // Both checks run before any database call: a catalog-qualified name throws, and so does a
        // blank name.
        if (name.HasCatalog)
        {
            // Oracle 은 3단 이름을 표현하지 못해요 — 조용히 버리면 다른 DB 의 다른 객체를 열게 돼요
            throw new ArgumentException(
                $"Oracle 경로는 카탈로그(3단 이름)를 표현할 수 없어요: '{name}'. " +
                "조용히 버리면 다른 DB 의 객체를 요청했는데 이 DB 것이 열려요.", nameof(name));
        }
        if (string.IsNullOrWhiteSpace(name.Name))
        {
            throw new ArgumentException("오브젝트 이름이 비어 있어요.", nameof(name));
        }
        // A missing schema is passed as an empty string. The neutral type is mapped first, so an
        // unmapped type throws before the inner call.
        var source = await _session
            .GetObjectSourceAsync(name.Schema ?? string.Empty, name.Name, ToLegacyObjectType(type), ct)
            .ConfigureAwait(false);
        // 옛 경로는 '없음' 과 '권한없음' 을 모두 빈 문자열로 돌려줘요 — 빈 문자열은 단정할 수 없음으로 돌려요
        return string.IsNullOrEmpty(source)
            ? QueryOutcome<string>.Unknown(
                $"'{name}' 의 소스를 받지 못했어요. 옛 경로는 '소스가 없음' 과 '권한이 없어 못 봄' 을 " +
                "둘 다 빈 문자열로 돌려주기 때문에 여기서는 단정할 수 없어요.",
                objectName: name.ToString())
            : QueryOutcome<string>.Ok(source);
    }

    /// <summary>소유권 계약: 기본은 세션의 소유자예요(이 어댑터가 세션을 치워요). 세션을 빌려 쓰는 자리는 ownsSession:false 로 세워요.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A borrowed session is left open for its owner to dispose.
        if (_ownsSession) _session.Dispose();
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (!_ownsSession) return;
        // Uses the session's async disposal when it offers one, otherwise falls back to
        // synchronous Dispose.
        if (_session is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync().ConfigureAwait(false);
        }
        else
        {
            _session.Dispose();
        }
    }

    /// <summary>중립 종류 → 기존 Oracle 열거형.</summary>
    public static OracleObjectType ToLegacyObjectType(DbObjectType type) => type switch
    {
        DbObjectType.Table => OracleObjectType.Table,
        DbObjectType.View => OracleObjectType.View,
        DbObjectType.Procedure => OracleObjectType.Procedure,
        DbObjectType.Function => OracleObjectType.Function,
        DbObjectType.Package => OracleObjectType.Package,
        DbObjectType.PackageBody => OracleObjectType.PackageBody,
        DbObjectType.Sequence => OracleObjectType.Sequence,
        DbObjectType.Synonym => OracleObjectType.Synonym,
        DbObjectType.Trigger => OracleObjectType.Trigger,
        DbObjectType.Index => OracleObjectType.Index,
        DbObjectType.Type => OracleObjectType.Type,
        DbObjectType.DatabaseLink => OracleObjectType.DBLink,
        _ => throw new ArgumentOutOfRangeException(
            nameof(type), type, "옛 Oracle 열거형에 대응하는 값이 없어요."),
    };
}
