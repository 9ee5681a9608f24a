namespace MelraFen.Core.Services;

using System.Data;
using System.Runtime.CompilerServices;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.ObjectParser;

/// <summary>
/// "오브젝트 찾기" 애플리케이션 서비스. 한 DB 세션의 오브젝트를
/// 지정한 검색 단어(단어 경계 기준 문자열 매치)로 검색해 사용처를 찾는다 — 비동기 작업 패턴
/// (<c>CancellationToken</c> + <c>IProgress&lt;T&gt;</c>).
/// </summary>
/// <remarks>
/// <para>
/// <b>검색 대상 (v1):</b> VIEW, FUNCTION / PROCEDURE / PACKAGE, TRIGGER, TABLE.
/// 그 외 종류는 소스를 조회하지 않는다.
/// </para>
/// <para>
/// <b>권한 부재 처리</b>:
/// 한 오브젝트의 소스를 읽지 못해도 <b>전체 검색을 중단하지 않고</b>
/// 그 오브젝트만 건너뛰며, 왜 못 읽었는지를 사유로 보존한다(<c>ObjectUsageHit.Status == NoAccess</c>).
/// 쓰기·DDL 은 전혀 하지 않는다.
/// </para>
/// <para>
/// 한 번의 호출 = 한 세션. 여러 DB 를 훑으려면 DB 마다 세션을 맺어 이 서비스를 호출한다.
/// </para>
/// <para>
/// 라인 번호는 <c>SourceLineIndex</c> 로 매치 오프셋을 1-기반 라인으로 변환한 값이다.
/// 테이블은 라인이 없으므로 <c>Line = 0</c> 으로 표시한다.
/// </para>
/// </remarks>
public sealed class ObjectUsageSearchService : IObjectUsageSearchService
{
    /// <summary>
    /// 검색 대상 기본 종류(v1): 소스가 있는 종류만. 이 집합 밖의 종류는 소스를 조회하지 않는다.
    /// </summary>
    private static readonly IReadOnlyCollection<DbObjectType> DefaultSearchableTypes =
    [
        DbObjectType.View,
        DbObjectType.Function,
        DbObjectType.Procedure,
        DbObjectType.Package,
        DbObjectType.Trigger,
        DbObjectType.Table,
    ];

    private readonly IObjectCatalogReader _catalogReader;
    private readonly IRoutineSpecReader _routineReader;
    private readonly IObjectSpecReader _objectSpecReader;
    private readonly IDbErrorClassifier _errorClassifier;
    private readonly ISchedulerService? _schedulerService;

    /// <summary>의존성을 주입해 서비스를 만든다.</summary>
    /// <param name="catalogReader">스키마/오브젝트 목록 조회.</param>
    /// <param name="routineReader">PROCEDURE/FUNCTION/PACKAGE/TRIGGER 소스 조회.</param>
    /// <param name="objectSpecReader">VIEW 정의 조회.</param>
    /// <param name="errorClassifier">권한 부재 등 실패 사유 해석.</param>
    /// <param name="schedulerService">선택. <c>IncludeScheduledJobs</c> 가 <c>true</c> 일 때만 쓴다(null 이면 그 단계 건너뜀).</param>
    public ObjectUsageSearchService(
        IObjectCatalogReader catalogReader, IRoutineSpecReader routineReader, IObjectSpecReader objectSpecReader,
        IDbErrorClassifier errorClassifier, ISchedulerService? schedulerService = null)
    {
        // Only the catalog reader and the error classifier are required; the other readers may be
        // null, and each search path then reports NoSourceAccess instead of throwing.
        _catalogReader = catalogReader ?? throw new ArgumentNullException(nameof(catalogReader));
        _routineReader = routineReader;
        _objectSpecReader = objectSpecReader;
        _errorClassifier = errorClassifier ?? throw new ArgumentNullException(nameof(errorClassifier));
        _schedulerService = schedulerService;
    }

