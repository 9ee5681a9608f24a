/*
 * Wraps one SQL Server connection for running queries into a DataTable, running non-queries,
 * fetching estimated XML plans and reading object source text. The constructor stores a copy of
 * the connection info, and ConnectAsync must open the connection before any execute call; until
 * then those calls return a Failed outcome instead of throwing. Every query goes through
 * TryGetOpenConnection and CreateCommand. A SqlException becomes a Failed outcome through the
 * shared error classifier, while cancellation propagates as an exception. Object-source lookups
 * validate identifiers first and then query the catalog through ExecuteAsync. After Dispose or
 * DisposeAsync, any call that needs the connection throws ObjectDisposedException.
 */
using System.Data;
using System.Data.Common;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Providers;
using Microsoft.Data.SqlClient;

namespace MelraFen.Providers.MSSql;

/// <summary>
/// SQL Server 단일 연결 세션. 읽기 전용 최소 경계 — 조회·실행계획·오브젝트 원문 읽기.
/// </summary>
public sealed class MsSqlSession : IDbSession
{
    /// <summary>파라미터 없는 호출의 빈 자리 — 읽기 전용으로만 쓰여서 공유해도 안전해요.</summary>
    private static readonly IReadOnlyDictionary<string, object?> NoParameters =
        new Dictionary<string, object?>();

    /// <summary>
    /// The classifier only maps an error number to a failure kind and holds no per-session state,
    /// so one static instance serves every session.
    /// </summary>
    private static readonly MsSqlErrorClassifier Classifier = new();

    private readonly DbConnectionInfo _info;
    /// <summary>
    /// Stays null until ConnectAsync succeeds, and becomes null again on dispose; IsConnected reads
    /// its state.
    /// </summary>
    private SqlConnection? _connection;
    private bool _disposed;

    public Guid Id { get; } = Guid.NewGuid();

    public MsSqlSession(DbConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Stores a field-by-field copy, so later edits to the caller's object are not seen through
        // Info.
        _info = Copy(info);
    }

    public DbConnectionInfo Info => _info;

    public DbProviderId ProviderId => Dialect.Id;

    public ISqlDialect Dialect => MsSqlSqlDialect.Instance;

    public IProviderCapabilities Capabilities => MsSqlProviderCapabilities.Instance;

