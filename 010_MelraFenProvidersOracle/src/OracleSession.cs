/*
 * Runs SQL against an Oracle database over one connection held per session object, which
 * ConnectAsync must open before any other call. ExecuteAsync is the central path: it trims the
 * text, picks a fill-into-DataTable query path or a non-query path, and turns Oracle errors into a
 * failed QueryResult. GetObjectSourceAsync and ExecutePlSqlAsync build on ExecuteAsync, and the
 * PL/SQL path adds DBMS_OUTPUT enabling and capture around it. Execution plans and result-column
 * descriptions issue their own commands on the same connection, and Dispose releases that
 * connection.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;
using MelraFen.Core.SqlAnalysis;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace MelraFen.Providers.Oracle;

/// <summary>
/// Oracle 세션 구현
/// </summary>
public class OracleSession : IOracleSession, IDisposable, IResultColumnOriginDescriber
{
    /// <summary>
    /// Stays null until ConnectAsync opens a connection, so EnsureConnected rejects every call made
    /// before that.
    /// </summary>
    private OracleConnection? _connection;
    private bool _disposed;

    private const string NotDescribableMessage = "이 문장은 결과 컬럼을 물어볼 수 없어요 (SELECT/WITH 만 됩니다).";

    public Guid Id { get; } = Guid.NewGuid();
    public MelraFen.Core.Models.ConnectionInfo Info { get; }
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    public OracleSession(MelraFen.Core.Models.ConnectionInfo info)
    {
        Info = info;
    }

    /// <summary>
    /// 세션 연결
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // The stored info is first converted to the provider-neutral form, and the Oracle provider
        // builds the connection string from that.
        var connectionString = OracleDbProvider.Instance
            .BuildConnectionString(MelraFen.Core.Connection.ConnectionInfoBridge.ToNeutral(Info, MelraFen.Abstractions.DbProviderId.Oracle));
        var connection = new OracleConnection(connectionString);

        try
        {
            await connection.OpenAsync(ct);
            // 연결 성공 — 세션에 넘긴다. 실패하면 아래 catch에서 해제한다.
            _connection = connection;
        }
        catch
        {
            // Only the connection that failed to open is disposed. _connection keeps its earlier
            // value because the assignment is never reached.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 쿼리 실행
    /// </summary>
    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default)
    {
        return ExecuteAsync(sql, NoParameters, ct);
    }

    /// <summary>
    /// 파라미터 바인딩 쿼리 실행 — SELECT/WITH는 조회, 그 외는 비 조회로 실행한다.
    /// Oracle 오류는 실패 결과로 돌려준다.
    /// </summary>
    public async Task<QueryResult> ExecuteAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, CancellationToken ct = default)
    {
        EnsureConnected();
        var sw = Stopwatch.StartNew();

        try
        {
            // Trim comes first so that a trailing ";" followed by spaces or a newline is still
            // removed. A statement ending in ";" is rejected by the driver. A PL/SQL block keeps its
            // closing ";", which its syntax requires.
            var trimmed = sql.Trim();
            // Leading-keyword checks are done on an upper-cased copy, so "begin" and "Begin" also
            // count as PL/SQL blocks.
            var upperTrimmed = trimmed.ToUpperInvariant();
            var statement = upperTrimmed.StartsWith("BEGIN") || upperTrimmed.StartsWith("DECLARE")
                ? trimmed
                : trimmed.TrimEnd(';');
            var head = statement.TrimStart().ToUpperInvariant();
            if (head.StartsWith("SELECT") || head.StartsWith("WITH"))
            {
                // SELECT and WITH statements go through a data adapter into a DataTable.
                // Everything else, including PL/SQL blocks, returns only an affected-row count.
                return await ExecuteQueryAsync(statement, parameters, sw, ct);
            }

            return await ExecuteNonQueryAsync(statement, parameters, sw, ct);
        }
        catch (OracleException ex)
        {
            // Only OracleException becomes a failed result. Cancellation and other exceptions
            // reach the caller. The original, untrimmed sql is reported back.
            return new QueryResult
            {
                IsSuccess = false,
                ErrorMessage = ex.Message,
                ErrorCode = ex.Number,
                Sql = sql,
                ElapsedMs = sw.ElapsedMilliseconds,
                ResultType = QueryResultType.Error
            };
        }
    }

    /// <summary>
    /// 바인드 파라미터를 명명 바인딩으로 명령에 적용한다. 키는 Oracle 규칙대로
    /// 콜론 없는 이름이어야 한다. null 값은 DBNull.Value로 바꿔 넣는다.
    /// </summary>
    private static void ApplyParameters(OracleCommand cmd, IReadOnlyDictionary<string, object?> parameters)
    {
        // With an empty dictionary, BindByName stays at its driver default, and the command text
        // runs with no binds.
        if (parameters.Count == 0)
        {
            return;
        }

        // Binding by name matches each dictionary key to its placeholder, so the order of
        // dictionary entries does not matter.
        cmd.BindByName = true;
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.Add(new OracleParameter
            {
                ParameterName = name,
                Value = value ?? DBNull.Value
            });
        }
    }

    /// <summary>
    /// 조회 쿼리 실행 — 취소는 Command.Cancel()로 한다.
    /// </summary>
    private async Task<QueryResult> ExecuteQueryAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, Stopwatch sw, CancellationToken ct)
    {
        using var cmd = new OracleCommand(sql, _connection!);
        // Both execution paths allow 300 seconds before the driver times the command out.
        cmd.CommandTimeout = 300;
        // Sets how much LONG column data the driver reads along with each row, up to 32767.
        cmd.InitialLONGFetchSize = 32767;
        ApplyParameters(cmd, parameters);
        using var adapter = new OracleDataAdapter(cmd);
        var dt = new DataTable();
        // The token passed to Task.Run only prevents a Fill that has not started. Once Fill is
        // running, cmd.Cancel is what stops the statement, and any error thrown by Cancel itself
        // is ignored. The registration is declared after cmd, so it is disposed first and never
        // fires on a disposed command.
        using var reg = ct.Register(() => { try { cmd.Cancel(); } catch { } });
        await Task.Run(() => adapter.Fill(dt), ct);
        sw.Stop();

        return new QueryResult
        {
            IsSuccess = true,
            Data = dt,
            Sql = sql,
            ElapsedMs = sw.ElapsedMilliseconds,
            ResultType = QueryResultType.Select
        };
    }

    /// <summary>
    /// 비 SELECT 쿼리 실행
    /// </summary>
    private async Task<QueryResult> ExecuteNonQueryAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, Stopwatch sw, CancellationToken ct)
    {
        using var cmd = new OracleCommand(sql, _connection!);
        cmd.CommandTimeout = 300;
        ApplyParameters(cmd, parameters);
        // Non-queries use the driver's async call with the token directly, so no Cancel
        // registration is needed here.
        var affected = await cmd.ExecuteNonQueryAsync(ct);
        sw.Stop();

        return new QueryResult
        {
            IsSuccess = true,
            AffectedRows = affected,
            Sql = sql,
            ElapsedMs = sw.ElapsedMilliseconds,
            ResultType = QueryResultType.NonQuery
        };
    }

    /// <summary>
    /// 빈 바인드 컬렉션 — 파라미터 없는 ExecuteAsync 호출이 공유한다.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoParameters =
        new Dictionary<string, object?>();

    /// <summary>
    /// 실행 계획 조회
    /// </summary>
    public async Task<DataTable> GetExecutionPlanAsync(string sql, CancellationToken ct = default)
    {
        EnsureConnected();

        // EXPLAIN PLAN stores the plan in PLAN_TABLE and does not return rows. The trailing ";" is
        // stripped because the statement is embedded in this text. This call bypasses
        // ExecuteAsync, so Oracle errors reach the caller as exceptions.
        using var cmd = new OracleCommand($"EXPLAIN PLAN FOR {sql.Trim().TrimEnd(';')}", _connection!);
        await cmd.ExecuteNonQueryAsync(ct);

        // Must run after the EXPLAIN command on the same connection. DBMS_XPLAN.DISPLAY with a
        // NULL statement id formats the most recent plan in PLAN_TABLE, at the 'ALL' level of
        // detail.
        using var planCmd = new OracleCommand(
            "SELECT * FROM TABLE(DBMS_XPLAN.DISPLAY('PLAN_TABLE', NULL, 'ALL'))",
            _connection!);
        using var adapter = new OracleDataAdapter(planCmd);
        var dt = new DataTable();
        await Task.Run(() => adapter.Fill(dt), ct);

        return dt;
    }

    /// <summary>
    /// PL/SQL 블록 실행 + DBMS_OUTPUT 메시지 수집.
    /// </summary>
    public async Task<(QueryResult Result, string Output)> ExecutePlSqlAsync(
        string sql, CancellationToken ct = default)
    {
        EnsureConnected();

        // DBMS_OUTPUT 버퍼를 활성화하지 않으면 GET_LINES가 빈 결과를 반환한다.
        // 1MB 크기로 활성화해 긴 로그도 수집 대상에 포함.
        using (var enableCmd = new OracleCommand("BEGIN DBMS_OUTPUT.ENABLE(1000000); END;", _connection!))
        {
            await Task.Run(() => enableCmd.ExecuteNonQuery(), ct);

            // ExecuteAsync returns Oracle errors rather than throwing them, so capture still runs
            // after a failed block and collects whatever output was printed before the error.
            var result = await ExecuteAsync(sql, ct);
            var dbmsOutput = await CaptureDbmsOutputAsync(ct);
            return (result, dbmsOutput);
        }
    }

    /// <summary>
    /// DBMS_OUTPUT 버퍼를 GET_LINES로 한 번에 최대 1000줄(줄당 32767바이트) 읽어
    /// 개행으로 합친다.
    /// </summary>
    private async Task<string> CaptureDbmsOutputAsync(CancellationToken ct)
    {
        try
        {
            using var cmd = new OracleCommand(
                "BEGIN DBMS_OUTPUT.GET_LINES(:lines, :numlines); END;", _connection!);

            // An output associative array with DbmsOutputBatchLines slots of up to 32767 each, so
            // one call reads at most 1000 lines.
            var linesParam = new OracleParameter("lines", OracleDbType.Varchar2)
            {
                CollectionType = OracleCollectionType.PLSQLAssociativeArray,
                Size = DbmsOutputBatchLines,
                ArrayBindSize = Enumerable.Repeat(
                    32767,
                    DbmsOutputBatchLines).ToArray(),
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(linesParam);

            // GET_LINES reads numlines as the maximum number of lines to return and writes back
            // how many it actually returned, so the parameter is input-output.
            var numLinesParam = new OracleParameter("numlines", OracleDbType.Int32)
            {
                Direction = ParameterDirection.InputOutput,
                Value = DbmsOutputBatchLines
            };
            cmd.Parameters.Add(numLinesParam);

            await Task.Run(() => cmd.ExecuteNonQuery(), ct);

            // Only the first "returned" slots are filled, and null entries are skipped. For
            // example, returned = 2 with "a" and "b" gives "a\nb".
            var returned = Convert.ToInt32(numLinesParam.Value);
            var collected = new List<string>(returned);
            var buffer = (OracleString[])linesParam.Value!;
            for (var i = 0; i < returned; i++)
            {
                if (!buffer[i].IsNull)
                {
                    collected.Add(buffer[i].Value);
                }
            }
            return string.Join("\n", collected);
        }
        catch
        {
            // DBMS_OUTPUT 비활성/권한 부족/드라이버 한계 등 부수 기능 실패가
            // 본 실행 결과 표시를 막지 않도록 빈 문자열로 조용히 마무리한다.
            return string.Empty;
        }
    }

    /// <summary>
    /// ALL_SOURCE에서 저장 프로그램 소스 회수 — 식별자는 바인드로 보낸다.
    /// </summary>
    public async Task<string> GetObjectSourceAsync(string owner, string name, OracleObjectType type, CancellationToken ct = default)
    {
        EnsureConnected();

        // The labels match the TYPE values in ALL_SOURCE, including the space in "PACKAGE BODY".
        // Any other enum value falls back to its upper-cased name.
        var typeLabel = type switch
        {
            OracleObjectType.Procedure => "PROCEDURE",
            OracleObjectType.Function => "FUNCTION",
            OracleObjectType.Package => "PACKAGE",
            OracleObjectType.PackageBody => "PACKAGE BODY",
            OracleObjectType.Trigger => "TRIGGER",
            OracleObjectType.Type => "TYPE",
            _ => type.ToString().ToUpperInvariant()
        };

        // A blank owner means the current schema through USER. In that case no :owner placeholder
        // appears in the text, so the owner bind is added only when it is used.
        var ownerExpr = string.IsNullOrWhiteSpace(owner) ? "USER" : ":owner";

        var sourceSql = $"SELECT TEXT FROM ALL_SOURCE\n WHERE OWNER = {ownerExpr}\n   AND NAME  = :name\n   AND TYPE  = :type\n ORDER BY LINE";
        var sourceParams = new Dictionary<string, object?>
        {
            ["name"] = name.ToUpperInvariant(),
            ["type"] = typeLabel
        };
        if (!string.IsNullOrWhiteSpace(owner))
        {
            sourceParams["owner"] = owner.ToUpperInvariant();
        }

        var source = await ExecuteAsync(sourceSql, sourceParams, ct);
        // Errors, missing data and an object with no rows all produce an empty string.
        if (!source.IsSuccess || source.Data == null)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        foreach (DataRow row in source.Data.Rows)
        {
            // Rows arrive in LINE order and are appended with no separator added between them.
            builder.Append(row[0]?.ToString() ?? "");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Used three times in the capture: as the array size, as the length of the per-slot size
    /// array, and as the line limit requested from GET_LINES.
    /// </summary>
    private const int DbmsOutputBatchLines = 1000;

    /// <summary>
    /// 세션 연결 확인
    /// </summary>
    private void EnsureConnected()
    {
        // IsConnected is true only when a connection exists and is Open. This check is what makes
        // the later _connection! dereferences hold.
        if (!IsConnected)
        {
            throw new InvalidOperationException("세션이 연결되어 있지 않습니다.");
        }
    }

    /// <summary>
    /// 결과 컬럼 출처를 SchemaOnly 실행의 GetSchemaTable로 읽는다.
    /// SchemaOnly는 행을 가져오지 않고 컬럼 메타데이터만 읽는다.
    /// 조회 문장이 아니거나 EXPLAIN이면 미지로 돌린다.
    /// </summary>
    public async Task<QueryOutcome<IReadOnlyList<ResultColumnOrigin>>> DescribeResultColumnsAsync(
        string sql, CancellationToken ct = default)
    {
        EnsureConnected();

        // Only statements that StatementKindClassifier reports as Read are described. Text whose
        // first word is EXPLAIN is also turned away, with an Unknown outcome instead of an
        // exception.
        if (StatementKindClassifier.Classify(sql) != StatementKind.Read ||
            StartsWithExplain(sql))
        {
            return QueryOutcome<IReadOnlyList<ResultColumnOrigin>>.Unknown(NotDescribableMessage);
        }

        try
        {
            // SchemaOnly executes with a 30-second limit and reads column metadata without
            // fetching rows. Cancellation uses the same Cancel registration as the query path.
            using var cmd = new OracleCommand(sql, _connection!) { CommandTimeout = 30 };
            using var reg = ct.Register(() => { try { cmd.Cancel(); } catch { } });
            using var reader = await Task.Run(
                () => cmd.ExecuteReader(CommandBehavior.SchemaOnly), ct);
            var schema = reader.GetSchemaTable();
            var columns = new List<ResultColumnOrigin>();
            if (schema != null)
            {
                var ordinal = 0;
                foreach (DataRow row in schema.Rows)
                {
                    // Ordinals count from 0 in schema-table row order. A null column name becomes
                    // "", and base table, base column and flags fall back to null or false when
                    // the driver leaves them out.
                    columns.Add(new ResultColumnOrigin(
                        ordinal++,
                        SchemaString(row, SchemaTableColumn.ColumnName) ?? string.Empty,
                        SchemaString(row, SchemaTableColumn.BaseTableName),
                        SchemaString(row, SchemaTableColumn.BaseColumnName),
                        SchemaBool(row, SchemaTableColumn.IsExpression),
                        SchemaBool(row, SchemaTableColumn.IsAliased)));
                }
            }

            return QueryOutcome<IReadOnlyList<ResultColumnOrigin>>.Ok(columns);
        }
        catch (OperationCanceledException)
        {
            throw; // 작업 취소는 실패가 아니라 상위로
        }
        catch (OracleException ex)
        {
            // The error number is mapped to a category by OracleErrorClassifier and kept together
            // with the raw number and message. Exceptions that are neither cancellations nor
            // Oracle errors reach the caller.
            return QueryOutcome<IReadOnlyList<ResultColumnOrigin>>.Failed(
                new DbFailure(
                    new MelraFen.Core.Capabilities.Oracle.OracleErrorClassifier().Classify(ex.Number),
                    ex.Number,
                    ex.Message));
        }
    }

    private static bool StartsWithExplain(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return false;
        }

        // Carriage returns become newlines, so splitting on space, tab and '\n' covers Windows
        // line endings. For example, "  explain plan for select 1 from dual" gives tokens[0] =
        // "explain", which returns true.
        var stripped = MelraFen.Core.Text.SqlScrub.StripComments(sql.Replace('\r', '\n'));
        var tokens = stripped.Split([' ', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length > 0 && string.Equals(tokens[0], "EXPLAIN", StringComparison.OrdinalIgnoreCase);
    }

    private static string? SchemaString(DataRow row, string column)
    {
        // The schema table can lack a column, so a missing column yields null instead of an
        // indexer exception.
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }

        var value = row[column];
        return value is null or DBNull ? null : value.ToString();
    }

    private static bool SchemaBool(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return false;
        }

        // A missing column, DBNull or any non-bool value all count as false.
        return row[column] is bool b && b;
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first, which disposed the connection if one was ever
        // opened.
        if (_disposed)
        {
            return;
        }

        _connection?.Dispose();
        _disposed = true;
    }
}
