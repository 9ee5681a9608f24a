/*
 * Runs SQL from one editor tab on its bound session and publishes the outcome as bindable
 * properties. RunAsync picks the editor text or the selection, lets PreExecuteAsync rewrite it,
 * splits it into runnable statements and applies the row-limit policy to each one. One statement
 * goes to ExecuteSingleAsync; several run in an in-method loop that adds one MultiSqlResult card
 * per statement. Explain-plan, static analysis, relational-algebra rendering and benchmarking
 * share the same IsExecuting flag, _cts cancellation source, StatusMessage and SelectedResultTab.
 * Failures are also raised through ExecutionFailed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;
using MelraFen.Abstractions;
using MelraFen.Core.Optimization;
using MelraFen.Core.RelationalAlgebra;
using MelraFen.Core.SqlAnalysis;
using MelraFen.UI.Helpers;
using MelraFen.UI.Services;
using MelraFen.UI.Settings;
using MelraFen.UI.Themes;
using MelraFen.UI.Controllers;
using Serilog;

namespace MelraFen.UI.ViewModels;

public partial class QueryTabViewModel : EditorTabItem, ISessionBound, ISelectionSourceHost
{
    public override bool IsToolTab => false;

    /// <summary>이 편집기가 실제로 바인딩한 세션 식별자.</summary>
    public Guid BoundSessionId => _session.Id;

    /// <summary>
    /// 세션을 바꾼다 — 바인딩만. 화면(결과표·실행계획·일괄 카드)은 안 건드린다. 그래서 결과를 지우지도 않는다.
    /// 화면에 결과가 남아 있으면 경고를 단다.
    /// </summary>
    public void RebindSession(IOracleSession session)
    {
        // A null session is rejected before anything changes, so _session is never set to null
        // here.
        ArgumentNullException.ThrowIfNull(session);
        // Rebinding to the same session object does nothing, so no stale-result warning appears.
        if (ReferenceEquals(_session, session)) return;

        // Only the binding changes. Results, the plan and batch cards stay on screen, which is why
        // the warning below is needed.
        _session = session;
        // The warning is set only when something from the old connection is still visible: a
        // result table, a plan, or at least one batch card.
        if (ResultData is not null || ExecutionPlan is not null || MultiResults.Count > 0)
            StatusMessage = L.T("Tab_ResultFromPreviousConnection", "⚠ 화면의 결과는 이전 접속에서 가져온 것이에요. 새 접속에서 다시 실행하세요.");
    }

    [ObservableProperty] private string _connectionLabel = string.Empty;
    [ObservableProperty] private string _connectionColorKey = string.Empty;

    /// <summary>운영DB 연결 여부.</summary>
    [ObservableProperty] private bool _isProductionConnection;

    /// <summary>연결 이름표를 띠로 달지 여부.</summary>
    [ObservableProperty] private bool _showConnectionBadge;

    /// <summary>
    /// Every change runs OnSqlTextChanged, which recomputes IsDirty and, in PL/SQL tabs, schedules
    /// a debounced structure analysis.
    /// </summary>
    [ObservableProperty] private string _sqlText = string.Empty;
    /// <summary>
    /// Set to null at the start of each run, so the grid is empty while a statement executes. Edits
    /// made in the grid are read back from this table by SaveEditsAsync.
    /// </summary>
    [ObservableProperty] private DataTable? _resultData;
    /// <summary>
    /// FriendlyStatusMessage is derived from this text, so it is notified on every change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FriendlyStatusMessage))]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// RunAsync, ExplainPlanCoreAsync and RunBenchmarkAsync return at once while this is true. It
    /// is set back to false in each one's finally block.
    /// </summary>
    [ObservableProperty] private bool _isExecuting;
    /// <summary>
    /// Result tab index as used in this class: 0 for a single result, 1 for warnings and errors, 2
    /// and 3 during plan and analysis work, 5 for batch cards, 6 for DBMS_OUTPUT and 7 for compile
    /// errors.
    /// </summary>
    [ObservableProperty] private int _selectedResultTab;
    [ObservableProperty] private string _codeGenOutput = string.Empty;
    [ObservableProperty] private DataTable? _executionPlan;
    /// <summary>
    /// Cleared and refilled by RunOptimizer on every analysis, so it always holds only the latest
    /// run's hints.
    /// </summary>
    [ObservableProperty] private ObservableCollection<OptimizationHint> _optimizationHints = new();
    /// <summary>
    /// One card per statement of the last batch run. It is cleared when a batch starts and left
    /// untouched by single runs.
    /// </summary>
    [ObservableProperty] private ObservableCollection<MultiSqlResult> _multiResults = new();
    /// <summary>실행계획 자리가 무슨 문장의 계획인지 머리에 적는 짧은 이름. 일괄 카드에서 뜬 계획이 아니면 비어 있다.</summary>
    [ObservableProperty] private string _planSourceLabel = string.Empty;
    /// <summary>
    /// Set to true at the start of a batch and to false at the start of a single run. Together with
    /// PromotedCardIndex it decides ShowMultiRedirect.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMultiRedirect))] private bool _hasMultiResults;
    /// <summary>
    /// 일괄 카드를 결과 탭에 「올려서」 보여 주는 중인 경우의 카드 번호.
    /// null이면 결과 탭은 평소의 단일 결과다.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMultiRedirect)), NotifyPropertyChangedFor(nameof(PromotedFromLabel))]
    private int? _promotedCardIndex;
    /// <summary>화면이 보여야 할 결과 방식.</summary>
    [ObservableProperty] private Controllers.ResultViewMode _desiredViewMode;
    /// <summary>일괄 실행 안내 — 「문장이 3개라서 결과를 따로 보여주고 있어요」.</summary>
    [ObservableProperty] private string _multiRedirectHint = string.Empty;
    /// <summary>PL/SQL DBMS_OUTPUT 결과 텍스트.</summary>
    [ObservableProperty] private string _dbmsOutputText = string.Empty;
    /// <summary>
    /// Set to true only when a PL/SQL run returns non-empty output. Each single run resets it to
    /// false.
    /// </summary>
    [ObservableProperty] private bool _hasDbmsOutput;
    /// <summary>컴파일 오류(ALL_ERRORS 기반)가 있는지와 그 항목 목록.</summary>
    [ObservableProperty] private bool _hasPlsqlErrors;
    /// <summary>
    /// Filled by CheckAndLoadPlsqlErrorsAsync from ALL_ERRORS rows, in SEQUENCE order.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PlsqlErrorItem> _plsqlErrors = new();
    /// <summary>PL/SQL 구조 트리.</summary>
    [ObservableProperty] private ObservableCollection<PlsqlStructureItem> _plsqlStructure = new();
    /// <summary>
    /// Text as of the last MarkSaved call. OnSqlTextChanged compares the editor text against it to
    /// set IsDirty, so typing back the saved text clears the dirty mark.
    /// </summary>
    private string _savedSqlText = string.Empty;
    /// <summary>
    /// Only single runs set this, so a batch leaves the previous single-run time in place.
    /// </summary>
    [ObservableProperty] private long _executionTimeMs;
    [ObservableProperty] private string _toastMessage = string.Empty;
    /// <summary>
    /// FriendlyStatusMessage passes "is error" to the helper based on this value, so it is notified
    /// here too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FriendlyStatusMessage))]
    private ToastKind _toastStatus = ToastKind.None;

    /// <summary>
    /// Both counts are set to the received row count after a single run. Nothing in this class
    /// changes FilteredRowCount afterwards.
    /// </summary>
    [ObservableProperty] private int _totalRowCount;
    [ObservableProperty] private int _filteredRowCount;

    /// <summary>이번 결과에 실제로 건 SELECT 행수 상한. 0이면 상한을 걸지 않았다.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultTruncationNotice))] private int _appliedRowLimit;

    /// <summary>이번에 받은 결과가 상한에서 잘렸나 — true면 더 있을 수 있다.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultTruncationNotice))] private bool _isResultTruncated;

    /// <summary>SELECT 행수 상한.</summary>
    [ObservableProperty] private int _rowLimit = RowLimitPolicy.Unlimited;
    /// <summary>
    /// Recomputed before every run from the row-limit decisions and appended to status messages
    /// when not empty. An empty string means every statement either got the limit or was skipped
    /// for a reason that needs no notice.
    /// </summary>
    private string _lastRowLimitSkipNotice = string.Empty;

    /// <summary>
    /// Changing the strength re-runs the minimal relational-algebra analysis on the last analysed
    /// SQL (see OnRaStrengthChanged).
    /// </summary>
    [ObservableProperty] private RaStrength _raStrength;
    /// <summary>
    /// Turning edit mode off rejects pending grid edits (see OnIsEditModeChanged).
    /// </summary>
    [ObservableProperty] private bool _isEditMode;

    /// <summary>
    /// These four properties describe what a run would execute right now. RefreshExecutionScope
    /// recomputes them on each selection change.
    /// </summary>
    [ObservableProperty] private bool _executionScopeFromSelection;
    [ObservableProperty] private int _executionScopeStatementCount;
    [ObservableProperty] private int _executionScopeWriteCount;
    [ObservableProperty] private string _executionScopeLabel = string.Empty;
    [ObservableProperty] private string _multiSummaryText = string.Empty;

    /// <summary>
    /// When left blank, the benchmark compares the original SQL against itself.
    /// </summary>
    [ObservableProperty] private string _benchmarkImprovedSql = string.Empty;
    [ObservableProperty] private string _benchmarkResultText = string.Empty;
    [ObservableProperty] private string _relationalAlgebra = string.Empty;
    [ObservableProperty] private string _relationalAlgebraLatex = string.Empty;
    [ObservableProperty] private string _relationalAlgebraMinimal = string.Empty;
    [ObservableProperty] private string _relationalAlgebraMinimalSql = string.Empty;
    [ObservableProperty] private string _raStatusText = string.Empty;
    [ObservableProperty] private string _raAppliedRulesText = string.Empty;
    [ObservableProperty] private string _raWhyText = string.Empty;

    private readonly SqlOptimizer _optimizer = new();
    private readonly ExecutionPlanAnalyzer _planAnalyzer = new();
    private readonly RelationalAlgebraService _raService = new();
    private readonly SqlBenchmarkService _benchmark = new();

    /// <summary>
    /// Source for the current execution, plan or benchmark. It is created at the start of each
    /// operation and set to null in its finally block, so CancelExecution only reaches the
    /// operation that is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Debounce token for PL/SQL structure analysis. Each SqlText change cancels the previous
    /// source before creating a new one.
    /// </summary>
    private CancellationTokenSource? _structureCts;
    /// <summary>
    /// Number of comment-only fragments removed in the last run, appended to the status by
    /// AppendDroppedCommentNotice.
    /// </summary>
    private int _lastDroppedComments;
    /// <summary>
    /// Remembered at run time so the batch summary can say "selection" or "whole" even if the
    /// selection changes during the run.
    /// </summary>
    private bool _lastRunFromSelection;
    /// <summary>
    /// Last SQL handed to BuildRelationalAlgebraMinimal, reused when RaStrength changes.
    /// </summary>
    private string _lastRaSql = string.Empty;

    internal const int MultiResultRowCap = 500;
    /// <summary>
    /// Batches of up to this many statements start with every card expanded; longer batches start
    /// collapsed. Error cards are always expanded.
    /// </summary>
    internal const int MultiCollapseThreshold = 5;

    /// <summary>
    /// Captures the object name after CREATE [OR REPLACE] PROCEDURE/FUNCTION/PACKAGE/TRIGGER/TYPE,
    /// with an optional schema prefix. For "create or replace package hr.pkg_a" the group is
    /// "hr.pkg_a".
    /// </summary>
    private static readonly Regex _createObjRegex = new(
        @"\bCREATE\s+(?:OR\s+REPLACE\s+)?(?:PROCEDURE|FUNCTION|PACKAGE|TRIGGER|TYPE)\s+([\w$#]+(?:\.[\w$#]+)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>행 수가 상한에서 잘렸을 때 붙일 안내.</summary>
    public string ResultTruncationNotice => IsResultTruncated
        ? L.F("Res_RowLimit_Truncated", "상한 {0:N0}행까지만 가져왔어요 — 더 있을 수 있어요", AppliedRowLimit)
        : string.Empty;

    /// <summary>전체 행 수를 아는가 — 상한에서 잘리지 않았으면 안다.</summary>
    public bool IsTotalRowCountKnown => !IsResultTruncated;

    /// <summary>올려서 보여 주는 카드가 몇 번째 문장인지 알리는 말.</summary>
    public string PromotedFromLabel => PromotedCardIndex is int index
        ? L.F("Res_PromotedFrom", "{0}번째 문장의 결과를 보고 있습니다", index)
        : string.Empty;

    /// <summary>일괄 결과가 있고 카드를 올려 보고 있지 않을 때만 안내를 띄운다.</summary>
    public bool ShowMultiRedirect => HasMultiResults && !PromotedCardIndex.HasValue;

    /// <summary>
    /// Puts a batch card's table into the single-result tab. Cards without a data table are
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void PromoteMultiResult(MultiSqlResult? card)
    {
        if (card?.Data is null) return;

        ResultData = card.Data;
        // Setting the index hides the batch redirect hint and fills PromotedFromLabel.
        PromotedCardIndex = card.Index;
        SelectedResultTab = 0;
        StatusMessage = L.F("Status_Promote_Done", "{0}번째 문장의 결과를 결과 탭으로 올렸어요", card.Index);
    }

    [RelayCommand]
    private void BackToMultiResult()
    {
        // Clears the promoted table and returns to the batch card tab (5), so the redirect hint
        // shows again.
        PromotedCardIndex = null;
        ResultData = null;
        SelectedResultTab = 5;
    }

    /// <summary>행수 상한을 감싸서 걸 수 있는 다이얼렉트인가.</summary>
    private static bool DialectSupportsWrapping(ISqlDialect? dialect) => dialect?.Id == DbProviderId.Oracle;

    /// <summary>상한을 못 건 까닭을 상태줄에 붙일 안내. 못 건 문장이 없으면 빈 문자열.</summary>
    private static string ComposeRowLimitSkipNotice(IReadOnlyList<RowLimitDecision> decisions)
    {
        // The first decision with one of the listed reasons decides the notice. Other reasons,
        // such as ProceduralBlock, are passed over. For example, [ProceduralBlock, NotWrappable]
        // gives the generic notice, and [ProceduralBlock] alone gives an empty string.
        foreach (var d in decisions)
        {
            switch (d.Reason)
            {
            // The dialect's only inline-view veto is a sequence pseudo-column (NEXTVAL/CURRVAL).
            case RowLimitSkipReason.DialectVetoedWrap:
                return L.T("Status_RowLimit_NotApplied_Sequence", "시퀀스(NEXTVAL/CURRVAL)가 있어서 상한을 못 걸었어요 — 「최대」와 상관없이 전부 가져올 수 있어요.");
            case RowLimitSkipReason.NotWrappable:
            case RowLimitSkipReason.DialectNotAllowed:
            case RowLimitSkipReason.NoDialect:
                return L.T("Status_RowLimit_NotApplied", "이 문장에는 상한을 못 걸었어요 — 전부 가져올 수 있어요.");
            }
        }
        return string.Empty;
    }

    /// <summary>상태 메시지를 메시지 탭에 보일 문구로 바꾼 것.</summary>
    public string FriendlyStatusMessage => OracleErrorHelper.ForMessageTab(StatusMessage, ToastStatus == ToastKind.Error);

    /// <summary>결과에 행이 있는가.</summary>
    public bool HasResultRows => (ResultData?.Rows.Count ?? 0) > 0;

    /// <summary>실행시간 배지 — 실행하기 전에는 측정한 값이 없다.</summary>
    public bool HasExecutionTime => ExecutionTimeMs > 0;

    /// <summary>SQL/PLSQL 탭 구분.</summary>
    public QueryTabType TabType { get; set; } = QueryTabType.SQL;
    public bool IsPLSQL => TabType == QueryTabType.PLSQL;

    /// <summary>편집 모드가 아니면 결과표는 읽기 전용이다.</summary>
    public bool IsReadOnly => !IsEditMode;

    /// <summary>저장 직후 호출 — 저장한 글을 기억하고 변경 표시를 지운다.</summary>
    public void MarkSaved()
    {
        _savedSqlText = SqlText;
        IsDirty = false;
    }

    /// <summary>
    /// 실행이 실패했을 때 오류 정보를 내보낸다.
    /// </summary>
    public event Action<ExecError>? ExecutionFailed;

    /// <summary>
    /// Packs the failure into an ExecError for subscribers. sentSql and wrapped let a listener show
    /// the text actually sent when the row limit rewrote it.
    /// </summary>
    private void RaiseExecutionFailed(string message, int? errorCode, int? line, int? position,
                                      string? sentSql = null, bool wrapped = false)
        => ExecutionFailed?.Invoke(new ExecError(message, errorCode, line, position, sentSql, wrapped));

    /// <summary>
    /// Error toasts are rewritten into a short, titled form. Other kinds show the message as given.
    /// </summary>
    private void ShowToast(string message, ToastKind kind)
    {
        // 오류는 제목과 안내가 붙은 짧은 문구로 다시 적는다.
        ToastMessage = kind == ToastKind.Error ? ErrorToastText(message) : message;
        ToastStatus = kind;
    }

    /// <summary>오류 메시지를 알기 쉬운 제목·안내가 붙은 짧은 문구로 바꾼다.</summary>
    private static string ErrorToastText(string message)
    {
        // If the helper recognises the message, its icon, title, code and suggestion feed the
        // shortened text. Otherwise the title and code stay null and only the raw message is
        // shortened.
        var info = OracleErrorHelper.Parse(message);
        var title = info is not null ? info.Icon + " " + info.Title : null;
        var friendly = new DbError(DbFailureKind.Unknown, null, info?.Code, message, title, info?.Suggestion);
        return ErrorMessageShortener.Shorten(friendly, 120, 3).ShortText;
    }

    /// <summary>
    /// Without a connection manager, runs acquire no lease on the connection.
    /// </summary>
    public QueryTabViewModel(IOracleSession session, string title)
        : this(session, title, connectionManager: null)
    {
    }

    /// <summary>
    /// Both dialect delegates are optional. Without them, text is never split and the row limit is
    /// applied with a null dialect.
    /// </summary>
    public QueryTabViewModel(IOracleSession session,
                             string title,
                             ConnectionManager? connectionManager,
                             Func<ISqlDialect?>? dialect = null,
                             Func<Guid, ISqlDialect?>? sessionDialect = null)
    {
        _session = session;
        Title = title;
        _connectionManager = connectionManager;
        _dialect = dialect;
        _sessionDialect = sessionDialect;
    }

    /// <summary>
    /// The bound session that executions, plan lookups and compile-error queries use. RebindSession
    /// replaces it. The benchmark instead uses the session passed to it.
    /// </summary>
    private IOracleSession _session;

    /// 실행 동안 연결을 잡아 두는 관리자. null이면 묶지 않는다.
    private readonly ConnectionManager? _connectionManager;

    /// 행수 상한 정책에 넘길 다이얼렉트.
    private readonly Func<ISqlDialect?>? _dialect;

    /// <summary>
    /// 세션별 다이얼렉트 — 문장 분리에 먼저 쓰고, 없으면 <see cref="_dialect"/>로 돌아간다.
    /// </summary>
    private readonly Func<Guid, ISqlDialect?>? _sessionDialect;

    /// <summary>편집기의 선택 글자를 돌려준다.</summary>
    public Func<string>? SelectedTextProvider { get; set; }

    /// <summary>
    /// Keeps the statement-count label in step with the editor selection.
    /// </summary>
    public void OnSelectionChanged() => RefreshExecutionScope();

    /// <summary>
    /// Splits with the session-specific dialect first, falling back to the shared dialect. If
    /// neither exists or splitting throws, the whole text is returned as one statement; blank text
    /// returns none.
    /// </summary>
    private IReadOnlyList<string> SplitForExecution(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return Array.Empty<string>();

        try
        {
            var dialect = _sessionDialect?.Invoke(BoundSessionId) ?? _dialect?.Invoke();
            if (dialect is not null)
                return dialect.SplitStatements(sql);
        }
        catch (Exception)
        {
            // 나누지 못하면 통째로 한 문장으로 본다.
        }
        return new[] { sql };
    }

    internal static bool StartsProceduralBlock(string statement) => SqlScriptStructure.StartsProceduralBlock(statement);

    internal static bool NeedsSlashTerminatorNotice(string script, IReadOnlyList<string> statements)
        => SqlScriptStructure.NeedsSlashTerminatorNotice(script, statements);

    internal static bool IsCommentsOnly(string statement) => SqlScriptStructure.IsCommentsOnly(statement);

    internal static SqlScriptStructure.ExecutionTarget ResolveExecutionTarget(string? selectedText, string fullText)
        => SqlScriptStructure.ResolveExecutionTarget(selectedText, fullText);

    /// <summary>
    /// Resolves against the current selection from SelectedTextProvider, or none when no provider
    /// is set, and the full editor text.
    /// </summary>
    private SqlScriptStructure.ExecutionTarget CurrentExecutionTarget()
        => ResolveExecutionTarget(SelectedTextProvider?.Invoke(), SqlText);

    /// <summary>
    /// Builds the scope label without running anything. For a whole script of 3 statements where 1
    /// changes data, the label reads "전체 3문장 (조회 2 · 바꾸기 1)".
    /// </summary>
    private void RefreshExecutionScope()
    {
        var target = CurrentExecutionTarget();
        ExecutionScopeFromSelection = target.FromSelection;
        // A selection that holds no statement is reported as such rather than falling back to the
        // whole text, matching what RunAsync refuses to run.
        if (target.SelectionWasBlank)
        {
            ExecutionScopeStatementCount = 0;
            ExecutionScopeWriteCount = 0;
            ExecutionScopeLabel = L.T("Label_SelectionHasNoStatement", "선택한 곳에 문장이 없음");
            return;
        }

        var runnable = RunnableStatements(target.Sql);
        // Counts data-changing statements with the shared classifier; everything else counts as a
        // query in the label.
        int writes = runnable.Count(StatementKindClassifier.ChangesData);
        ExecutionScopeStatementCount = runnable.Count;
        ExecutionScopeWriteCount = writes;
        if (runnable.Count == 0)
        {
            ExecutionScopeLabel = L.T("Label_NothingToRun", "실행할 문장이 없음");
            return;
        }

        var scope = target.FromSelection
            ? L.F("Label_StatementCountSelection", "선택한 부분 {0}문장", runnable.Count)
            : L.F("Label_StatementCountWhole", "전체 {0}문장", runnable.Count);
        // A single statement shows only the scope, without the query/change breakdown.
        ExecutionScopeLabel = runnable.Count <= 1
            ? scope
            : L.F("Label_StatementCountWithKinds", "{0} (조회 {1} · 바꾸기 {2})", scope, runnable.Count - writes, writes);
    }

    /// <summary>실행할 문장만 추린다 — 빈 조각은 버리고, 주석뿐인 조각은 세어서 뺀다.</summary>
    internal IReadOnlyList<string> RunnableStatements(string? sql, out int commentFragmentsDropped)
    {
        commentFragmentsDropped = 0;
        var parts = SplitForExecution(sql);
        if (parts.Count == 0) return Array.Empty<string>();

        var runnable = new List<string>(parts.Count);
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part)) continue;
            if (IsCommentsOnly(part))
                commentFragmentsDropped++;
            else
                runnable.Add(part);
        }
        return runnable;
    }

    internal IReadOnlyList<string> RunnableStatements(string? sql) => RunnableStatements(sql, out _);

    /// <summary>
    /// Fills a successful card's display fields. SELECT results get a grid sized to their rows;
    /// other statements get an affected-row count and no grid.
    /// </summary>
    private static void ApplyResultShape(MultiSqlResult mr, QueryResult result, int appliedRowLimit)
    {
        mr.ElapsedMs = result.ElapsedMs;
        if (result.ResultType == QueryResultType.Select)
        {
            int rows = result.Data?.Rows.Count ?? 0;
            mr.RowCount = rows;
            mr.HasGrid = true;
            mr.Kind = rows == 0 ? MultiResultKind.RowsEmpty : MultiResultKind.Rows;
            mr.GridMaxHeight = GridHeightFor(rows);
            mr.AppliedRowLimit = appliedRowLimit;
            // A card counts as truncated when the row count reaches the applied limit. With a
            // limit of 500 and exactly 500 rows it is marked truncated even if no further rows
            // exist.
            mr.IsTruncated = appliedRowLimit > 0 && rows >= appliedRowLimit;
            return;
        }

        mr.AffectedRows = result.AffectedRows;
        mr.HasGrid = false;
        mr.GridMaxHeight = 0;
        mr.Kind = result.AffectedRows == 0 ? MultiResultKind.AffectedNone : MultiResultKind.Affected;
    }

    /// <summary>
    /// Height is 28 plus 22 per row (at least one), kept between 60 and 360. For example, 0 rows
    /// gives 50, raised to 60; 5 rows gives 138; 20 rows gives 468, capped at 360.
    /// </summary>
    private static double GridHeightFor(int rows) => Math.Clamp(28d + 22d * Math.Max(rows, 1), 60d, 360d);

    /// <summary>
    /// Reads the batch error policy name from settings. An unrecognised name is logged and whatever
    /// Parse returned is used.
    /// </summary>
    private static MultiErrorPolicy CurrentMultiErrorPolicy()
    {
        var name = AppSettings.Instance.MultiErrorPolicy;
        var policy = MultiErrorPolicyResolver.Parse(name, out bool known);
        if (!known)
            Log.Warning("Unknown multi-statement error policy '{Name}'; falling back to {Default}.", name, MultiErrorPolicyResolver.Default);
        return policy;
    }

    /// <summary>
    /// stoppedAt is the 1-based number of the failing statement, or 0 if the batch did not stop.
    /// With total 5 and stoppedAt 2, the text adds that statement 2 failed and 3 were not run.
    /// </summary>
    private string BuildMultiSummary(int total, int stoppedAt)
    {
        var range = _lastRunFromSelection
            ? L.F("Status_Exec_RangeSelection", "선택한 부분 {0}문장 실행", total)
            : L.F("Status_Exec_RangeWhole", "전체 {0}문장 실행", total);
        if (stoppedAt <= 0) return range;

        int notRun = total - stoppedAt;
        return range + " · " + L.F("Status_Exec_MultiStoppedAt", "{0}번째 문장 오류로 멈춤 · {1}문장은 실행 안 됨", stoppedAt, notRun);
    }

    [RelayCommand]
    private void ExpandAllResults()
    {
        foreach (var card in MultiResults) card.IsExpanded = true;
    }

    [RelayCommand]
    private void CollapseAllResults()
    {
        foreach (var card in MultiResults) card.IsExpanded = false;
    }

    /// <summary>
    /// Anything that is neither an error nor skipped counts as success, including empty SELECTs and
    /// statements that affected no rows.
    /// </summary>
    private void RefreshMultiSummary()
    {
        int errors = MultiResults.Count(r => r.Kind == MultiResultKind.Error);
        int skipped = MultiResults.Count(r => r.Kind == MultiResultKind.Skipped);
        int succeeded = MultiResults.Count - errors - skipped;
        MultiSummaryText = L.F("Multi_Summary", "결과 {0}개 · 성공 {1} · 오류 {2}", MultiResults.Count, succeeded, errors);
    }

    /// <summary>
    /// Appends the dropped-comment count to whatever status is already there, or uses it alone when
    /// the status is blank.
    /// </summary>
    private void AppendDroppedCommentNotice()
    {
        if (_lastDroppedComments <= 0) return;

        var notice = L.F("Status_Exec_MultiCommentsDropped", "주석 {0}개는 실행하지 않았습니다", _lastDroppedComments);
        StatusMessage = string.IsNullOrWhiteSpace(StatusMessage) ? notice : StatusMessage + " · " + notice;
    }

    /// <summary>
    /// Replaces the status rather than appending to it, so it is shown after the single-statement
    /// result text.
    /// </summary>
    private void ShowSlashTerminatorNotice()
    {
        StatusMessage = L.T("Status_Exec_NeedSlashTerminator", "PL/SQL 블록은 마지막 줄에 / 를 붙여 끝내세요. 지금은 뒤따르는 문장까지 한 덩어리로 실행됩니다.");
        ShowToast(StatusMessage, ToastKind.Warning);
    }

    /// <summary>실행 직전에 SQL을 손볼 기회. null을 돌려주면 실행을 취소한다.</summary>
    public Func<string, Task<string?>>? PreExecuteAsync { get; set; }

    [RelayCommand]
    private Task ExecuteAsync() => RunAsync(false);

    [RelayCommand]
    private Task ExecuteSelectionAsync() => RunAsync(true);

    /// <summary>
    /// Entry point for both run commands. It checks the target, applies the pre-execute hook,
    /// splits and limit-wraps the statements, then takes either the single path or the batch loop
    /// below.
    /// </summary>
    private async Task RunAsync(bool selectionRequired)
    {
        // A second run request while one is active is ignored, not queued.
        if (IsExecuting) return;

        var target = CurrentExecutionTarget();
        // Refuses to run when the selection is blank, or when a selection run is requested without
        // a selection. The message tells how many statements the whole text holds.
        if (target.SelectionWasBlank || (selectionRequired && !target.FromSelection))
        {
            int wholeCount = RunnableStatements(SqlText).Count;
            StatusMessage = L.F("Status_Exec_SelectionBlank", "선택한 곳에 문장이 없습니다. 블럭을 풀고 다시 누르면 전체 {0}문장이 실행됩니다.", wholeCount);
            ShowToast(StatusMessage, ToastKind.Warning);
            SelectedResultTab = 1;
            return;
        }

        var script = target.Sql;
        if (string.IsNullOrWhiteSpace(script))
        {
            StatusMessage = L.T("Status_Exec_NoRunnable", "실행할 문장이 없습니다");
            ShowToast(StatusMessage, ToastKind.Warning);
            return;
        }

        // The hook may rewrite the script. Returning null cancels the run with a warning before
        // anything is sent.
        if (PreExecuteAsync is not null)
        {
            var prepared = await PreExecuteAsync(script);
            if (prepared is null)
            {
                StatusMessage = L.T("Status_Exec_Cancelled", "실행을 취소했습니다.");
                ShowToast(StatusMessage, ToastKind.Warning);
                SelectedResultTab = 1;
                return;
            }
            script = prepared;
        }

        // Splitting happens after the hook, so statements the hook added or removed are reflected
        // in the count and the dropped-comment total.
        var statements = RunnableStatements(script, out int droppedComments);
        _lastDroppedComments = droppedComments;
        _lastRunFromSelection = target.FromSelection;

        // Row limiting uses only the shared dialect, while splitting prefers the session dialect.
        var limitDialect = _dialect?.Invoke();
        bool wrappable = DialectSupportsWrapping(limitDialect);
        // PL/SQL tabs never get the row limit; every statement is marked ProceduralBlock. The list
        // keeps the same order and length as statements, and the batch loop relies on that by
        // index.
        var toRun = IsPLSQL
            ? statements.Select(s => new RowLimitDecision(s, false, RowLimitSkipReason.ProceduralBlock)).ToList()
            : statements.Select(s => RowLimitPolicy.Apply(s, RowLimit, limitDialect, StartsProceduralBlock, wrappable)).ToList();
        // Computed before the empty check, so it is always refreshed for this run even when
        // nothing runs.
        _lastRowLimitSkipNotice = ComposeRowLimitSkipNotice(toRun);

        if (statements.Count == 0)
        {
            StatusMessage = droppedComments > 0
                ? L.T("Status_Exec_CommentsOnly", "실행할 SQL 이 없어요 (주석만 있어요).")
                : L.T("Status_Exec_NoRunnable", "실행할 문장이 없습니다");
            ShowToast(StatusMessage, ToastKind.Warning);
            SelectedResultTab = 1;
            return;
        }

        // Checked against the final script. On the single path the notice is shown after the
        // result, followed by the dropped-comment count.
        bool needsSlashNotice = NeedsSlashTerminatorNotice(script, statements);
        if (statements.Count == 1)
        {
            await ExecuteSingleAsync(toRun[0]);
            if (needsSlashNotice) ShowSlashTerminatorNotice();
            AppendDroppedCommentNotice();
            return;
        }

        using IDisposable? lease = _connectionManager?.AcquireLease(_session.Id);
        // Batch start: the previous result table, cards and promotion are cleared before any
        // statement runs. The lease acquired just above is held until the batch method returns.
        IsExecuting = true;
        HasMultiResults = true;
        PromotedCardIndex = null;
        MultiRedirectHint = L.F("Res_MultiRedirect_Title", "문장이 {0}개라서 결과를 따로 보여주고 있어요", statements.Count);
        MultiResults.Clear();
        ResultData = null;
        _cts = new CancellationTokenSource();
        try
        {
            int total = statements.Count;
            // Checked over the whole batch, so a write anywhere makes an early read's failure stop
            // the batch under StopIfWriteInvolved. Any other policy value runs every statement.
            bool writesAny = statements.Any(StatementKindClassifier.ChangesData);
            // Under StopIfWriteInvolved, the batch stops at the first error only if some statement changes data;
            // a batch of reads alone runs to the end.
            bool stopOnError = CurrentMultiErrorPolicy() switch
            {
                MultiErrorPolicy.AlwaysStop => true,
                MultiErrorPolicy.StopIfWriteInvolved => writesAny,
                _ => false,
            };

            // Stays 0 unless the batch stops on an error; BuildMultiSummary uses it to report the
            // unrun statements.
            int stoppedAt = 0;
            for (int i = 0; i < total; i++)
            {
                // Cancellation is checked between statements. A cancel request leaves no cards for
                // the statements after the one that was running.
                if (_cts.Token.IsCancellationRequested) break;

                var statement = statements[i];
                StatusMessage = L.F("Status_Exec_MultiRunning", "실행 중 {0}/{1}...", i + 1, total);
                if (!string.IsNullOrEmpty(_lastRowLimitSkipNotice))
                    StatusMessage = StatusMessage + "  " + _lastRowLimitSkipNotice;

                // The card is added before the statement runs, so the user sees which statement is
                // in progress.
                var card = new MultiSqlResult
                {
                    Index = i + 1,
                    Sql = statement,
                    Status = L.T("Status_Exec_Running", "실행 중..."),
                    IsExpanded = total <= MultiCollapseThreshold,
                };
                MultiResults.Add(card);

                // Sends the possibly wrapped text from the row-limit decision, while the card
                // keeps the original statement for display and for Explain.
                var result = await _session.ExecuteAsync(toRun[i].Sql, _cts.Token);
                if (result.IsSuccess)
                {
                    card.Data = result.Data;
                    card.ElapsedMs = result.ElapsedMs;
                    card.Status = result.ResultType == QueryResultType.Select
                        ? L.F("Status_Exec_MultiRows", "[{0}] {1:N0}행 ({2}ms)", i + 1, result.Data?.Rows.Count, result.ElapsedMs)
                        : L.F("Status_Exec_MultiAffected", "[{0}] {1:N0}행 영향 ({2}ms)", i + 1, result.AffectedRows, result.ElapsedMs);
                    // The limit is passed only when this statement was actually wrapped, so
                    // unwrapped SELECTs are never marked truncated.
                    ApplyResultShape(card, result, toRun[i].Applied ? RowLimit : 0);
                    continue;
                }

                // Error cards are always expanded, even in long batches that start collapsed.
                card.IsError = true;
                card.Kind = MultiResultKind.Error;
                card.IsExpanded = true;
                card.HasGrid = false;
                card.ElapsedMs = result.ElapsedMs;
                card.ErrorText = result.ErrorMessage ?? string.Empty;
                // When the row limit rewrote the statement, the sent SQL is appended so the user
                // can see what the database received.
                if (toRun[i].Applied)
                {
                    card.ErrorText = card.ErrorText + "\n\n"
                        + L.T("Err_Detail_SqlRewritten", "행수 제한 때문에 도구가 원문을 이 모양으로 감싸서 보냈어요. 「최대」를 「전체」로 바꾸면 원문 그대로 보냅니다.")
                        + "\n" + toRun[i].Sql;
                }
                card.Status = L.F("Status_Exec_MultiError", "[{0}] 오류: {1}", i + 1, result.ErrorMessage);

                // Under a stopping policy, every remaining statement gets a Skipped card with its
                // 1-based index, and the loop ends.
                if (stopOnError)
                {
                    stoppedAt = i + 1;
                    for (int rest = i + 1; rest < total; rest++)
                    {
                        MultiResults.Add(new MultiSqlResult
                        {
                            Index = rest + 1,
                            Sql = statements[rest],
                            Kind = MultiResultKind.Skipped,
                            HasGrid = false,
                            GridMaxHeight = 0,
                            Status = L.F("Status_Exec_MultiSkipped", "[{0}] 실행하지 않았습니다 (앞 문장이 실패)", rest + 1),
                        });
                    }
                    break;
                }
            }

            // Runs after a normal end, an early stop or a cancel break, so the summary reflects
            // whatever cards exist.
            RefreshMultiSummary();
            StatusMessage = BuildMultiSummary(total, stoppedAt);
            AppendDroppedCommentNotice();
            SelectedResultTab = 5;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; the finally block still clears IsExecuting
            // and _cts.
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected failures are scrubbed of credentials before they reach the status, the
            // toast and ExecutionFailed.
            StatusMessage = CredentialScrubber.Scrub(ex.Message).Item1;
            ShowToast(StatusMessage, ToastKind.Error);
            RaiseExecutionFailed(StatusMessage, null, null, null);
        }
        finally
        {
            IsExecuting = false;
            _cts = null;
        }
    }

    /// <summary>
    /// Runs one statement with its row-limit decision. Before executing it resets every
    /// single-result field so no earlier output stays next to the new status.
    /// </summary>
    private async Task ExecuteSingleAsync(RowLimitDecision decision)
    {
        var sql = decision.Sql;
        using IDisposable? lease = _connectionManager?.AcquireLease(_session.Id);
        IsExecuting = true;
        HasMultiResults = false;
        PromotedCardIndex = null;
        AppliedRowLimit = 0;
        IsResultTruncated = false;
        StatusMessage = L.T("Status_Exec_Running", "실행 중...");
        if (!string.IsNullOrEmpty(_lastRowLimitSkipNotice))
            StatusMessage = StatusMessage + "  " + _lastRowLimitSkipNotice;
        ResultData = null;
        DbmsOutputText = string.Empty;
        HasDbmsOutput = false;
        ToastStatus = ToastKind.None;
        _cts = new CancellationTokenSource();
        try
        {
            // PL/SQL tabs go through ExecutePlSqlAsync, which also returns DBMS_OUTPUT text. The
            // row limit never applies here.
            if (IsPLSQL)
            {
                var (result, output) = await _session.ExecutePlSqlAsync(sql, _cts.Token);
                ExecutionTimeMs = result.ElapsedMs;
                if (result.IsSuccess)
                {
                    ResultData = result.Data;
                    TotalRowCount = result.Data?.Rows.Count ?? 0;
                    FilteredRowCount = TotalRowCount;
                    StatusMessage = result.ResultType == QueryResultType.Select
                        ? L.F("Status_Exec_Rows", "{0:N0}행 조회 ({1}ms)", TotalRowCount, result.ElapsedMs)
                        : L.F("Status_Exec_PlSqlDone", "PL/SQL 실행 완료 ({0}ms)", result.ElapsedMs);
                    ShowToast(StatusMessage, ToastKind.Success);
                }
                else
                {
                    StatusMessage = CredentialScrubber.Scrub(result.ErrorMessage ?? L.T("Status_Exec_Error", "오류")).Item1;
                    ShowToast(StatusMessage, ToastKind.Error);
                }

                // Tab choice: any DBMS_OUTPUT wins (tab 6). Otherwise a failure loads compile
                // errors and opens tab 7 if any were found, or tab 1 if not. A success without
                // output opens tab 1.
                if (!string.IsNullOrEmpty(output))
                {
                    DbmsOutputText = output;
                    HasDbmsOutput = true;
                    SelectedResultTab = 6;
                }
                else if (!result.IsSuccess)
                {
                    await CheckAndLoadPlsqlErrorsAsync(sql);
                    SelectedResultTab = HasPlsqlErrors ? 7 : 1;
                }
                else
                {
                    SelectedResultTab = 1;
                }

                // The first compile-error item supplies the line and position passed to
                // ExecutionFailed.
                if (!result.IsSuccess)
                {
                    var firstError = PlsqlErrors.FirstOrDefault();
                    RaiseExecutionFailed(StatusMessage, result.ErrorCode, firstError?.Line, firstError?.Position, sql);
                }
                return;
            }

            var queryResult = await _session.ExecuteAsync(sql, _cts.Token);
            ExecutionTimeMs = queryResult.ElapsedMs;
            if (queryResult.IsSuccess)
            {
                ResultData = queryResult.Data;
                TotalRowCount = queryResult.Data?.Rows.Count ?? 0;
                FilteredRowCount = TotalRowCount;
                // Truncation is inferred from the count alone. With RowLimit 500 and 500 rows
                // received, IsResultTruncated is true.
                AppliedRowLimit = decision.Applied ? RowLimit : 0;
                IsResultTruncated = decision.Applied && TotalRowCount >= RowLimit;
                StatusMessage = queryResult.ResultType == QueryResultType.Select
                    ? L.F("Status_Exec_Rows", "{0:N0}행 조회 ({1}ms)", TotalRowCount, queryResult.ElapsedMs)
                    : L.F("Status_Exec_Affected", "{0:N0}행 영향 ({1}ms)", queryResult.AffectedRows, queryResult.ElapsedMs);
                if (!string.IsNullOrEmpty(_lastRowLimitSkipNotice))
                    StatusMessage = StatusMessage + "  " + _lastRowLimitSkipNotice;
                ShowToast(StatusMessage, ToastKind.Success);
                SelectedResultTab = 0;
                return;
            }

            // A failed statement's message is scrubbed of credentials, then the skip notice is
            // appended as on success.
            StatusMessage = CredentialScrubber.Scrub(queryResult.ErrorMessage ?? L.T("Status_Exec_Error", "오류")).Item1;
            if (!string.IsNullOrEmpty(_lastRowLimitSkipNotice))
                StatusMessage = StatusMessage + "  " + _lastRowLimitSkipNotice;
            ShowToast(StatusMessage, ToastKind.Error);
            SelectedResultTab = 1;
            // decision.Applied tells listeners that the sent SQL differs from the editor text.
            RaiseExecutionFailed(StatusMessage, queryResult.ErrorCode, null, null, sql, decision.Applied);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            StatusMessage = CredentialScrubber.Scrub(ex.Message).Item1;
            ShowToast(StatusMessage, ToastKind.Error);
            SelectedResultTab = 1;
            RaiseExecutionFailed(StatusMessage, null, null, null);
        }
        finally
        {
            IsExecuting = false;
            _cts = null;
        }
    }

    /// <summary>CREATE 문의 대상 객체에 대한 컴파일 오류를 ALL_ERRORS에서 읽어 온다.</summary>
    private async Task CheckAndLoadPlsqlErrorsAsync(string sql)
    {
        try
        {
            // Without a CREATE target there is no object to look up, so the error list is cleared.
            var match = _createObjRegex.Match(sql);
            if (!match.Success)
            {
                PlsqlErrors.Clear();
                HasPlsqlErrors = false;
                return;
            }
            // Uppercased to match dictionary names. For "hr.pkg_a", the owner is HR and the name
            // is PKG_A; without a dot the query uses OWNER = USER.
            var fullName = match.Groups[1].Value.ToUpperInvariant();
            string? owner = null;
            var objectName = fullName;
            int dot = fullName.IndexOf('.');
            if (dot > 0)
            {
                owner = fullName[..dot];
                objectName = fullName[(dot + 1)..];
            }

            // Values are passed as bind parameters, so only fixed column names are concatenated
            // into the query.
            var conditions = new List<string> { owner is not null ? "OWNER = :owner" : "OWNER = USER" };
            if (!string.IsNullOrEmpty(objectName))
                conditions.Add("NAME = :objName");
            var query = "SELECT LINE, POSITION, TEXT, ATTRIBUTE FROM ALL_ERRORS WHERE "
                        + string.Join(" AND ", conditions) + " ORDER BY SEQUENCE";

            var parameters = new Dictionary<string, object>();
            if (owner is not null)
                parameters["owner"] = owner;
            if (!string.IsNullOrEmpty(objectName))
                parameters["objName"] = objectName;

            // Not cancellable: it uses CancellationToken.None, not _cts.
            var result = await _session.ExecuteAsync(query, parameters, CancellationToken.None);
            PlsqlErrors.Clear();
            if (result.IsSuccess && result.Data is not null)
            {
                foreach (DataRow row in result.Data.Rows)
                {
                    // LINE and POSITION are converted to int. A null TEXT becomes an empty string,
                    // and a null ATTRIBUTE becomes "ERROR".
                    PlsqlErrors.Add(new PlsqlErrorItem(
                        Convert.ToInt32(row["LINE"]),
                        Convert.ToInt32(row["POSITION"]),
                        row["TEXT"]?.ToString() ?? "",
                        row["ATTRIBUTE"]?.ToString() ?? "ERROR"));
                }
            }
            HasPlsqlErrors = PlsqlErrors.Count > 0;
        }
        catch
        {
            HasPlsqlErrors = false;
        }
    }

    /// <summary>
    /// Immediate analysis of the current text, without the debounce used in OnSqlTextChanged.
    /// </summary>
    public void RefreshPlsqlStructure()
    {
        PlsqlStructure = PlsqlStructureAnalyzer.Analyze(SqlText);
    }

    [RelayCommand]
    private Task ExplainPlanAsync() => ExplainPlanCoreAsync(null, null);

    [RelayCommand(CanExecute = nameof(CanExplainCard))]
    private Task ExplainCardAsync(MultiSqlResult? card)
        => card is not null ? ExplainPlanCoreAsync(card.Sql, card.Index) : Task.CompletedTask;

    /// <summary>
    /// Enables the card Explain command only for cards that report CanExplain.
    /// </summary>
    private static bool CanExplainCard(MultiSqlResult? card) => card?.CanExplain ?? false;

    /// <summary>
    /// Shared by the toolbar and the card Explain commands. A card passes its own SQL and index;
    /// the toolbar uses the current target.
    /// </summary>
    private async Task ExplainPlanCoreAsync(string? sqlOverride, int? cardIndex)
    {
        if (IsExecuting) return;

        // Without an override, the first split statement is used, or the whole target when
        // splitting yields nothing.
        var sql = sqlOverride ?? SplitForExecution(GetSelectedOrFullSql()).FirstOrDefault() ?? GetSelectedOrFullSql();
        if (string.IsNullOrWhiteSpace(sql)) return;

        PlanSourceLabel = cardIndex is int index
            ? L.F("Plan_SourceCard", "{0}번째 문장의 실행계획", index)
            : string.Empty;

        // Procedural blocks are refused before IsExecuting is set, so no plan request is sent.
        if (StartsProceduralBlock(sql))
        {
            StatusMessage = L.T("Status_Exec_PlanNotForPlsql", "PL/SQL 블록은 실행계획을 뜰 수 없어요. SQL 문을 골라 주세요.");
            ShowToast(StatusMessage, ToastKind.Warning);
            SelectedResultTab = 1;
            return;
        }

        IsExecuting = true;
        StatusMessage = L.T("Status_Exec_PlanRunning", "실행계획 분석 중...");
        _cts = new CancellationTokenSource();
        try
        {
            // Static hints and the relational-algebra views are filled before the plan request.
            // The optimizer then runs again with the parsed plan tree, replacing the hints.
            RunOptimizer(sql, null);
            SelectedResultTab = 2;
            RelationalAlgebra = _raService.Convert(sql);
            RelationalAlgebraLatex = _raService.ConvertToLatex(sql);
            BuildRelationalAlgebraMinimal(sql);

            var plan = await _session.GetExecutionPlanAsync(sql, _cts.Token);
            ExecutionPlan = plan;
            var planTree = _planAnalyzer.Parse(plan);
            // A successful request that returns zero plan rows gets its own message pointing at
            // privileges or PLAN_TABLE.
            bool planEmpty = plan.Rows.Count == 0;
            var optimized = RunOptimizer(sql, planTree);
            SelectedResultTab = 3;
            StatusMessage = planEmpty
                ? L.T("Status_Exec_PlanEmpty", "실행계획 조회는 됐는데 돌아온 줄이 0개예요 — 권한이나 PLAN_TABLE 을 확인해 보세요.")
                : L.F("Status_Exec_PlanDone", "실행계획 조회 완료 — {0}", HintStatus(optimized));
        }
        catch (Exception ex)
        {
            SelectedResultTab = 3;
            StatusMessage = L.F("Status_Exec_PlanError", "실행계획 오류: {0}", ex.Message);
        }
        finally
        {
            IsExecuting = false;
            _cts = null;
        }
    }

    /// <summary>
    /// Remembers the SQL so a later RaStrength change can rebuild the view. The minimal form stays
    /// empty when the analyzer finds none.
    /// </summary>
    public void BuildRelationalAlgebraMinimal(string? sql)
    {
        _lastRaSql = sql ?? string.Empty;
        var result = RaMinimalAnalyzer.Analyze(_lastRaSql, RaStrength);
        RelationalAlgebraMinimal = result.HasMinimal ? RaNotationRenderer.Prettify(result.MinimalRa, 60) : string.Empty;
        RelationalAlgebraMinimalSql = result.MinimalSql;

        // The status lines are the localized status followed by one bullet per analyzer note.
        var statusLines = new List<string> { L.T(result.StatusKey, result.StatusMessage) };
        foreach (var note in result.Notes)
            statusLines.Add("• " + L.T(note.ResourceKey, note.Text));
        RaStatusText = string.Join(Environment.NewLine, statusLines);

        // Both rule texts stay empty when no rule applied. Otherwise the first lists rule labels,
        // and the second gives one "why" line per rule with its benefit and source.
        RaAppliedRulesText = result.AppliedRules.Count == 0
            ? string.Empty
            : L.T("Ra_AppliedRules", "적용한 규칙") + ": "
              + string.Join(" · ", result.AppliedRules.Select(rule => L.T(rule.ResourceKey, rule.Label)));
        RaWhyText = result.AppliedRules.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, result.AppliedRules.Select(rule =>
                $"↳ {L.T(rule.ResourceKey, rule.Label)} — {L.T(rule.BenefitKey, rule.Benefit)}  [{rule.Source}]"));
    }

    [RelayCommand]
    private void AnalyzeOnly()
    {
        var sql = GetSelectedOrFullSql();
        if (string.IsNullOrWhiteSpace(sql)) return;

        var result = RunOptimizer(sql, null);
        SelectedResultTab = 3;
        StatusMessage = L.F("Status_Exec_AnalyzeDone", "정적 분석 완료 — {0}", HintStatus(result));
    }

    /// <summary>
    /// Replaces the bound hint collection in place, so bindings to OptimizationHints stay attached.
    /// </summary>
    private OptimizerResult RunOptimizer(string sql, ExecutionPlanTree? plan)
    {
        var result = _optimizer.Run(sql, plan);
        OptimizationHints.Clear();
        foreach (var hint in result.Hints)
            OptimizationHints.Add(hint);
        return result;
    }

    /// <summary>
    /// A clean result reports no suggestions. A truncated one reports the shown, hidden and total
    /// counts; otherwise it reports the hint count.
    /// </summary>
    private static string HintStatus(OptimizerResult r)
    {
        if (r.IsClean)
            return L.T("Status_Exec_HintClean", "점검 완료 — 개선 제안 없음");

        return r.Truncated
            ? L.F("Status_Exec_HintTruncated", "최적화 힌트 상위 {0}건 표시 (외 {1}건 더, 총 {2}건)", 20, r.HiddenCount, r.TotalFound)
            : L.F("Status_Exec_HintCount", "최적화 힌트 {0}개", r.Hints.Count);
    }

    /// <summary>
    /// Compares the first statement of the target against BenchmarkImprovedSql on the session
    /// passed in, which may differ from the bound one.
    /// </summary>
    public async Task RunBenchmarkAsync(IOracleSession session)
    {
        if (IsExecuting) return;

        var original = SplitForExecution(GetSelectedOrFullSql()).FirstOrDefault() ?? GetSelectedOrFullSql();
        if (string.IsNullOrWhiteSpace(original))
        {
            BenchmarkResultText = L.T("Win_Query_Bench_NeedOriginalSql", "원본 SQL이 비어 있어요. 편집기에 비교할 SELECT 문을 넣어 주세요.");
            return;
        }
        // Only statements the benchmark service accepts as read-only can be compared.
        if (!SqlBenchmarkService.IsReadOnly(original))
        {
            BenchmarkResultText = L.T("Win_Query_Bench_ReadOnlyOnly", "성능비교는 SELECT 문에만 쓸 수 있어요. 편집기에서 SELECT 문을 골라 주세요.");
            StatusMessage = BenchmarkResultText;
            ShowToast(StatusMessage, ToastKind.Warning);
            return;
        }

        var improved = string.IsNullOrWhiteSpace(BenchmarkImprovedSql) ? original : BenchmarkImprovedSql.Trim();
        IsExecuting = true;
        StatusMessage = L.T("Win_Query_Bench_Running", "성능 비교 실행 중...");
        SelectedResultTab = 3;
        _cts = new CancellationTokenSource();
        try
        {
            var comparison = await _benchmark.CompareAsync(session, original, improved, new BenchmarkOptions(), _cts.Token);
            BenchmarkResultText = QueryBenchmarkReport.FormatComparison(comparison);
            StatusMessage = L.T("Win_Query_Bench_Done", "성능 비교 완료");
        }
        catch (OperationCanceledException)
        {
            BenchmarkResultText = L.T("Win_Query_Bench_Canceled", "성능 비교가 취소됐어요.");
            StatusMessage = L.T("Win_Query_Bench_CanceledStatus", "성능 비교 취소됨");
        }
        catch (Exception ex)
        {
            BenchmarkResultText = L.F("Win_Query_Bench_Error", "성능 비교 오류: {0}", ex.Message);
            StatusMessage = L.T("Win_Query_Bench_ErrorStatus", "성능 비교 오류");
        }
        finally
        {
            IsExecuting = false;
            _cts = null;
        }
    }

    /// <summary>
    /// Cancels whatever operation owns _cts. When nothing is running, only the status message
    /// changes.
    /// </summary>
    [RelayCommand]
    private void CancelExecution()
    {
        _cts?.Cancel();
        StatusMessage = L.T("Status_Exec_CancelRequested", "취소 요청됨");
    }

    /// <summary>
    /// Runs the given SQL as one statement, with no splitting, no pre-execute hook and no
    /// IsExecuting check, but still applies the row-limit policy.
    /// </summary>
    public Task ExecuteSqlAsync(string sql)
    {
        var dialect = _dialect?.Invoke();
        var decision = IsPLSQL
            ? new RowLimitDecision(sql, false, RowLimitSkipReason.ProceduralBlock)
            : RowLimitPolicy.Apply(sql, RowLimit, dialect, StartsProceduralBlock, DialectSupportsWrapping(dialect));
        _lastRowLimitSkipNotice = ComposeRowLimitSkipNotice(new[] { decision });
        return ExecuteSingleAsync(decision);
    }

    /// <summary>결과표에서 고친 행을 UPDATE로 되돌려 쓴다. (성공 수, 전체 수)를 돌려준다.</summary>
    public async Task<(int Success, int Total)> SaveEditsAsync(string tableName)
    {
        if (ResultData is null) return (0, 0);

        var changes = ResultData.GetChanges(DataRowState.Modified);
        if (changes is null || changes.Rows.Count == 0) return (0, 0);

        int success = 0;
        int total = changes.Rows.Count;
        foreach (DataRow row in changes.Rows)
        {
            var columns = changes.Columns.Cast<DataColumn>().ToList();
            var parameters = new Dictionary<string, object>();
            var setClause = string.Join(", ", columns.Select((c, i) =>
            {
                parameters["s" + i] = BindValue(row[c, DataRowVersion.Current]);
                return c.ColumnName + " = :s" + i;
            }));
            var whereClause = string.Join(" AND ", columns.Select((c, i) =>
            {
                var original = row[c, DataRowVersion.Original];
                // Null originals are matched with IS NULL rather than a bound parameter, because
                // "= NULL" never matches.
                if (original is null || original == DBNull.Value)
                    return c.ColumnName + " IS NULL";
                parameters["w" + i] = BindValue(original);
                return c.ColumnName + " = :w" + i;
            }));

            var result = await _session.ExecuteAsync($"UPDATE {tableName} SET {setClause} WHERE {whereClause}", parameters, CancellationToken.None);
            // A row counts as saved only if the UPDATE succeeded and touched at least one row.
            if (result.IsSuccess && result.AffectedRows > 0) success++;
        }

        // Changes are accepted only when every row saved. Otherwise all edits stay pending,
        // including the saved ones.
        if (success == total)
            ResultData.AcceptChanges();
        return (success, total);
    }

    /// <summary>
    /// Converts values for binding: null becomes DBNull.Value and bool becomes 1 or 0; anything
    /// else passes through unchanged.
    /// </summary>
    private static object BindValue(object? val) => val switch
    {
        null => DBNull.Value,
        bool b => b ? 1 : 0,
        _ => val,
    };

    private string GetSelectedOrFullSql() => CurrentExecutionTarget().Sql;

    /// <summary>
    /// In PL/SQL tabs, each change cancels the previous pending analysis and waits 400 ms. Only the
    /// last change in a burst of typing reaches the analyzer, using the text captured at that
    /// change.
    /// </summary>
    partial void OnSqlTextChanged(string value)
    {
        IsDirty = value != _savedSqlText;
        if (!IsPLSQL) return;

        _structureCts?.Cancel();
        _structureCts = new CancellationTokenSource();
        var token = _structureCts.Token;
        Task.Delay(400, token).ContinueWith(_ =>
        {
            if (token.IsCancellationRequested) return;
            // The continuation runs on the thread pool, so the collection is assigned on the UI
            // dispatcher. The token is checked again in case a newer change arrived in the
            // meantime.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!token.IsCancellationRequested)
                    PlsqlStructure = PlsqlStructureAnalyzer.Analyze(value);
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// These handlers raise change notices for the computed properties that depend on ResultData,
    /// ExecutionTimeMs and IsResultTruncated.
    /// </summary>
    partial void OnResultDataChanged(DataTable? value) => OnPropertyChanged(nameof(HasResultRows));

    partial void OnExecutionTimeMsChanged(long value) => OnPropertyChanged(nameof(HasExecutionTime));

    partial void OnIsResultTruncatedChanged(bool value) => OnPropertyChanged(nameof(IsTotalRowCountKnown));

    /// <summary>
    /// Rebuilds only when some SQL was analysed before.
    /// </summary>
    partial void OnRaStrengthChanged(RaStrength value)
    {
        if (!string.IsNullOrWhiteSpace(_lastRaSql))
            BuildRelationalAlgebraMinimal(_lastRaSql);
    }

    /// <summary>
    /// Leaving edit mode rejects all pending grid changes, so unsaved edits are lost.
    /// </summary>
    partial void OnIsEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsReadOnly));
        if (!value)
            ResultData?.RejectChanges();
    }

    /// <summary>토스트 배색 분류 — 메시지 내용을 파싱하지 않도록 호출 지점에서 명시한다.</summary>
    public enum ToastKind
    {
        None = 0,
        Success = 1,
        Error = 2,
        Warning = 3,
    }
}