    /// <inheritdoc />
    public async Task<ObjectUsageSearchSummary> SearchAsync(
        IDbSession session, ObjectUsageSearchRequest request, IProgress<ObjectUsageSearchProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();

        var hits = new List<ObjectUsageHit>();
        int schemasScanned = 0, schemasSkipped = 0, objectsScanned = 0, objectsSkippedNoAccess = 0;

        // 1. 스키마 열거 — 전체 스키마가 보이는 구성에서만 시작점으로 쓸 수 있다.
        var schemaOutcome = await _catalogReader.GetSchemasAsync(ct).ConfigureAwait(false);
        // If the schema list is not visible, nothing can be scanned; the summary returns with no
        // hits and SchemasSkipped set to 1 as a single marker for the whole catalog.
        if (!schemaOutcome.Visible.TryGetValue(out var schemas))
        {
            return new ObjectUsageSearchSummary(hits, ObjectsScanned: 0, ObjectsSkippedNoAccess: 0,
                SchemasScanned: 0, SchemasSkipped: 1);
        }

        IEnumerable<SchemaEntry> schemaScope = schemas;
        if (!request.IncludeSystemSchemas)
        {
            schemaScope = schemaScope.Where(s => !s.IsSystemManaged);
        }

        if (request.SchemaFilter is { Count: > 0 } schemaFilter)
        {
            // The schema filter ignores case and collapses duplicate names; names that match no
            // visible schema simply select nothing.
            var wanted = new HashSet<string>(request.SchemaFilter, StringComparer.OrdinalIgnoreCase);
            schemaScope = schemaScope.Where(s => wanted.Contains(s.Name));
        }

        // The lazy filters are materialised once here so they are not re-run on each later
        // enumeration.
        var scopedSchemas = schemaScope.ToList();
        // An empty TypeFilter counts as no filter and falls back to the default kinds.
        var types = request.TypeFilter is { Count: > 0 } tf ? request.TypeFilter : DefaultSearchableTypes;

        // 2. 오브젝트 열거 — 스키마별로 찾기 대상 종류만 필터한 목록을 평탄화한다. 스키마 목록 자체는
        //    이미 성공했으므로 어느 스키마에서 열거가 실패해도 전체 검색은 계속 진행한다.
        var targets = new List<(string Schema, DbObject Object)>();
        foreach (var schemaEntry in scopedSchemas)
        {
            ct.ThrowIfCancellationRequested();

            var listOut = await _catalogReader.GetObjectsOfSchemaAsync(schemaEntry.Name, types, ct).ConfigureAwait(false);
            // A schema whose object listing fails is counted in schemasSkipped and contributes no
            // targets; the rest of the scan continues.
            if (!listOut.TryGetValue(out var listed))
            {
                schemasSkipped++;
                continue;
            }

            schemasScanned++;
            foreach (var catalogObject in listed.Items)
            {
                targets.Add((schemaEntry.Name, catalogObject.Object));
            }
        }

        // Every object is listed before any source is read, so progress can report a fixed Total.
        int totalObjects = targets.Count;
        int scannedCount = 0;

        // 3. 오브젝트별 소스 조회 + 매칭.
        foreach (var (schemaName, dbObj) in targets)
        {
            ct.ThrowIfCancellationRequested();

            // Progress is reported twice per object: before the read with the count so far, and
            // after it with the count plus one. For 3 objects this gives 0/3 then 1/3, 1/3 then
            // 2/3, and 2/3 then 3/3.
            progress?.Report(new ObjectUsageSearchProgress(
                Done: scannedCount, Total: totalObjects,
                CurrentSchema: schemaName, CurrentObject: dbObj.Name.ToString()));

            var hit = await SearchOneAsync(session, dbObj, request, ct).ConfigureAwait(false);
            // Every target adds exactly one hit, including NotFound and NoSourceAccess results, so
            // hits lines up one-to-one with targets.
            hits.Add(hit);

            objectsScanned++;
            // Unreadable objects still count in objectsScanned; objectsSkippedNoAccess is a subset
            // of that count.
            if (hit.Status == DbObjectSearchStatus.NoSourceAccess)
            {
                objectsSkippedNoAccess++;
            }

            scannedCount++;
            progress?.Report(new ObjectUsageSearchProgress(
                Done: scannedCount, Total: totalObjects,
                CurrentSchema: schemaName, CurrentObject: dbObj.Name.ToString()));
        }

        // 4. (선택) 스케줄러 잡 액션이 이름으로 부르는 저장 프로시저를 히트와 대조한다.
        if (request.IncludeScheduledJobs)
        {
            // This runs after the object loop so job names can be attached to any Procedure hit
            // already in the list, whatever its status.
            await SearchScheduledJobsAsync(hits, request, ct).ConfigureAwait(false);
        }

        return new ObjectUsageSearchSummary(hits, schemasScanned, schemasSkipped, objectsScanned, objectsSkippedNoAccess);
    }

