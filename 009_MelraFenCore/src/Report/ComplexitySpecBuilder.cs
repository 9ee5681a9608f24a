/*
 * Builds a complexity report document for a chosen set of database objects, with one row per
 * procedure, function, package or view and a note for any other kind. Before the per-object loop,
 * and only when a view is selected, it loads the VIEW→VIEW dependency edges once and computes each
 * view's longest reference chain in memory with a depth-first search. Each object then goes
 * through its own path. PL/SQL source comes from the source service and view text from the spec
 * reader, the object's ALL_OBJECTS status is looked up, and the matching analyzer runs on the
 * thread pool. The result becomes a single ComplexityRow inside a ComplexityEntry. Header notes
 * for cancellation and for an all-not-analyzable result are added at the end, so rows already
 * built are kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Core.Analysis.Complexity;
using MelraFen.Core.Models;
using MelraFen.Core.Optimization.PlSql;
using MelraFen.Core.Report.Picker;

namespace MelraFen.Core.Report
{
    /// <summary>
    /// 코드 복잡도 보고서 기획서 — 선택한 PL/SQL·뷰 객체별 사전 관측 복잡도(<see cref="ComplexityRow"/>).
    /// <para>대상은 PL/SQL 3종 + VIEW(<see cref="IsValidTarget"/>)이고 그 밖의 종류는 건너뛰며
    /// <see cref="NoteNonTargetKey"/> 노트로 알린다. PL/SQL 본문은 <see cref="PlSqlSourceService.GetSourceAsync"/>로 읽고
    /// <see cref="PlSqlComplexityAnalyzer"/>가 판정한다. 뷰 원문은 <see cref="IObjectSpecReader.GetViewDefinitionAsync"/>로
    /// 건당 읽고 <see cref="ViewComplexityAnalyzer"/>가 어휘 계수한다. 뷰 깊이는 시작 시 계정 가시 범위의
    /// ALL_DEPENDENCIES VIEW→VIEW 간선을 한 번 올려 메모리에서 계산해 분석기에 넘긴다.</para>
    /// <para>취소는 건 시작마다 검사하고, 이미 끝난 행은 머리말 <c>"취소됨: {done}/{total} 건 처리 후 중단"</c> 노트와 함께 보존한다.</para>
    /// <para>세션 호출 — ALL_OBJECTS 상태·본문 존재 조회와 의존성 간선 조회는 <c>IDatabaseSession.ExecuteAsync</c>를 쓴다.
    /// 상태·본문 존재 조회는 실패를 먹고 null/false로 내린다.</para>
    /// </summary>
    public sealed class ComplexitySpecBuilder : ISpecBuilder
    {
        /// <summary>사유 키 — PL/SQL 객체의 소스 읽기 자체가 오류(WithError).</summary>
        public const string ReasonSourceReadErrorKey = "Cx_NA_SourceReadError";

        /// <summary>사유 키 — 본문이 있으나 볼 수 없음(권한: ALL_OBJECTS에 PACKAGE BODY 행 존재, 소스 0행).</summary>
        public const string ReasonSourceNotVisibleKey = "Cx_NA_SourceNotVisible";

        /// <summary>사유 키 — 패키지인데 본문 없음(ALL_OBJECTS에도 PACKAGE BODY가 없음).</summary>
        public const string ReasonNoPackageBodyKey = "Cx_NA_NoPackageBody";

        /// <summary>사유 키 — 뷰 원문 확정 불완전(딕셔너리 길이 불일치).</summary>
        public const string ReasonViewTextTruncatedKey = "Cx_Undet_ViewTextTruncated";

        /// <summary>구조화 노트 키 — 뷰 원문 완전성 미확인(길이 대조 불가).</summary>
        public const string NoteViewTextUnverifiedKey = "Cx_Note_ViewTextUnverified";

        /// <summary>구조화 노트 키 — 뷰 깊이가 계정 가시 범위 기준이라는 주석.</summary>
        public const string NoteDepScopedKey = "Cx_Note_DepScoped";

        /// <summary>구조화 노트 키 — 뷰 간 종속성 순환(깊이는 순환 절단 기준).</summary>
        public const string NoteDepCycleKey = "Cx_Note_DepCycle";

        /// <summary>구조화 노트 키 — 연산 중단 머리말("취소됨: {0}/{1} 건 처리 후 중단").</summary>
        public const string NoteCancelledKey = "Cx_Note_Cancelled";

        /// <summary>구조화 노트 키 — 전건 분석불가 경고.</summary>
        public const string NoteAllNaKey = "Cx_Note_AllNa";

        /// <summary>구조화 노트 키 — 대상 밖 종류가 선택집합에 섞임.</summary>
        public const string NoteNonTargetKey = "Cx_Note_NonTargetKind";

        /// <summary>구조화 노트 키 — 빈 문서(전건 분석불가 머리말 대체).</summary>
        public const string ErrEmptyDocumentKey = "Cx_Err_EmptyDocument";

        /// <summary>
        /// ALL_OBJECTS 상태 조회. 행이 없거나 조회가 실패하면 상태는 null로 내린다.
        /// </summary>
        internal const string StatusSql =
        "SELECT STATUS FROM ALL_OBJECTS "
        + "WHERE OWNER = :owner AND OBJECT_NAME = :name AND OBJECT_TYPE = :type";

        /// <summary>
        /// 패키지 본문 행 존재 확인 — 본문 소스를 0행으로 읽었을 때 <see cref="ReasonSourceNotVisibleKey"/>(본문은 있으나 권한으로 못 봄)와
        /// <see cref="ReasonNoPackageBodyKey"/>(본문이 없음)를 가른다(두 사유 행).
        /// </summary>
        internal const string BodyExistsSql =
        "SELECT 1 FROM ALL_OBJECTS "
        + "WHERE OWNER = :owner AND OBJECT_NAME = :name AND OBJECT_TYPE = 'PACKAGE BODY'";

        /// <summary>
        /// 뷰 폐포 깊이를 메모리 DFS로 계산하려는 계정 가시 범위의 VIEW→VIEW 간선을 한 번에 가져온다.
        /// </summary>
        internal const string DependencyEdgesSql =
        "SELECT OWNER, NAME, REFERENCED_OWNER, REFERENCED_NAME FROM ALL_DEPENDENCIES "
        + "WHERE TYPE = 'VIEW' AND REFERENCED_TYPE = 'VIEW'";

        /// <summary>
        /// 뷰 원문을 읽지 못했을 때(스펙 리더 미연결 또는 읽기 실패)의 분석불가 사유 키.
        /// </summary>
        private const string ReasonViewTextMissingKeyForNoReader = "Cx_NA_ViewTextMissing";

        private readonly ReportBuildScope _scope;
        private readonly IReadOnlyList<PickKey> _targets;
        /// <summary>
        /// Optional view-definition reader; when null, every view row becomes not analyzable
        /// without any database call for that view.
        /// </summary>
        private readonly IObjectSpecReader? _objectSpecs;
        /// <summary>
        /// Used only in the message for views read without a spec reader.
        /// </summary>
        private readonly string _providerName;
        /// <summary>
        /// The source service and both analyzers are created per builder and reused for every
        /// object in the run.
        /// </summary>
        private readonly PlSqlSourceService _sourceService = new();
        private readonly PlSqlComplexityAnalyzer _plsql = new();
        private readonly ViewComplexityAnalyzer _view = new();

        public ComplexitySpecBuilder(ReportBuildScope scope, IReadOnlyList<PickKey> targets, IObjectSpecReader? objectSpecs = null, string providerName = "Oracle")
        {
            // Null scope or target list fails at construction; a blank provider name falls back to
            // "Oracle".
            _scope = scope ?? throw new ArgumentNullException(nameof(scope));
            _targets = targets ?? throw new ArgumentNullException(nameof(targets));
            _objectSpecs = objectSpecs;
            _providerName = string.IsNullOrWhiteSpace(providerName) ? "Oracle" : providerName;
        }

        /// <summary>
        /// 복잡도 보고서의 대상 종류인지(PL/SQL 3종 + VIEW).
        /// </summary>
        public static bool IsValidTarget(DbObjectType type)
        {
            // Trigger has a type-name mapping in OracleTypeName but is not accepted here, so
            // selected triggers only produce a non-target note.
            return type == DbObjectType.Procedure
                || type == DbObjectType.Function
                || type == DbObjectType.Package
                || type == DbObjectType.View;
        }

        /// <summary>
        /// Runs in three phases: split targets into valid and non-target, fetch dependency edges if
        /// any view is valid, then build entries one by one in selection order.
        /// </summary>
        public async Task<SpecDocument> BuildAsync(SpecBuildRequest request, IProgress<SpecBuildProgress>? progress = null, CancellationToken ct = default)
        {
            // A null request fails at once, before any query is issued.
            ArgumentNullException.ThrowIfNull(request);

            var notes = new List<SpecNote>();
            var valid = new List<PickKey>();
            foreach (var key in _targets)
            {
                if (IsValidTarget(key.Type))
                {
                    valid.Add(key);
                }
                else
                {
                    // Each rejected key gets its own note and no row, so the row count can be
                    // lower than the selection count.
                    notes.Add(new SpecNote(
                        key.ToString(),
                        "복잡도 보고서의 대상이 아닌 종류라 행에 넣지 않았습니다(대상: 프로시저·함수·패키지·뷰).",
                        NoteNonTargetKey));
                }
            }

            // Total counts only valid keys, so the progress and cancel note denominators exclude
            // non-target kinds.
            var total = valid.Count;
            // 뷰가 하나라도 있으면 뷰 폐포 깊이 계산용 간선을 딱 한 번 가져온다.
            // 조회 실패는 이 보고서 전체를 죽이지 않는다: 깊이 없이 분석한다.
            Dictionary<string, (int Depth, bool Truncated)>? depths = null;
            var depQueryFailed = false;
            // With only PL/SQL objects selected, ALL_DEPENDENCIES is never queried.
            if (valid.Any(k => k.Type == DbObjectType.View))
            {
                try
                {
                    var edges = await QueryDependencyEdgesAsync(ct).ConfigureAwait(false);
                    // Depths are keyed by upper-cased "OWNER.NAME", the same form
                    // BuildViewEntryAsync looks them up with.
                    depths = ComputeViewDepths(edges);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the edge fetch escapes BuildAsync entirely, so no
                    // partial document is returned in that case.
                    throw;
                }
                catch
                {
                    // Any other failure leaves depths null; views are still analyzed, and their
                    // depth cell shows the unknown marker.
                    depQueryFailed = true;
                }
            }

            // Capacity is the valid count; fewer entries are added only when the loop is cut
            // short.
            var entries = new List<SpecEntry>(total);
            var done = 0;
            var cancelled = false;
            foreach (var key in valid)
            {
                // Cancellation is checked between items. An item cancelled midway is dropped, so
                // done always equals entries.Count when the note is written.
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                // Progress is reported before and after each item with the done count; the third
                // of five items reports (2,5,"S.N") and then (3,5,"S.N").
                progress?.Report(new SpecBuildProgress(done, total, key.Schema + "." + key.Name));

                ComplexityEntry entry;
                try
                {
                    // Views and PL/SQL take separate builders; both return one entry holding
                    // exactly one row.
                    entry = key.Type == DbObjectType.View
                        ? await BuildViewEntryAsync(key, depths, depQueryFailed, ct).ConfigureAwait(false)
                        : await BuildPlSqlEntryAsync(key, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                entries.Add(entry);
                done++;
                progress?.Report(new SpecBuildProgress(done, total, key.Schema + "." + key.Name));
            }

            if (cancelled)
            {
                // Inserted at index 0 so the cancel note leads the non-target notes collected
                // earlier.
                notes.Insert(0, new SpecNote(
                    "복잡도 보고서",
                    $"취소됨: {done}/{total} 건 처리 후 중단",
                    NoteCancelledKey));
            }

            // Runs after the cancel note, and its own insert at index 0 puts the
            // all-not-analyzable warning ahead of the cancel note when both apply.
            AddAllNaNoteIfNeeded(entries, notes);

            // The document uses local time and carries no figures; the notes hold non-target,
            // cancel and all-not-analyzable entries.
            return new SpecDocument(
                request.Title,
                request.Provider,
                request.ConnectionLabel,
                DateTime.Now,
                request.ToolName,
                request.ToolVersion,
                entries,
                Array.Empty<SpecFigure>(),
                notes);
        }

        /// <summary>
        /// PL/SQL 건 — 본문 읽기·분석·상태 조회·행 조립. 본문 읽기는 <see cref="PlSqlSourceService.GetSourceAsync"/>를 탄다.
        /// </summary>
        private async Task<ComplexityEntry> BuildPlSqlEntryAsync(PickKey key, CancellationToken ct)
        {
            var name = new ObjectName(key.Schema, key.Name);
            // SourceType은 UI 경로와 같은 사상(PlSqlSourceService.SourceTypeFor)으로 정한다.
            var src = await _sourceService.GetSourceAsync(
                _scope.Session,
                key.Schema,
                key.Name,
                PlSqlSourceService.SourceTypeFor(OracleTypeName(key.Type)),
                ct).ConfigureAwait(false);
            // Status is queried whether or not the source read succeeded, so failed rows still
            // show the dictionary status.
            string? status = await TryQueryStatusAsync(key, ct).ConfigureAwait(false);

            ComplexityObjectResult r;
            // A read error takes priority over the empty-source checks below.
            if (src.Error is not null)
            {
                // WithError — 사유 키 Cx_NA_SourceReadError.
                r = NotAnalyzable(key, ReasonSourceReadErrorKey, "소스를 읽지 못했습니다: " + src.Error);
            }
            else if (!src.HasSource)
            {
                // 패키지 본문은 ALL_OBJECTS 행 유무로 "볼 수 없음"과 "부재"를 가른다(두 사유 행).
                r = key.Type == DbObjectType.Package
                    ? (await TryQueryBodyExistsAsync(key, ct).ConfigureAwait(false)
                        ? NotAnalyzable(key, ReasonSourceNotVisibleKey, "본문을 볼 수 없습니다(권한)")
                        : NotAnalyzable(key, ReasonNoPackageBodyKey, "본문이 없거나 볼 수 없습니다"))
                    : NotAnalyzable(key, "Cx_NA_EmptySource", "소스를 읽지 못했습니다");
            }
            else
            {
                // Copied to a local so the lambda captures only the text, not the whole source
                // result.
                var text = src.Text;
                // Analysis runs on the thread pool with the token, so a cancel there surfaces as
                // OperationCanceledException to BuildAsync's filter.
                r = await Task.Run(() => _plsql.Analyze(key.Schema, key.Name, key.Type, text, ct), ct).ConfigureAwait(false);
            }
            // The section is always Ok; not-analyzable and undetermined states live in the row's
            // verdict, not in the section.
            var row = PlSqlRow(r, status);
            return new ComplexityEntry(name, key.Type, SpecSection<ComplexityRow>.Ok(
                new[] { row },
                "ALL_SOURCE + ALL_OBJECTS"));
        }

        /// <summary>
        /// 뷰 건 — 원문 읽기(<see cref="IObjectSpecReader.GetViewDefinitionAsync"/>)·깊이 조회·분석·행 조립.
        /// </summary>
        private async Task<ComplexityEntry> BuildViewEntryAsync(PickKey key, Dictionary<string, (int Depth, bool Truncated)>? depths, bool depQueryFailed, CancellationToken ct)
        {
            var name = new ObjectName(key.Schema, key.Name);
            var extraNotes = new List<string>();

            // 뷰 정의를 읽는 조회가 연결되지 않았으면 뷰 행은 분석불가로 내린다. 그래도 행은 남긴다(건수 정직).
            if (_objectSpecs is null)
            {
                // The row is still emitted so that the row count matches the valid selection
                // count.
                var nr = NotAnalyzable(key, ReasonViewTextMissingKeyForNoReader, _providerName + " 에서 뷰 정의를 읽는 조회가 연결되지 않아 읽지 않았습니다.");
                return ViewEntry(name, nr, extraNotes);
            }

            // Status is read before the view text, so a failure in the text read does not prevent
            // the status query.
            string? status = await TryQueryStatusAsync(key, ct).ConfigureAwait(false);
            // 원문 읽기에서 취소만 전파하고, 나머지 예외는 Unknown 결과로 완결한다.
            var outcome = await ReadViewDefinitionAsync(name, ct).ConfigureAwait(false);

            // A failed read reuses the same reason key as the missing-reader case, and the failure
            // message, or a default text, becomes the fallback reason.
            if (!outcome.TryGetValue(out var view))
            {
                outcome.TryGetFailure(out var failure);
                var nr = NotAnalyzable(key, ReasonViewTextMissingKeyForNoReader, failure?.Message ?? "뷰 원문을 읽지 못했습니다");
                return ViewEntry(name, nr, extraNotes);
            }

            // 길이 대조 "불일치"(ConfirmedComplete == false)만 여기서 미판정으로 내린다.
            // true(일치)·null(대조 불가)은 분석기로 넘겨 정상 채점한다.
            if (view.ConfirmedComplete == false)
            {
                // Only a confirmed length mismatch stops analysis; this row is undetermined rather
                // than not analyzable and still carries status.
                var nt = Undetermined(key, ReasonViewTextTruncatedKey, "원문이 잘렸습니다(딕셔너리 길이 불일치)");
                return ViewEntry(name, nt, extraNotes, status);
            }

            if (view.ConfirmedComplete is null)
            {
                // 딕셔너리 길이 칸이 NULL(잘렸는지 모름) — 주석을 단다.
                extraNotes.Add("원문 완전성 미확인(길이 대조 불가)");
            }

            // 폐포 깊이(계정 가시 범위 기준). 시작 시 올린 VIEW→VIEW 간선에서 계산한 값을 쓴다.
            int? depDepth = null;
            // The depth stays null when the edge query failed or was never run, and ViewRow then
            // shows the unknown marker for graded views.
            if (!depQueryFailed && depths is not null)
            {
                // Lookup uses the same upper-cased "OWNER.NAME" form as the edge map, so
                // lower-case selections still match.
                var key2 = DepKey(key.Schema, key.Name);
                if (depths.TryGetValue(key2, out var depth))
                {
                    depDepth = depth.Depth;
                    // The scope caveat is attached whenever a depth is given, because edges come
                    // only from what ALL_DEPENDENCIES shows this account.
                    extraNotes.Add("뷰 깊이는 계정 가시 범위 기준 — 실제는 더 깊을 수 있음");
                    if (depth.Truncated)
                    {
                        // Truncated means a cycle was hit below this view, so the depth counts
                        // only the acyclic part of the chain.
                        extraNotes.Add("뷰 종속성 순환 — 깊이는 순환 절단 기준 하한");
                    }
                }
                else
                {
                    // 간선 조회에 나오지 않은 뷰(다른 뷰를 참조하지 않는 뷰) — 깊이 0.
                    depDepth = 0;
                    // A view with no outgoing VIEW→VIEW edge is not a key in the map, so it gets
                    // depth 0 with the same scope caveat.
                    extraNotes.Add("뷰 깊이는 계정 가시 범위 기준 — 실제는 더 깊을 수 있음");
                }
            }

            var text = view.Text;
            // The depth, possibly null, goes into the view analyzer alongside the text; status and
            // the extra notes are added to the row afterwards.
            var analyzed = await Task.Run(() => _view.Analyze(key.Schema, key.Name, text, depDepth, ct), ct).ConfigureAwait(false);
            return ViewEntry(name, analyzed, extraNotes, status);
        }

        /// <summary>뷰 분석 결과와 부가 노트로 판정 행 하나의 <see cref="ComplexityEntry"/>를 만든다(ALL_OBJECTS 상태 포함).</summary>
        private ComplexityEntry ViewEntry(ObjectName name, ComplexityObjectResult result, List<string> extraNotes, string? status = null)
        {
            // The notes list is joined into the reason column of the single row; the section
            // source names the dictionary views used.
            var row = ViewRow(result, status, extraNotes);
            return new ComplexityEntry(name, DbObjectType.View, SpecSection<ComplexityRow>.Ok(
                new[] { row },
                "ALL_VIEWS + ALL_DEPENDENCIES"));
        }

        /// <summary>PL/SQL 판정 결과를 보고서 행으로 옮긴다. 지표 칸은 채점된 판정에서만 채운다.</summary>
        private static ComplexityRow PlSqlRow(ComplexityObjectResult r, string? status)
        {
            // Both full and lower-bound grades count as graded for showing metric columns.
            var graded = r.Verdict is ComplexityVerdictKind.Graded or ComplexityVerdictKind.GradedLowerBound;
            var metrics = r.WorstMemberMetrics;
            // The worst member is found by reference equality with the result's worst metrics
            // object, so a member with equal values but a separate instance would not match.
            var worstMember = r.WorstMemberMetrics is not null
                ? r.Members.FirstOrDefault(x => ReferenceEquals(x.Metrics, r.WorstMemberMetrics))?.MemberName
                : null;

            string? lexicalEstimate = null;
            if (!graded)
            {
                // Used only for ungraded results; takes the first member in order that has a
                // lexical estimate.
                var estimate = r.Members.Select(x => x.LexicalCcEstimate).FirstOrDefault(v => v.HasValue);
                if (estimate.HasValue)
                {
                    // An estimate of 12 is shown as "≈12 (어휘 추정)", formatted with the invariant
                    // culture.
                    lexicalEstimate = string.Format(CultureInfo.InvariantCulture, "≈{0} (어휘 추정)", estimate.Value);
                }
            }

            var showMetrics = graded && metrics is not null;
            // PL/SQL rows fill the CC, cognitive, nesting and LOC columns and leave the five view
            // columns null. Recursion and embedded SQL count appear whenever metrics exist, even
            // for ungraded verdicts.
            return new ComplexityRow(
                r.Verdict,
                r.Grade,
                r.Outcome?.ReasonFallback ?? string.Empty,
                showMetrics ? metrics!.Cc.ToString(CultureInfo.InvariantCulture) : null,
                showMetrics ? metrics!.Cog.ToString(CultureInfo.InvariantCulture) : null,
                showMetrics ? metrics!.Nest.ToString(CultureInfo.InvariantCulture) : null,
                showMetrics ? metrics!.Loc.ToString(CultureInfo.InvariantCulture) : null,
                lexicalEstimate,
                RecursionCell(metrics?.InCallCycle),
                metrics is not null ? metrics.EmbeddedSqlCount.ToString(CultureInfo.InvariantCulture) : null,
                null,
                null,
                null,
                null,
                null,
                status,
                r.Members.Count,
                worstMember,
                ReasonText(r));
        }

        /// <summary>뷰 판정 결과를 보고서 행으로 옮긴다. 부가 노트는 사유 칸 뒤에 이어 붙인다.</summary>
        private static ComplexityRow ViewRow(ComplexityObjectResult r, string? status, List<string> extraNotes)
        {
            var graded = r.Verdict is ComplexityVerdictKind.Graded or ComplexityVerdictKind.GradedLowerBound;
            // View metrics replace member metrics; the PL/SQL columns stay null for view rows.
            var metrics = r.ViewMetrics;
            var showMetrics = graded && metrics is not null;

            string? depthCell = null;
            if (showMetrics)
            {
                // Graded views with no depth, such as those from a failed edge query, show "미확인"
                // rather than an empty cell.
                depthCell = metrics!.ViewDepth.HasValue
                    ? metrics.ViewDepth.Value.ToString(CultureInfo.InvariantCulture)
                    : "미확인";
            }

            var reason = ReasonText(r);
            if (extraNotes.Count > 0)
            {
                // With reason "R" and notes [A, B], the cell becomes "R · A · B"; with no reason
                // it is "A · B".
                reason = string.IsNullOrEmpty(reason)
                    ? string.Join(" · ", extraNotes)
                    : reason + " · " + string.Join(" · ", extraNotes);
            }

            // Views have no members, so the member count is 0 and the worst member is null; an
            // empty reason becomes null here, unlike PlSqlRow.
            return new ComplexityRow(
                r.Verdict,
                r.Grade,
                r.Outcome?.ReasonFallback ?? string.Empty,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                showMetrics ? metrics!.RelationRefs.ToString(CultureInfo.InvariantCulture) : null,
                showMetrics ? metrics!.SubqueryDepth.ToString(CultureInfo.InvariantCulture) : null,
                showMetrics ? metrics!.PredicateCount.ToString(CultureInfo.InvariantCulture) : null,
                showMetrics ? metrics!.SetOpCount.ToString(CultureInfo.InvariantCulture) : null,
                depthCell,
                status,
                0,
                null,
                string.IsNullOrEmpty(reason) ? null : reason);
        }

        /// <summary>호출 순환 여부 칸(예 / 아니오 / 미확인).</summary>
        private static string RecursionCell(bool? inCycle)
        {
            // Null means cycle membership could not be determined, which is shown separately from
            // a definite no.
            if (!inCycle.HasValue)
            {
                return "미확인";
            }
            return inCycle.Value ? "예" : "아니오";
        }

        /// <summary>사유 문구 · 하한 판정의 미판정 멤버 · 분석 노트를 한 줄로 잇는다.</summary>
        private static string ReasonText(ComplexityObjectResult r)
        {
            // Joins the fallback reason, any undetermined members and the analyzer notes with " ·
            // ", in that order.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(r.ReasonFallback))
            {
                parts.Add(r.ReasonFallback);
            }

            // Undetermined members are listed only for lower-bound grades; two such members give
            // "미판정 멤버 2개: P1(r1), P2(r2)".
            if (r.Verdict == ComplexityVerdictKind.GradedLowerBound)
            {
                var undetermined = r.Members.Where(m => m.UndeterminedReasonKey is not null).ToList();
                if (undetermined.Count > 0)
                {
                    parts.Add($"미판정 멤버 {undetermined.Count}개: "
                        + string.Join(", ", undetermined.Select(m => m.MemberName + "(" + m.UndeterminedReasonFallback + ")")));
                }
            }

            parts.AddRange(r.Notes);
            return parts.Count == 0 ? string.Empty : string.Join(" · ", parts);
        }

        /// <summary>모든 행이 분석불가이면 최빈 사유를 담은 경고를 머리에 단다.</summary>
        private static void AddAllNaNoteIfNeeded(IReadOnlyList<SpecEntry> entries, List<SpecNote> notes)
        {
            // An empty document, from only non-target picks or a cancel before the first item,
            // gets no warning.
            if (entries.Count == 0)
            {
                return;
            }

            // Only the first row of each complexity entry is considered, which is the only row the
            // builders create.
            var rows = entries
                .OfType<ComplexityEntry>()
                .Select(e => e.Result.Values.Count > 0 ? e.Result.Values[0] : null)
                .Where(r => r is not null)
                .Select(r => r!)
                .ToList();
            // A single analyzable row anywhere suppresses the warning.
            if (rows.Count == 0 || rows.Any(r => r.Verdict != ComplexityVerdictKind.NotAnalyzable))
            {
                return;
            }

            // Groups by the full reason text; with reasons A, B, B the warning names B. On a tie,
            // the reason that appeared first wins, because GroupBy keeps first-appearance order
            // and OrderByDescending is stable.
            var topReason = rows
                .GroupBy(r => r.ReasonText ?? "")
                .OrderByDescending(g => g.Count())
                .First()
                .Key;
            notes.Insert(0, new SpecNote(
                "복잡도 보고서",
                string.Format(CultureInfo.InvariantCulture, "{0}건 전부 분석불가 — 최빈 사유: {1}", rows.Count, topReason),
                NoteAllNaKey));
        }

        /// <summary>간선 맵에서 뷰마다 최장 참조 깊이와 순환 여부를 계산한다.</summary>
        internal static Dictionary<string, (int Depth, bool Truncated)> ComputeViewDepths(IReadOnlyDictionary<string, IReadOnlyList<string>> edges)
        {
            // Ordinal comparison is enough because every key is already upper-cased by DepKey.
            var result = new Dictionary<string, (int Depth, bool Truncated)>(StringComparer.Ordinal);
            // Only views with outgoing edges get an entry; referenced-only views are left for the
            // caller's depth-0 fallback.
            foreach (var node in edges.Keys)
            {
                // Each root starts with a fresh path set and nothing is cached between roots, so
                // shared sub-chains are walked again for each root.
                var visiting = new HashSet<string>(StringComparer.Ordinal);
                var cyclic = false;
                var depth = Dfs(node, edges, visiting, ref cyclic);
                result[node] = (depth, cyclic);
            }
            return result;
        }

        /// <summary>
        /// Returns the longest edge count from node to a view with no outgoing edges, with visiting
        /// holding the views on the current path.
        /// </summary>
        private static int Dfs(string node, IReadOnlyDictionary<string, IReadOnlyList<string>> edges, HashSet<string> visiting, ref bool cyclic)
        {
            // Checked before the path test, so a leaf never enters the visiting set.
            if (!edges.TryGetValue(node, out var targets) || targets.Count == 0)
            {
                return 0;
            }
            // Reaching a node already on the current path marks a cycle, and that edge adds 0. For
            // A→B→A, B gets 1 and A gets 2 with cyclic set.
            if (!visiting.Add(node))
            {
                cyclic = true;
                return 0;
            }

            var max = 0;
            foreach (var target in targets)
            {
                // Each child reports its own cycle flag, which is then folded into the caller's
                // flag so it rises to the root.
                var childCyclic = false;
                var childDepth = Dfs(target, edges, visiting, ref childCyclic);
                if (childCyclic)
                {
                    cyclic = true;
                }
                // For the chain A→B→C, C returns 0, B returns 1 and A returns 2.
                if (1 + childDepth > max)
                {
                    max = 1 + childDepth;
                }
            }
            // Removing the node on the way back out keeps diamonds such as A→B→D and A→C→D from
            // being taken for cycles.
            visiting.Remove(node);
            return max;
        }

        private async Task<string?> TryQueryStatusAsync(PickKey key, CancellationToken ct)
        {
            try
            {
                // Owner and name are upper-cased to match the dictionary's stored form; the type
                // uses the same mapping as the source read.
                var parameters = new Dictionary<string, object>
                {
                    ["owner"] = key.Schema.ToUpperInvariant(),
                    ["name"] = key.Name.ToUpperInvariant(),
                    ["type"] = OracleTypeName(key.Type),
                };
                var result = await _scope.Session.ExecuteAsync(StatusSql, parameters, ct).ConfigureAwait(false);
                var table = result.Data;
                if (table is null || table.Rows.Count == 0)
                {
                    return null;
                }
                // Only the first row is read; a null column yields an empty string from DBNull.
                return table.Rows[0]["STATUS"]?.ToString();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any non-cancel failure yields a null status rather than failing the row.
                return null;
            }
        }

        private async Task<bool> TryQueryBodyExistsAsync(PickKey key, CancellationToken ct)
        {
            try
            {
                var parameters = new Dictionary<string, object>
                {
                    ["owner"] = key.Schema.ToUpperInvariant(),
                    ["name"] = key.Name.ToUpperInvariant(),
                };
                var result = await _scope.Session.ExecuteAsync(BodyExistsSql, parameters, ct).ConfigureAwait(false);
                var table = result.Data;
                // Any row counts as existing; a failed query yields false, which leads to the
                // no-body reason rather than the privilege reason.
                return table?.Rows is not null && table.Rows.Count > 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        private async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> QueryDependencyEdgesAsync(CancellationToken ct)
        {
            // Fetched without bind parameters, so the edge set covers every view this account can
            // see, not only the selected ones.
            QueryResult result = await _scope.Session.ExecuteAsync(DependencyEdgesSql, ct).ConfigureAwait(false);
            var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var table = result.Data;
            if (table is not null)
            {
                foreach (DataRow row in table.Rows)
                {
                    // Missing or null columns become empty strings, so a row with both parts empty
                    // produces the key ".".
                    var from = DepKey(Str(row, "OWNER"), Str(row, "NAME"));
                    var to = DepKey(Str(row, "REFERENCED_OWNER"), Str(row, "REFERENCED_NAME"));
                    // 빈 소유자·이름으로만 된 키(".")는 건너뛴다.
                    if (from.Length == 1 || to.Length == 1)
                    {
                        continue;
                    }
                    if (!map.TryGetValue(from, out var list))
                    {
                        list = new List<string>();
                        map[from] = list;
                    }
                    // Duplicate edges between the same pair are kept once, so they cannot inflate
                    // the DFS fan-out.
                    if (!list.Contains(to))
                    {
                        list.Add(to);
                    }
                }
            }
            // Copied into a read-only-typed map with the same ordinal key comparison.
            return map.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal);
        }

        private async Task<QueryOutcome<ViewDefinitionInfo>> ReadViewDefinitionAsync(ObjectName name, CancellationToken ct)
        {
            try
            {
                // The null-forgiving access relies on BuildViewEntryAsync returning early when no
                // reader is set.
                return await _objectSpecs!.GetViewDefinitionAsync(name, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Non-cancel exceptions become an Unknown outcome carrying the exception message,
                // so the caller handles them through the outcome rather than a catch.
                return QueryOutcome<ViewDefinitionInfo>.Unknown(ex.Message, null, null);
            }
        }

        private static string DepKey(string owner, string name)
        {
            // Upper-cases both parts so that edges from the dictionary and selected keys meet in
            // the same key form.
            return owner.ToUpperInvariant() + "." + name.ToUpperInvariant();
        }

        private static string Str(DataRow row, string col)
        {
            // A missing column and a database null both map to empty text, which
            // QueryDependencyEdgesAsync then filters out.
            if (!row.Table.Columns.Contains(col))
            {
                return string.Empty;
            }
            var value = row[col];
            if (value is null || value == DBNull.Value)
            {
                return string.Empty;
            }
            return value.ToString() ?? string.Empty;
        }

        private static string OracleTypeName(DbObjectType type)
        {
            switch (type)
            {
                case DbObjectType.Procedure:
                    return "PROCEDURE";
                case DbObjectType.Function:
                    return "FUNCTION";
                case DbObjectType.Package:
                    return "PACKAGE";
                case DbObjectType.View:
                    return "VIEW";
                case DbObjectType.Trigger:
                    return "TRIGGER";
                default:
                    // Kinds without an explicit case fall back to their upper-cased enum name.
                    return type.ToString().ToUpperInvariant();
            }
        }

        private static ComplexityObjectResult NotAnalyzable(PickKey key, string reasonKey, string reasonFallback)
        {
            // No grade, metrics or members; only the reason key and fallback text carry
            // information.
            return new ComplexityObjectResult(
                key.Schema,
                key.Name,
                key.Type,
                ComplexityVerdictKind.NotAnalyzable,
                null,
                null,
                reasonKey,
                reasonFallback,
                Array.Empty<ComplexityMemberResult>(),
                null,
                null,
                Array.Empty<string>());
        }

        private static ComplexityObjectResult Undetermined(PickKey key, string reasonKey, string reasonFallback)
        {
            // Same shape as NotAnalyzable with only the verdict changed, used when view text is
            // known to be truncated.
            return new ComplexityObjectResult(
                key.Schema,
                key.Name,
                key.Type,
                ComplexityVerdictKind.Undetermined,
                null,
                null,
                reasonKey,
                reasonFallback,
                Array.Empty<ComplexityMemberResult>(),
                null,
                null,
                Array.Empty<string>());
        }
    }
}
