using System.Data;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MySqlConnector;

namespace MelraFen.Providers.MySql;

/// <summary>
/// MySQL(및 MariaDB) 단일 연결 세션 — 조회·실행계획(EXPLAIN)·오브젝트 원문(SHOW CREATE) 읽기.
/// </summary>
public sealed class MySqlSession : IDbSession
{
    /// <summary>파라미터 없는 호출의 빈 자리 — 읽기 전용으로만 쓰여서 공유해도 안전해요.</summary>
    private static readonly IReadOnlyDictionary<string, object?> NoParameters =
        new Dictionary<string, object?>();

    private static readonly MySqlErrorClassifier Classifier = new();

    private readonly DbConnectionInfo _info;
    private MySqlConnection? _connection;
    private bool _disposed;

    public Guid Id { get; } = Guid.NewGuid();

    public MySqlSession(DbConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // The session keeps its own copy, including Extra, so later changes to the caller's object
        // do not alter how this session connects.
        _info = Copy(info);
    }

    public DbConnectionInfo Info => _info;

    public DbProviderId ProviderId => Dialect.Id;

    public ISqlDialect Dialect => MySqlSqlDialect.Instance;

    public IProviderCapabilities Capabilities => MySqlProviderCapabilities.Instance;

    public bool IsConnected => _connection?.State == ConnectionState.Open;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // 드라이버가 접속 문자열을 거부할 때의 예외 문장에는 비밀번호가 실릴 수 있어서
        // 그 문장을 로그에도 예외에도 옮기지 않아요.
        string connectionString;
        MySqlConnection conn;
        try
        {
            // The builder in BuildConnectionString rejects unknown Extra keys, and the
            // MySqlConnection constructor parses the string, so a bad string fails here, before
            // any network call.
            connectionString = MySqlDbProvider.Instance.BuildConnectionString(_info);
            conn = new MySqlConnection(connectionString);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            // 여기서 ex.Message 를 넘기지 말아요 — 원문을 차단.
            throw new InvalidOperationException(
                "MySQL 접속 문자열을 드라이버가 받아들이지 않았어요. 원문은 비밀번호를 담고 있을 수 있어서 "
                + "여기에 옮기지 않아요 — 접속 정보의 호스트·포트·DB·계정·추가 옵션을 확인하세요.");
        }
        try
        {
            // _connection is set only after OpenAsync succeeds, so IsConnected never reports a
            // half-opened connection.
            await conn.OpenAsync(ct).ConfigureAwait(false);
            _connection = conn;
        }
        catch
        {
            // 실패한 연결은 폐기하고 예외를 그대로 올려요. 잘못된 비밀번호는 MySqlException(Number 1045)이라
            // 호출자가 MySqlErrorClassifier 로 NotPermitted 로 읽어요.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public Task<QueryOutcome<DataTable>> ExecuteAsync(string sql, CancellationToken ct = default) =>
        ExecuteAsync(sql, NoParameters, ct);

    public async Task<QueryOutcome<DataTable>> ExecuteAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ArgumentNullException.ThrowIfNull(parameters);

        if (!TryGetOpenConnection(out MySqlConnection conn, out DbFailure? failure))
        {
            // A session that is not open is reported as a failed outcome, not an exception; only
            // disposal throws.
            return QueryOutcome<DataTable>.Failed(failure!);
        }

        try
        {
            await using MySqlCommand cmd = CreateCommand(conn, sql, parameters);
            await using MySqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Only the first result set is kept; with several statements in a batch, later result
            // sets are not read here.
            return QueryOutcome<DataTable>.Ok(await LoadAsync(reader, ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates as an exception instead of becoming a failed outcome, so
            // callers can tell abort from database error.
            throw;
        }
        catch (MySqlException ex)
        {
            // Only MySqlException becomes a failure; other exceptions, such as a broken connection
            // state, still propagate.
            return QueryOutcome<DataTable>.Failed(ToFailure(ex));
        }
    }

    public async Task<QueryOutcome<int>> ExecuteNonQueryAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        if (!TryGetOpenConnection(out MySqlConnection conn, out DbFailure? failure))
        {
            return QueryOutcome<int>.Failed(failure!);
        }

        try
        {
            await using MySqlCommand cmd = CreateCommand(conn, sql, parameters ?? NoParameters);
            // The count is what the server reports as affected rows (for UPDATE, rows actually
            // changed unless UseAffectedRows is turned off in Extra).
            return QueryOutcome<int>.Ok(await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (MySqlException ex)
        {
            return QueryOutcome<int>.Failed(ToFailure(ex));
        }
    }

    /// <summary>
    /// MySQL 에는 DBMS_OUTPUT 같은 서버측 출력이 없고, 익명 블록은 MariaDB 의 BEGIN NOT ATOMIC 뿐이에요.
    /// 이 경로는 배선하지 않았어요 — '이 기능이 없다'(NotSupported)가 아니라 Unknown 으로 답해요.
    /// </summary>
    public Task<QueryOutcome<ProceduralResult>> ExecuteProceduralAsync(
        string body,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(body);

        return Task.FromResult(QueryOutcome<ProceduralResult>.Unknown(
            "MySQL 에는 서버측 출력(DBMS_OUTPUT 같은 것)이 없고, 익명 블록은 MariaDB 의 BEGIN NOT ATOMIC … END 뿐이에요. "
            + "이 세션은 그 경로를 배선하지 않았어요. 이것은 '이 DB 에 기능이 없다'(NotSupported)가 아니라 "
            + "'우리가 아직 안 만들었다'(Unknown)예요 — 문장은 일반 실행으로 보내세요."));
    }

    /// <summary>
    /// EXPLAIN 으로 <b>예상계획</b>을 돌려줘요 — EXPLAIN(ANALYZE 없이)은 문장을 실행하지 않아요.
    /// </summary>
    public async Task<QueryOutcome<DataTable>> GetExecutionPlanAsync(string sql, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        if (string.IsNullOrWhiteSpace(sql))
        {
            throw new ArgumentException("실행계획을 볼 SQL 이 비어 있어요.", nameof(sql));
        }

        // Trailing blanks and semicolons are stripped, so "SELECT 1; ; " becomes "SELECT 1"
        // before it is sent behind EXPLAIN.
        return await ExecuteAsync("EXPLAIN " + sql.TrimEnd().TrimEnd(';'), ct).ConfigureAwait(false);
    }

    // ─────────────────────────────────────────────────────────────── 오브젝트 원문(타입별 분기)

    /// <summary>
    /// 오브젝트 원문 — 테이블·뷰·프로시저·함수·트리거는 SHOW CREATE … 로 읽어요.
    /// 패키지·시노님·DB 링크는 NotSupported, 시퀀스·인덱스·타입은 Unknown 으로 답해요.
    /// </summary>
    public async Task<QueryOutcome<string>> GetObjectSourceAsync(ObjectName name, DbObjectType type, CancellationToken ct = default)
    {
        // Only the name part is required; the schema may be empty (then the current database).
        if (string.IsNullOrWhiteSpace(name.Name))
        {
            throw new ArgumentException("오브젝트 이름이 비어 있어요.", nameof(name));
        }

        switch (type)
        {
            case DbObjectType.Table:
                return await ShowCreateAsync(name, "TABLE", "Create Table", ct).ConfigureAwait(false);
            case DbObjectType.View:
                return await ShowCreateAsync(name, "VIEW", "Create View", ct).ConfigureAwait(false);
            case DbObjectType.Procedure:
                return await ShowCreateAsync(name, "PROCEDURE", "Create Procedure", ct).ConfigureAwait(false);
            case DbObjectType.Function:
                return await ShowCreateAsync(name, "FUNCTION", "Create Function", ct).ConfigureAwait(false);
            case DbObjectType.Trigger:
                return await ShowCreateAsync(name, "TRIGGER", "SQL Original Statement", ct).ConfigureAwait(false);
            case DbObjectType.Sequence:
                return QueryOutcome<string>.Unknown(
                    $"MySQL 에는 시퀀스가 없어요(AUTO_INCREMENT 가 그 자리를 맡아요). MariaDB 10.3+ 에는 있고 "
                    + $"SHOW CREATE SEQUENCE 로 읽을 수 있지만, 이 세션은 '{name}' 같은 시퀀스 읽기를 만들지 않았어요.",
                    objectName: name.ToString());
            case DbObjectType.Synonym:
                return QueryOutcome<string>.NotSupported(
                    DbFeature.Synonyms,
                    "MySQL 에는 시노님이 없어요. 다른 스키마의 객체는 `스키마`.`이름` 으로 직접 가리켜요.");
            case DbObjectType.DatabaseLink:
                return QueryOutcome<string>.NotSupported(
                    DbFeature.DbLinks,
                    "MySQL 에는 DB 링크가 없어요. FEDERATED 엔진 테이블은 테이블로 읽어요(SHOW CREATE TABLE).");
            case DbObjectType.Index:
                return QueryOutcome<string>.Unknown(
                    $"인덱스('{name}')는 어느 벤더에도 별도의 '소스' 가 없어요 — MySQL 에서는 SHOW CREATE TABLE 안에 들어 있어요. "
                    + "이 사실을 NotSupported 로 답하지 못하는 이유는 DbFeature 에 대응하는 플래그가 없기 때문이에요.",
                    objectName: name.ToString());
            case DbObjectType.Type:
                return QueryOutcome<string>.Unknown(
                    $"MySQL 에는 사용자 정의 타입이 없어요('{name}'). DbFeature 에 대응하는 플래그가 없어서 NotSupported 대신 Unknown 으로 답해요.",
                    objectName: name.ToString());
            case DbObjectType.Package:
            case DbObjectType.PackageBody:
                return QueryOutcome<string>.NotSupported(
                    DbFeature.Packages,
                    "MySQL 에는 패키지가 없어요. 스키마(데이터베이스)가 비슷한 자리를 맡지만 명세/본문 분리도, 패키지 상태 변수도 없어서 같은 것이 아니에요.");
            // New DbObjectType values fail loudly here until each gets an explicit answer.
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, "MySQL 세션이 모르는 오브젝트 종류예요.");
        }
    }

    /// <summary>
    /// <c>SHOW CREATE {kind} `schema`.`name`</c> 의 한 칸을 읽어요. SHOW 문은 이름을 파라미터로 받지 않아서
    /// 이름은 방언의 식별자 규칙을 통과한 뒤에만 따옴표를 씌워 이어 붙여요.
    /// </summary>
    private async Task<QueryOutcome<string>> ShowCreateAsync(
        ObjectName name, string kind, string column, CancellationToken ct)
    {
        if (!ValidateIdentifiers(name, out QueryOutcome<string> rejected))
        {
            return rejected;
        }

        QueryOutcome<DataTable> outcome = await ExecuteAsync(
            $"SHOW CREATE {kind} {Dialect.Qualify(name)}", ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out DataTable? table))
        {
            return QueryOutcome<string>.Failed(outcome.Failure!, outcome.MissingFeature);
        }

        // The routine body comes back NULL when the account may see the routine but not its
        // definition, so a missing row, column or value all land on Unknown.
        var text = table!.Rows.Count == 0 || !table.Columns.Contains(column) ? null : table.Rows[0][column] as string;
        return string.IsNullOrEmpty(text)
            ? QueryOutcome<string>.Unknown(
                $"'{name}' 의 {kind} 원문을 받지 못했어요 (SHOW CREATE {kind} 의 '{column}' 이 비어 있었어요). "
                + "MySQL 은 정의를 볼 권한이 없을 때 오류 대신 NULL 을 줘요 — '권한이 없어 안 보인다' 일 수 있어요.",
                objectName: name.ToString())
            : QueryOutcome<string>.Ok(text);
    }

    private bool ValidateIdentifiers(ObjectName name, out QueryOutcome<string> rejected)
    {
        // 이름의 각 부분을 방언의 식별자 규칙으로 검사하고, 통과하지 못하면 SQL 을 만들지 않아요.
        foreach (string? part in (string?[])[name.Catalog, name.Schema, name.Name])
        {
            if (!string.IsNullOrEmpty(part) && !Dialect.IsValidIdentifier(part))
            {
                rejected = QueryOutcome<string>.Unknown(
                    $"'{part}' 은(는) 식별자로 쓸 수 없는 이름이에요. SQL 에 이어 붙이지 않았어요.",
                    objectName: name.ToString());
                return false;
            }
        }

        // Not read when true is returned; the callers look at rejected only on false.
        rejected = default!;
        return true;
    }

    private MySqlCommand CreateCommand(MySqlConnection conn, string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var names = parameters.Keys.ToList();
        // Parameter names come from the dictionary keys; the dialect turns ":name" into "@name",
        // and MySqlConnector matches "@name" to a parameter named "name".
        var cmd = new MySqlCommand(Dialect.RewriteParameters(sql, names), conn)
        {
            CommandTimeout = 300
        };

        foreach ((string name, object? value) in parameters)
        {
            // Null maps to DBNull.Value so the parameter is sent as SQL NULL.
            cmd.Parameters.Add(new MySqlParameter(name, value ?? DBNull.Value));
        }

        return cmd;
    }

    /// <summary>
    /// 결과 집합을 키 정보 없이 DataTable 로 옮겨요.
    /// </summary>
    /// <remarks>
    /// DataTable.Load 는 드라이버가 알려 주는 기본키를 표에 심는데, MySqlConnector 는 원본 테이블의
    /// PRIMARY KEY 를 그대로 알려 줘요. 그러면 조인이나 복합키 일부만 고른 결과에서 같은 키의 행이
    /// 하나로 합쳐져 행이 조용히 사라지거나 제약 예외가 나요. 그래서 칸과 행만 옮겨요.
    /// </remarks>
    private static async Task<DataTable> LoadAsync(MySqlDataReader reader, CancellationToken ct)
    {
        var table = new DataTable();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string baseName = reader.GetName(i);
            string columnName = string.IsNullOrEmpty(baseName) ? $"Column{i + 1}" : baseName;
            // Repeated result names such as "SELECT 1 AS a, 2 AS a" get a number, as DataTable.Load
            // does ("a", "a1").
            for (int n = 1; table.Columns.Contains(columnName); n++)
            {
                columnName = baseName + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            table.Columns.Add(columnName, reader.GetFieldType(i));
        }

        table.BeginLoadData();
        var values = new object[reader.FieldCount];
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            reader.GetValues(values);
            table.Rows.Add(values);
        }

        table.EndLoadData();
        table.AcceptChanges();
        return table;
    }

    private bool TryGetOpenConnection(out MySqlConnection conn, out DbFailure? failure)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (IsConnected)
        {
            conn = _connection!;
            failure = null;
            return true;
        }

        conn = null!;
        // Failure kind Unknown with no error number, since no server error exists yet.
        failure = new DbFailure(DbFailureKind.Unknown, null, "MySQL 세션이 아직 연결되지 않았어요. ConnectAsync 를 먼저 부르세요.");
        return false;
    }

    private static DbFailure ToFailure(MySqlException ex) =>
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
            InputMethod = info.InputMethod,
            RawConnectionString = info.RawConnectionString
        };

        foreach ((string key, string value) in info.Extra)
        {
            copy.Extra[key] = value;
        }

        return copy;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked disposed first so a second call returns early and later calls throw
        // ObjectDisposedException.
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