    /// <summary>한 오브젝트의 소스를 그 종류에 맞는 Reader 로 조회해 <see cref="ObjectUsageHit"/> 로 만든다.</summary>
    private async Task<ObjectUsageHit> SearchOneAsync(IDbSession session, DbObject dbObj, ObjectUsageSearchRequest request, CancellationToken ct)
    {
        var name = dbObj.Name;
        switch (dbObj.Type)
        {
            case DbObjectType.View:
                return await SearchViewAsync(name, request, ct).ConfigureAwait(false);
            // PackageBody is not in DefaultSearchableTypes, but it is read like the other routines
            // whenever it does arrive.
            case DbObjectType.Function or DbObjectType.Procedure or DbObjectType.Package or DbObjectType.PackageBody:
                return await SearchRoutineAsync(name, dbObj.Type, request, ct).ConfigureAwait(false);
            case DbObjectType.Trigger:
                return await SearchTriggerAsync(name, request, ct).ConfigureAwait(false);
            case DbObjectType.Table:
                return await SearchTableAsync(session, name, request, ct).ConfigureAwait(false);
            default:
                // Kinds outside the switch are recorded as NoSourceAccess with a reason, so they
                // count as skipped, not as NotFound.
                return new ObjectUsageHit(name, dbObj.Type, DbObjectSearchStatus.NoSourceAccess, [],
                    SkipReason: $"'{dbObj.Type}' 종류는 이 오브젝트 찾기 v1 이 소스를 조회하지 않는 종류입니다.");
        }
    }

    /// <summary>VIEW 정의 텍스트를 검색한다(<see cref="IObjectSpecReader.GetViewDefinitionAsync"/>).</summary>
    private async Task<ObjectUsageHit> SearchViewAsync(ObjectName name, ObjectUsageSearchRequest request, CancellationToken ct)
    {
        if (_objectSpecReader is null)
        {
            return NoAccess(name, DbObjectType.View, "뷰 정의 조회기가 연결되지 않아 이 DB 제품/구성에서는 소스를 읽을 수 없습니다.");
        }

        var outcome = await _objectSpecReader.GetViewDefinitionAsync(name, ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var view))
        {
            return NoAccess(name, DbObjectType.View, BuildSkipReason(outcome.Failure));
        }