    /// <summary>
    /// A connection that has since closed or broken also reports false, so the execute paths refuse
    /// it with a Failed outcome.
    /// </summary>
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // 드라이버가 접속 문자열을 거부할 때의 예외 문장에는 비밀번호가 실릴 수 있어서
        // 그 문장을 로그에도 예외에도 옮기지 않아요.
        string connectionString = MsSqlDbProvider.Instance.BuildConnectionString(_info);
        SqlConnection conn;
        try
        {
            // Only constructing the connection can reject the string's syntax, so this try covers
            // just this line; open failures are handled separately below.
            conn = new SqlConnection(connectionString);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or NotSupportedException)
        {
            // 여기서 ex.Message 를 넘기지 말아요 — 원문을 차단.
            throw new InvalidOperationException(
                "SQL Server 접속 문자열을 드라이버가 받아들이지 않았어요. 원문은 비밀번호를 담고 있어서 "
                + "여기에 옮기지 않아요 — 접속 정보의 호스트·포트·DB·계정을 확인하세요.");
        }
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // The field is assigned only after OpenAsync succeeds, so a failed open never leaves a
            // half-built connection for TryGetOpenConnection to find.
            _connection = conn;
        }
        catch
        {
            // 실패한 연결은 폐기하고 예외를 그대로 올려요.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public Task<QueryOutcome<DataTable>> ExecuteAsync(string sql, CancellationToken ct = default) =>
        ExecuteAsync(sql, NoParameters, ct);

    public async Task<QueryOutcome<DataTable>> ExecuteAsync(
        string sql,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(parameters);

        // failure is always set when this returns false, which is why the null-forgiving operator
        // is used below.
        if (!TryGetOpenConnection(out SqlConnection conn, out DbFailure? failure))
        {
            return QueryOutcome<DataTable>.Failed(failure!);
        }

        try
        {
            using SqlCommand cmd = CreateCommand(conn, sql, parameters);
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var table = new DataTable();
            // Load drains the reader into the table; a statement that returns no rows still yields
            // an empty table and an Ok outcome.
            table.Load(reader);
            return QueryOutcome<DataTable>.Ok(table);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a Failed outcome. Exceptions other
            // than SqlException also propagate unchanged.
            throw;
        }
        catch (SqlException ex)
        {
            return QueryOutcome<DataTable>.Failed(ToFailure(ex));
        }
    }

    public async Task<QueryOutcome<int>> ExecuteNonQueryAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        if (!TryGetOpenConnection(out SqlConnection conn, out DbFailure? failure))
        {
            return QueryOutcome<int>.Failed(failure!);
        }

        try
        {
            using SqlCommand cmd = CreateCommand(conn, sql, parameters ?? NoParameters);
            return QueryOutcome<int>.Ok(await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SqlException ex)
        {
            return QueryOutcome<int>.Failed(ToFailure(ex));
        }
    }

    /// <summary>
    /// SQL Server 에는 서버측 출력(PRINT + InfoMessage)과 익명 배치가 있지만, 읽기 전용 최소 범위에서는
    /// 이 경로를 배선하지 않았어요. '이 기능이 없다'(NotSupported)가 아니라 Unknown 으로 답해요.
    /// </summary>
    public Task<QueryOutcome<ProceduralResult>> ExecuteProceduralAsync(
        string body,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Only a null body throws; any other body, including an empty one, gets the same Unknown
        // answer without touching the connection.
        return Task.FromResult(QueryOutcome<ProceduralResult>.Unknown(
            "SQL Server 에는 서버측 출력(PRINT + InfoMessage)과 익명 배치가 있지만, P2(읽기 전용 최소)에서는 "
            + "그 경로를 배선하지 않았어요. 이것은 '이 DB 에 기능이 없다'(NotSupported)가 아니라 '우리가 아직 "
            + "안 만들었다'(Unknown)예요 — 실 SQL Server 없이 만들면 검증되지 않은 추측이 되기 때문이에요."));
    }

    /// <summary>
    /// SET SHOWPLAN_XML ON 으로 **예상계획**을 돌려줘요 — 이 설정 아래에서는 문장이 실행되지 않고 계획만 돌아와요.
    ///
    /// SET ON 은 커넥션에 머물러서, 끝에 항상 OFF 로 되돌려요.
    /// </summary>
    public async Task<QueryOutcome<DataTable>> GetExecutionPlanAsync(string sql, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        if (string.IsNullOrWhiteSpace(sql))
        {
            throw new ArgumentException("실행계획을 볼 SQL 이 비어 있어요.", nameof(sql));
        }

        // If the session is not connected, this call fails and the method returns that failure
        // before any plan query runs.
        QueryOutcome<int> on = await ExecuteNonQueryAsync("SET SHOWPLAN_XML ON", ct: ct).ConfigureAwait(false);
        if (!on.IsSuccess)
        {
            // The fallback failure covers an outcome that is unsuccessful yet carries no Failure;
            // the MissingFeature value is passed through unchanged.
            return QueryOutcome<DataTable>.Failed(
                on.Failure ?? new DbFailure(DbFailureKind.Unknown, null, "SET SHOWPLAN_XML ON 이 실패했어요."),
                on.MissingFeature);
        }

        try
        {
            // Trailing whitespace is trimmed first, then trailing semicolons: for example, "SELECT
            // 1; " becomes "SELECT 1;" and then "SELECT 1".
            return await ExecuteAsync(sql.TrimEnd().TrimEnd(';'), ct).ConfigureAwait(false);
        }
        finally
        {
            // OFF 는 취소 신호와 상관없이 보내요.
            await ExecuteNonQueryAsync("SET SHOWPLAN_XML OFF", ct: CancellationToken.None).ConfigureAwait(false);
        }
    }

    // ─────────────────────────────────────────────────────────────── 오브젝트 원문(타입별 분기)

    /// <summary>
    /// 오브젝트 원문 — 뷰·프로시저·함수·트리거는 OBJECT_DEFINITION 으로, 시노님은 sys.synonyms 로 읽어요.
    /// 테이블·시퀀스·링크드 서버·사용자 정의 타입·인덱스는 Unknown, 패키지는 NotSupported 로 답해요.
    /// </summary>
    public async Task<QueryOutcome<string>> GetObjectSourceAsync(ObjectName name, DbObjectType type, CancellationToken ct = default)
    {
        // A blank name throws here before the type switch, so even Package requests with an empty
        // name throw rather than return NotSupported.
        if (string.IsNullOrWhiteSpace(name.Name))
        {
            throw new ArgumentException("오브젝트 이름이 비어 있어요.", nameof(name));
        }

        switch (type)
        {
            case DbObjectType.View:
            case DbObjectType.Procedure:
            case DbObjectType.Function:
            case DbObjectType.Trigger:
                return await ModuleDefinitionAsync(name, type, ct).ConfigureAwait(false);
            case DbObjectType.Table:
                return QueryOutcome<string>.Unknown(
                    $"SQL Server 는 '{name}' 같은 테이블의 DDL 을 서버가 만들어 주지 않아요. "
                    + "Oracle 의 DBMS_METADATA.GET_DDL 이나 MySQL 의 SHOW CREATE TABLE 에 해당하는 것이 없어서, "
                    + "sys.columns·sys.indexes·sys.foreign_keys 를 읽어 우리가 조립해야 해요. "
                    + "P2 는 그 조립을 만들지 않았어요 — 빈 문자열을 성공으로 돌려주면 '컬럼이 없는 테이블' 로 보여요.",
                    objectName: name.ToString());
            case DbObjectType.Sequence:
                return QueryOutcome<string>.Unknown(
                    $"SQL Server 2012+ 에는 시퀀스가 있고 '{name}' 도 sys.sequences 에서 찾을 수 있지만, "
                    + "그 DDL(시작값·증가값·최소·최대·순환·캐시)을 서버가 문장으로 만들어 주지는 않아요. "
                    + "P2 는 그 조립을 만들지 않았어요. ⚠ MySQL 은 시퀀스라는 개념 자체가 없어서 답이 다른 자리예요 — 베끼지 마세요.",
                    objectName: name.ToString());
            case DbObjectType.Synonym:
                return await SynonymDefinitionAsync(name, ct).ConfigureAwait(false);
            case DbObjectType.DatabaseLink:
                // SQL Server 에서는 linked server('링크드 서버')가 이 자리를 맡아요.
                return QueryOutcome<string>.Unknown(
                    $"SQL Server 의 링크드 서버('{name}')는 sys.servers 에 목록으로는 있지만, "
                    + "만들 때 쓴 sp_addlinkedserver / sp_addlinkedsrvlogin 호출을 서버가 되돌려 주지 않아요 "
                    + "(로그인 매핑에는 비밀번호가 들어가서 원리적으로도 못 돌려줘요). "
                    + "목록 조회는 IMetadataRepository 의 일이고 P2 에는 그것이 없어요. "
                    + "⚠ MySQL 은 DB 링크 자체가 없어서 답이 다른 자리예요 — 베끼지 마세요.",
                    objectName: name.ToString());
            case DbObjectType.Type:
                return QueryOutcome<string>.Unknown(
                    $"SQL Server 에는 사용자 정의 타입이 있고 '{name}' 도 sys.types 에서 찾을 수 있지만, "
                    + "테이블 타입이면 컬럼 정의까지 조립해야 해서 서버가 문장 하나로 주지 않아요. "
                    + "P2 는 그 조립을 만들지 않았어요.",
                    objectName: name.ToString());
            case DbObjectType.Index:
                return QueryOutcome<string>.Unknown(
                    $"인덱스('{name}')는 어느 벤더에도 별도의 '소스' 가 없어요 — 카탈로그에서 조립해야 해요. "
                    + "이 사실을 NotSupported 로 답하지 못하는 이유는 DbFeature 에 대응하는 플래그가 없기 때문이에요 "
                    + "(impl_p1_2 W5 · P2-e 와 같은 자리).",
                    objectName: name.ToString());
            case DbObjectType.Package:
            case DbObjectType.PackageBody:
                return QueryOutcome<string>.NotSupported(
                    DbFeature.Packages,
                    "SQL Server 에는 패키지가 없어요. 스키마가 비슷한 자리를 맡지만 명세/본문 분리도, 패키지 상태 변수도 없어서 같은 것이 아니에요.");
            default:
                // Any enum value not listed above throws, so adding a new DbObjectType member
                // requires a new case here.
                throw new ArgumentOutOfRangeException(nameof(type), type, "SQL Server 세션이 모르는 오브젝트 종류예요.");
        }
    }

    private async Task<QueryOutcome<string>> ModuleDefinitionAsync(ObjectName name, DbObjectType type, CancellationToken ct)
    {
        QueryOutcome<string> rejected;
        // An invalid name part returns an Unknown outcome without building or sending any SQL.
        if (!ValidateIdentifiers(name, out rejected))
        {
            return rejected;
        }

        // OBJECT_DEFINITION 은 오류로 답하지 않아요 — 없음·권한 부족·암호화가 전부 NULL 하나로 돌아와요.
        // 그래서 NULL 이면 Unknown 으로 답해요.
        var parameters = new Dictionary<string, object?> { ["target"] = QualifiedText(name) };
        // The qualified name travels as a parameter value for OBJECT_ID, not as SQL text;
        // RewriteParameters in CreateCommand adapts the :target placeholder.
        QueryOutcome<DataTable> outcome = await ExecuteAsync(
            "SELECT OBJECT_DEFINITION(OBJECT_ID(:target))", parameters, ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out DataTable? table))
        {
            return QueryOutcome<string>.Failed(outcome.Failure!, outcome.MissingFeature);
        }

        // A SQL NULL arrives as DBNull, and the as-cast turns it into null. An empty result set
        // also gives null, so both cases end in Unknown.
        var text = table!.Rows.Count == 0 ? null : table.Rows[0][0] as string;
        return string.IsNullOrEmpty(text)
            ? QueryOutcome<string>.Unknown(
                $"'{name}' 의 {type} 원문을 받지 못했어요 (OBJECT_DEFINITION 이 NULL 이었어요). "
                + "SQL Server 는 이 자리에서 오류를 내지 않아요 — 그래서 '그런 객체가 없다' · '권한이 없어 안 보인다' "
                + "· 'WITH ENCRYPTION 으로 암호화됐다' 를 여기서는 구분할 수 없어요.",
                objectName: name.ToString())
            : QueryOutcome<string>.Ok(text);
    }

    private async Task<QueryOutcome<string>> SynonymDefinitionAsync(ObjectName name, CancellationToken ct)
    {
        QueryOutcome<string> rejected;
        if (!ValidateIdentifiers(name, out rejected))
        {
            return rejected;
        }

        // SQL Server 의 동의어는 대상의 이름만 저장해요 — sys.synonyms 의 base_object_name 으로
        // CREATE SYNONYM 문장을 조립해요. 스키마를 주지 않으면 현재 스키마로 찾아요.
        var parameters = new Dictionary<string, object?>
        {
            ["name"] = name.Name,
            ["schema"] = name.HasSchema ? name.Schema : null
        };
        QueryOutcome<DataTable> outcome = await ExecuteAsync(@"
            SELECT s.base_object_name
              FROM sys.synonyms AS s
             WHERE s.name = :name
               AND SCHEMA_NAME(s.schema_id) = ISNULL(:schema, SCHEMA_NAME())", parameters, ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out DataTable? table))
        {
            return QueryOutcome<string>.Failed(outcome.Failure!, outcome.MissingFeature);
        }

        // Only the first row is read; when that row's value is missing or empty, the method
        // answers Unknown.
        var target = table!.Rows.Count == 0 ? null : table.Rows[0][0] as string;
        if (string.IsNullOrEmpty(target))
        {
            return QueryOutcome<string>.Unknown(
                $"'{name}' 의 시노님 정의를 찾지 못했어요. "
                + "sys.synonyms 는 권한이 없으면 오류 대신 0행을 주기 때문에, '없다' 와 '못 본다' 를 여기서는 구분할 수 없어요.",
                objectName: name.ToString());
        }

        // base_object_name is inserted as stored in the catalog, while the synonym's own name goes
        // through Dialect.Qualify. For example, target "db.dbo.T" gives "CREATE SYNONYM <qualified
        // name> FOR db.dbo.T;".
        return QueryOutcome<string>.Ok($"CREATE SYNONYM {Dialect.Qualify(name)} FOR {target};");
    }

    private string QualifiedText(ObjectName name) => Dialect.Qualify(name);

    private bool ValidateIdentifiers(ObjectName name, out QueryOutcome<string> rejected)
    {
        // 이름의 각 부분을 방언의 식별자 규칙으로 검사하고, 통과하지 못하면 SQL 을 만들지 않아요.
        foreach (string? part in (string?[])[name.Catalog, name.Schema, name.Name])
        {
            // Null or empty parts are skipped, so a name without a catalog only checks its schema
            // and name.
            if (!string.IsNullOrEmpty(part) && !Dialect.IsValidIdentifier(part))
            {
                rejected = QueryOutcome<string>.Unknown(
                    $"'{part}' 은(는) 식별자로 쓸 수 없는 이름이에요. SQL 에 이어 붙이지 않았어요. "
                    + "⚠ SQL Server 는 대괄호 안에 공백·특수문자를 허용하지만, 이 도구의 정본 관문(SqlIdentifierGuard)은 전 벤더 공통으로 그보다 엄격해요.",
                    objectName: name.ToString());
                return false;
            }
        }

        // The default value is assigned only to satisfy the out parameter; callers read rejected
        // only when this returns false.
        rejected = default!;
        return true;
    }

    private SqlCommand CreateCommand(SqlConnection conn, string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var names = parameters.Keys.ToList();
        // The rewrite receives every key of the map, so placeholders in the SQL text must match
        // the dictionary keys.
        var cmd = new SqlCommand(Dialect.RewriteParameters(sql, names), conn)
        {
            CommandTimeout = 300
        };

        foreach ((string name, object? value) in parameters)
        {
            // A null value becomes DBNull.Value, so the parameter is sent as SQL NULL rather than
            // omitted.
            cmd.Parameters.Add(new SqlParameter(name, value ?? DBNull.Value));
        }

        return cmd;
    }

    private bool TryGetOpenConnection(out SqlConnection conn, out DbFailure? failure)
    {
        // Every execute path passes through here, so after disposal those calls throw rather than
        // return a Failed outcome.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (IsConnected)
        {
            conn = _connection!;
            failure = null;
            return true;
        }

        conn = null!;
        failure = new DbFailure(DbFailureKind.Unknown, null, "SQL Server 세션이 아직 연결되지 않았어요. ConnectAsync 를 먼저 부르세요.");
        return false;
    }

    /// <summary>
    /// The server error number is kept in the failure next to the classified kind, so callers can
    /// still tell specific errors apart.
    /// </summary>
    private static DbFailure ToFailure(SqlException ex) =>
        new(Classifier.Classify(ex.Number), ex.Number, ex.Message);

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
            RawConnectionString = info.RawConnectionString
        };

        // Extra entries are copied one by one into the new object's own Extra collection, rather
        // than sharing the caller's collection.
        foreach ((string key, string value) in info.Extra)
        {
            copy.Extra[key] = value;
        }

        return copy;
    }

    public void Dispose()
    {
        // Repeated Dispose or DisposeAsync calls return early, so the connection is released once.
        if (_disposed)
        {
            return;
        }

        // The flag is set before the connection is released, so calls made afterward see the
        // session as disposed.
        _disposed = true;
        _connection?.Dispose();
        _connection = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_connection is not null)
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
        }

        _connection = null;
    }
}