        return BuildTextHit(name, DbObjectType.View, view.Text, request);
    }

    /// <summary>PROCEDURE/FUNCTION/PACKAGE(명세+본문)의 소스 라인을 이어붙여 검색한다(<see cref="IRoutineSpecReader"/>).</summary>
    private async Task<ObjectUsageHit> SearchRoutineAsync(ObjectName name, DbObjectType type, ObjectUsageSearchRequest request, CancellationToken ct)
    {
        if (_routineReader is null)
        {
            return NoAccess(name, type, "프로시저/함수/패키지 소스 조회기가 연결되지 않아 이 DB 제품/구성에서는 소스를 읽을 수 없습니다.");
        }

        var outcome = await _routineReader.GetSourceAsync(name, type, ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var lines))
        {
            return NoAccess(name, type, BuildSkipReason(outcome.Failure));
        }

        // The lines are joined with no separator, so line numbering below depends on each source
        // line carrying its own line break.
        string text = string.Concat(lines);
        return BuildTextHit(name, type, text, request);
    }

    /// <summary>트리거 본문을 검색한다(<see cref="IRoutineSpecReader.GetTriggerAsync"/>).</summary>
    private async Task<ObjectUsageHit> SearchTriggerAsync(ObjectName name, ObjectUsageSearchRequest request, CancellationToken ct)
    {
        if (_routineReader is null)
        {
            return NoAccess(name, DbObjectType.Trigger, "트리거 조회기가 연결되지 않아 이 DB 제품/구성에서는 소스를 읽을 수 없습니다.");
        }

        var outcome = await _routineReader.GetTriggerAsync(name, ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var info))
        {
            return NoAccess(name, DbObjectType.Trigger, BuildSkipReason(outcome.Failure));
        }

        // A trigger query can succeed and still return no body; that case is reported as
        // NoSourceAccess.
        if (info.Body is null)
        {
            return NoAccess(name, DbObjectType.Trigger, "트리거 본문을 읽지 못했습니다(권한 부족 또는 알 수 없는 사유).");
        }

        return BuildTextHit(name, DbObjectType.Trigger, info.Body, request);
    }

    /// <summary>
    /// 테이블: 테이블 이름과 컬럼명 목록(<c>ALL_TAB_COLUMNS</c>, COLUMN_ID 순)을 텍스트로 간단 비교한다.
    /// 컬럼 목록을 읽지 못해도 테이블 이름 자체가 매치되면 라인 없이 적중으로 남긴다.
    /// </summary>
    private async Task<ObjectUsageHit> SearchTableAsync(IDbSession session, ObjectName name, ObjectUsageSearchRequest request, CancellationToken ct)
    {
        // The name is checked before the column query so that a name match survives a column-read
        // failure.
        bool nameMatches = TermMatcher.IsMatch(name.Name, request.Terms, request.Mode, request.CaseSensitive);

        var columnOutcome = await GetTableColumnNamesAsync(session, name, ct).ConfigureAwait(false);
        if (!columnOutcome.TryGetValue(out var columnNames))
        {
            // 컬럼을 읽지 못해도 오브젝트 이름 자체가 매치되는지는 확인되므로 건너뛰지 않는다.
            if (nameMatches)
            {
                return new ObjectUsageHit(name, DbObjectType.Table, DbObjectSearchStatus.Matched, [], SkipReason: null);
            }

            return NoAccess(name, DbObjectType.Table, BuildSkipReason(columnOutcome.Failure));
        }

        // The table name comes first, followed by the columns in COLUMN_ID order. Under AllTerms
        // the terms may be spread across the name and different columns: table EMP with column
        // DEPT satisfies "EMP" and "DEPT" through "EMP\nDEPT".
        var allText = new List<string>(columnNames.Count + 1) { name.Name };
        allText.AddRange(columnNames);
        string combined = string.Join("\n", allText);

        if (!TermMatcher.IsMatch(combined, request.Terms, request.Mode, request.CaseSensitive))
        {
            return new ObjectUsageHit(name, DbObjectType.Table, DbObjectSearchStatus.NotFound, [], SkipReason: null);
        }

        // 컬럼명마다 따로 검색 단어 매칭을 건다 — 합친 텍스트의 줄 위치는 소스 라인이 아니므로 라인은 0 으로 둔다.
        var lineMatches = new List<UsageLineMatch>();
        var seenLineTerm = new HashSet<(string Text, string Term)>();
        foreach (var entry in columnNames)
        {
            // FindAll ignores Mode, so under AllTerms each column is still listed for any single
            // term it contains.
            foreach (var (_, matchedTerm) in TermMatcher.FindAll(entry, request.Terms, request.CaseSensitive))
            {
                if (seenLineTerm.Add((entry, matchedTerm)))
                {
                    lineMatches.Add(new UsageLineMatch(0, matchedTerm, entry));
                }
            }
        }

        return new ObjectUsageHit(name, DbObjectType.Table, DbObjectSearchStatus.Matched, lineMatches, SkipReason: null);
    }

    /// <summary>테이블의 컬럼명 목록을 조회한다.</summary>
    private static async Task<QueryOutcome<IReadOnlyList<string>>> GetTableColumnNamesAsync(IDbSession session, ObjectName table, CancellationToken ct)
    {
        // Without a schema the columns are not queried, and the table can only match by its name.
        if (!table.HasSchema)
        {
            // 스키마 없이는 ALL_TAB_COLUMNS 의 OWNER 조건을 걸 수 없다.
            return QueryOutcome<IReadOnlyList<string>>.Unknown(
                "스키마 없이는 테이블 컬럼 목록을 조회하지 않습니다(ENG-3).");
        }

        var parameters = new Dictionary<string, object?>
        {
            ["owner"] = table.Schema,
            ["tableName"] = table.Name,
        };

        // The owner and name are bound as parameters and compared exactly, so they must be in the
        // case the dictionary stores.
        var outcome = await session.ExecuteAsync("SELECT COLUMN_NAME FROM ALL_TAB_COLUMNS WHERE OWNER = :owner AND TABLE_NAME = :tableName ORDER BY COLUMN_ID",
            parameters, ct).ConfigureAwait(false);
        if (!outcome.TryGetValue(out var table1))
        {
            // The failure and the missing-feature flag are passed through unchanged, so
            // SearchTableAsync can build its skip reason.
            return QueryOutcome<IReadOnlyList<string>>.Failed(outcome.Failure, outcome.MissingFeature);
        }

        // Null or DBNull column values become empty strings and are dropped.
        var columns = table1.Rows
            .Cast<DataRow>()
            .Select(r => r["COLUMN_NAME"]?.ToString() ?? string.Empty)
            .Where(n => n.Length > 0)
            .ToList();

        // 쿼리의 COLUMN_ID 순서를 그대로 유지한다.
        return QueryOutcome<IReadOnlyList<string>>.Ok(columns);
    }

    /// <summary>
    /// 스케줄러 잡 중 <em>저장 프로시저(STORED_PROCEDURE)</em>를 이름으로 부르는 잡의 액션 이름을,
    /// PROCEDURE 종류 히트의 이름과 대소문자 무시로 대조해 그 히트의 <c>ExecutedByJobs</c> 에 잡 이름을 더한다.
    /// </summary>
    private async Task SearchScheduledJobsAsync(List<ObjectUsageHit> hits, ObjectUsageSearchRequest request, CancellationToken ct)
    {
        if (_schedulerService is null)
        {
            return;
        }

        ct.ThrowIfCancellationRequested();

        var jobsOutcome = await _schedulerService.GetJobActionsAsync(ct).ConfigureAwait(false);
        if (!jobsOutcome.TryGetValue(out var jobs))
        {
            return; // 스케줄러 조회 실패(권한 부재 등)는 검색 중단 사유가 아니다.
        }

        foreach (var job in jobs)
        {
            ct.ThrowIfCancellationRequested();
            // Only jobs of type STORED_PROCEDURE with a non-blank action are matched; all other
            // job types are ignored.
            if (!string.Equals(job.JobType, "STORED_PROCEDURE", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(job.JobAction))
            {
                continue; // 프로시저를 이름으로 부르는 잡만 대조한다
            }

            // For example, "HR.CALC_PAY" becomes "CALC_PAY". The schema is dropped, so only the
            // first Procedure hit with that name receives the job, even if same-named procedures
            // exist in other schemas.
            string actionName = LastNamePart(job.JobAction); // 스키마 수식이 붙을 수 있으므로 마지막 구성요소로 줄인다
            int existingIndex = hits.FindIndex(h => h.Type == DbObjectType.Procedure && string.Equals(h.Object.Name, actionName, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                var hit = hits[existingIndex];
                // A null job list is treated as empty. The updated record replaces the old one at
                // the same index, so list order is kept.
                var merged = (hit.ExecutedByJobs ?? Array.Empty<string>()).Append(job.JobName).ToList();
                hits[existingIndex] = hit with { ExecutedByJobs = merged };
            }
        }
    }

    /// <summary>
    /// With no dot the whole string is returned; a trailing dot yields an empty string.
    /// </summary>
    private static string LastNamePart(string qualified)
    {
        int dot = qualified.LastIndexOf('.');
        return dot < 0 ? qualified : qualified[(dot + 1)..];
    }

    private static ObjectUsageHit NoAccess(ObjectName name, DbObjectType type, string reason)
        => new(name, type, DbObjectSearchStatus.NoSourceAccess, [], SkipReason: reason);

    /// <summary>소스 텍스트가 확정된 오브젝트 히트를 만든다 — 매치된 라인 번호 포함.</summary>
    private static ObjectUsageHit BuildTextHit(ObjectName name, DbObjectType type, string text, ObjectUsageSearchRequest request)
    {
        // IsMatch applies Mode; the line list that follows records every term found, whichever
        // mode is in use.
        if (!TermMatcher.IsMatch(text, request.Terms, request.Mode, request.CaseSensitive))
        {
            return new ObjectUsageHit(name, type, DbObjectSearchStatus.NotFound, [], SkipReason: null);
        }

        IReadOnlyList<UsageLineMatch> lines = BuildLineMatches(text, request.Terms, request.CaseSensitive);
        return new ObjectUsageHit(name, type, DbObjectSearchStatus.Matched, lines, SkipReason: null);
    }

    /// <summary>검색 텍스트 안의 각 (라인, 단어) 쌍을 중복 제거해 <see cref="UsageLineMatch"/> 목록으로 만든다.</summary>
    /// <remarks>
    /// <see cref="SourceLineIndex.BuildLineIndex"/> 로 텍스트 내 줄 시작 오프셋을 먼저 계산한 뒤,
    /// <see cref="TermMatcher.FindAll"/> 이 돌려준 매치 오프셋을 <see cref="SourceLineIndex.LineOf"/> 로 변환한다. 같은 (라인, 검색 단어) 쌍이 한
    /// 라인에 여러 번 매치되어도 한 번만 남긴다.
    /// </remarks>
    private static IReadOnlyList<UsageLineMatch> BuildLineMatches(string text, IReadOnlyList<string> terms, bool caseSensitive)
    {
        int[] lineIndex = SourceLineIndex.BuildLineIndex(text);
        // Out-of-range line numbers produce empty line text instead of throwing.
        string[] allLines = text.Split('\n'); // 줄 끝에 남는 '\r' 은 아래에서 잘라낸다

        var seen = new HashSet<(int Line, string Term)>();
        var result = new List<UsageLineMatch>();
        foreach (var (offset, matchedTerm) in TermMatcher.FindAll(text, terms, caseSensitive))
        {
            int line = SourceLineIndex.LineOf(lineIndex, offset);
            // FindAll returns matches in offset order, so the first occurrence of each (line,
            // term) pair is the one kept.
            if (seen.Add((line, matchedTerm)))
            {
                string lineText = line >= 1 && line <= allLines.Length ? allLines[line - 1].TrimEnd('\r') : string.Empty;
                result.Add(new UsageLineMatch(line, matchedTerm, lineText));
            }
        }

        return result;
    }

    /// <summary>
    /// The classified kind chooses the prefix and the database message is appended after ": ".
    /// </summary>
    private string BuildSkipReason(DbFailure failure)
    {
        var kind = _errorClassifier.Classify(failure.ErrorCode);
        string prefix = kind switch
        {
            DbFailureKind.NotPermitted => "권한 부족으로 소스를 읽지 못했습니다",
            DbFailureKind.SqlError => "SQL 오류로 소스를 읽지 못했습니다",
            DbFailureKind.NotSupported => "이 DB 제품/버전에서는 지원하지 않습니다",
            _ => "원인을 알 수 없어 소스를 읽지 못했습니다",
        };
        return $"{prefix}: {failure.Message}";
    }
}
