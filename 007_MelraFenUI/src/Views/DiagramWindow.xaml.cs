/*
 * Shows one analysis result at a time in a tabbed window: a tuning-recommendation list, a diagram
 * tab that builds Mermaid or PlantUML source and renders it in a WebView2, and a mini-spec report
 * tab that previews, exports to HTML or PDF, and prints. ShowDiagramAsync is the entry point; it
 * pushes the previous result onto a back stack, rebuilds the DiagramSourceBuilder from the
 * analysis context, refills the combos and the tuning list, then calls RenderPlantUmlAsync. A
 * WebView on a hidden tab is not drawn into; the _plantUmlNeedsRender and _miniSpecNeedsRender
 * flags hold that work until DiagramTabs_SelectionChanged runs it when the tab is opened.
 * Programmatic fills are fenced by _suppressComboEvents and _suppressSourceEvents so they do not
 * start renders. The window only raises events for object navigation and re-selection, and the
 * host decides what to open or re-analyze.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MelraFen.Diagrams;
using MelraFen.Diagrams.Activity;
using MelraFen.Diagrams.ColumnIo;
using MelraFen.Diagrams.Export;
using MelraFen.Diagrams.MiniSpec;
using MelraFen.Diagrams.State;
using MelraFen.UI.Helpers;
using MelraFen.UI.Settings;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>
/// 다이어그램 뷰어 — 분석 결과에서 파생된 그림을 보여 준다.
/// 자체 WebView2 Mermaid에서 바로 그리고, 편집한 PlantUML 소스는 로컬 plantuml.jar 로 변환한다(별도 Mermaid→PlantUML 텍스트 변환 없음).
/// 노드/참여자를 더블클릭하면 오브젝트 탐색으로 이동한다.
/// </summary>
public partial class DiagramWindow : Window
{
    /// <summary>노드 더블클릭 → 해당 오브젝트/메서드로 이동.</summary>
    public event Action<string, string>? NavigateRequested;


    /// <summary>튜닝 탭의 [오브젝트 고르기…] — 이 창은 어느 브라우저도 모른다. 연결부가 SelectObjectDialog 를 다시 열어 다시 분석한다.</summary>
    public event Action? PickObjectsRequested;
    /// <summary>
    /// Raised by the empty-panel button. As with PickObjectsRequested, the host handles it, and
    /// this window does no work of its own for it.
    /// </summary>
    public event Action? WholeSchemaRequested;
    /// <summary>
    /// Raised by the tuning tab's re-analyze button, which ShowTuning enables only when a non-blank
    /// object label was passed.
    /// </summary>
    public event Action? ReanalyzeRequested;


    /// <summary>
    /// Back/forward history. _current is the result on screen, and ShowDiagramAsync pushes the
    /// outgoing _current here unless _isHistoryNav says the call came from Back or Forward.
    /// Example: after showing A, B and C the back stack holds B on top of A; pressing Back moves C
    /// to _fwdStack and shows B, leaving only A behind it.
    /// </summary>
    private readonly Stack<HistoryEntry> _backStack = new();
    private HistoryEntry? _current;
    private readonly Stack<HistoryEntry> _fwdStack = new();
    /// <summary>
    /// Set by BtnBack_Click and BtnForward_Click just before they call ShowDiagramAsync, so that
    /// call neither pushes onto the back stack nor clears the forward stack. ShowDiagramAsync
    /// resets it right after reading it.
    /// </summary>
    private bool _isHistoryNav;
    /// <summary>
    /// A virtual host mapping only needs registering once per CoreWebView2, so these flags keep
    /// EnsurePlantUmlWebAsync and RenderMiniSpecAsync from registering again on every render.
    /// </summary>
    private bool _plantUmlVhostSet;
    private bool _miniSpecVhostSet;   // WebView2 CoreWebView2 초기화 캐싱
    /// <summary>
    /// Set for each new result. The interactive path of RenderMiniSpecAsync clears it only when the
    /// mini-spec tab is selected, and the legacy path always clears it, so a render done while the
    /// tab is hidden is repeated when the tab is opened.
    /// </summary>
    private bool _miniSpecNeedsRender;
    /// <summary>
    /// Extra status note from the last RenderPlantUmlAsync, such as the no-PlantUML-dialect notice.
    /// It is kept so the deferred ApplyRenderAsync on tab switch shows the same note.
    /// </summary>
    private string _pendingRenderNote = "";
    /// <summary>
    /// True when the diagram source was built while the diagram tab was hidden.
    /// DiagramTabs_SelectionChanged clears it and then renders, or shows the unavailable reason, on
    /// the next visit.
    /// </summary>
    private bool _plantUmlNeedsRender;

    // ── 튜닝 추천 탭 ──
    private readonly ObservableCollection<DiagramTuningRow> _tuningRows = new();
    /// <summary>
    /// Guards the combo and check handlers while code fills or resets items. Clearing Items and
    /// setting SelectedIndex raise SelectionChanged, which would otherwise start a render in the
    /// middle of a fill.
    /// </summary>
    private bool _suppressComboEvents;
    /// <summary>
    /// Loaded can be raised more than once, so this keeps the one-time setup in Window_Loaded from
    /// running again.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Null when the current result has no DiagramAnalysisContext. The view list, state columns and
    /// mini-spec export then fall back to the graph-only legacy behaviour.
    /// </summary>
    private DiagramSourceBuilder? _builder;
    /// <summary>
    /// The last built view. Its Graph feeds the node list and the double-click lookup, and its
    /// Available and Reason drive the deferred render on tab switch.
    /// </summary>
    private DiagramView? _view;
    /// <summary>
    /// One renderer is kept for the window's lifetime. BuildLocalJarTarget overwrites its jar and
    /// Java paths from the settings on each render, and the online-render checkbox toggles
    /// AllowOnline on this same instance.
    /// </summary>
    private readonly PlantUmlRenderer _renderer = new PlantUmlRenderer(null, null);
    /// <summary>
    /// _plantUmlSource is the text that is rendered, copied and saved, and it follows user edits.
    /// _pristineSource is the builder's output for the current view and only changes when
    /// RenderPlantUmlAsync rebuilds, so Revert can restore it.
    /// </summary>
    private string _plantUmlSource = string.Empty;
    private string _pristineSource = string.Empty;
    private DiagramLabels _labels = new DiagramLabels();
    /// <summary>
    /// True while SetSourceText writes the box. PlantUmlSourceBox_TextChanged then ignores the
    /// change instead of treating it as an edit and scheduling a debounced render.
    /// </summary>
    private bool _suppressSourceEvents;
    /// <summary>
    /// Created on the first edit made with auto-render on; see CreateDebounceTimer.
    /// </summary>
    private DispatcherTimer? _debounce;
    /// <summary>
    /// _shellReady means the bundled Mermaid shell page has finished loading and window.__render
    /// can be called. Before each navigation, _shellExpected records whether the page being loaded
    /// is that shell, and the NavigationCompleted handler copies it into _shellReady, so a guide
    /// message page never counts as ready.
    /// </summary>
    private bool _shellReady;
    /// <summary>
    /// The NavigationCompleted and WebResourceRequested handlers are attached only once; attaching
    /// them on every render would stack duplicate handlers.
    /// </summary>
    private bool _shellHandlerHooked;
    private bool _shellExpected;
    /// <summary>
    /// Hosts whose requests the WebResourceRequested handler answered with 403. Duplicates are kept
    /// so BlockedNote can report a request count, and the list is cleared for each new result.
    /// </summary>
    private readonly List<string> _blockedHosts = new();

    // ── 미니 스펙 보기 설정 ──
    private MiniSpecFigureScale _figScale = MiniSpecFigureScale.NaturalOnScreen;
    // The print path can leave the preview built with a switched scale; the next print rebuilds it.
    private bool _previewScaleSwitched;
    /// <summary>
    /// Both scales start from these defaults and are then replaced by RestoreMiniSpecPreferences in
    /// the constructor. The size and font handlers write them back through MiniSpecSettings.Save.
    /// </summary>
    private MiniSpecFontScale _fontScale = MiniSpecFontScale.Normal;

    /// <summary>
    /// Strips the JSON quotes from the string that ExecuteScriptAsync returns for
    /// CountShrunkScript, so a result of "3" parses as 3.
    /// </summary>
    private const char JsonQuote = '"';

    // A4 본문 영역(178mm × 180mm)을 96dpi 픽셀로 바꾼 값
    private const double PageContentWidthPx = 178 * 96 / 25.4;
    /// <summary>
    /// Worked values: 178 × 96 / 25.4 ≈ 672.8 px wide and 180 × 96 / 25.4 ≈ 680.3 px high. A figure
    /// whose natural SVG size exceeds either one does not fit the page for FigureWarnings and
    /// FigureSizeNotes, and CountShrunkScript repeats the same formula inside the page.
    /// </summary>
    private const double PageContentHeightPx = 180 * 96 / 25.4;

    /// <summary>미리보기에서 종이 본문보다 커서 줄어드는 그림 수를 센다.</summary>
    private const string CountShrunkScript = "\n(function(){\n  var W=178*96/25.4, H=180*96/25.4, n=0;\n  document.querySelectorAll('figure.ms-fig svg').forEach(function(s){\n    var vb=(s.getAttribute('viewBox')||'').split(/[ ,]+/);\n    var w=parseFloat(vb[2]), h=parseFloat(vb[3]);\n    if(!(w>0)||!(h>0)) return;\n    if(w>W||h>H) n++;\n  });\n  return String(n);\n})()";

    public DiagramWindow()
    {
        InitializeComponent();
        Loaded += Window_Loaded;
        // The list is bound to the observable collection once. ShowTuning later clears and refills
        // that same collection instead of replacing ItemsSource.
        TuningList.ItemsSource = _tuningRows;
        // Runs after InitializeComponent so the controls exist. The change handlers it triggers
        // return early because IsLoaded is still false, so restoring the settings neither saves
        // them again nor renders.
        RestoreMiniSpecPreferences();
    }


    /// <summary>
    /// 창이 로드되기 전에 ShowDiagramAsync 가 불려도 Loaded 를 기다렸다가 그리도록 한다.
    /// </summary>
    private readonly TaskCompletionSource _loadedTcs = new();
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Completes the task that ShowDiagramAsync awaits. TrySetResult makes a repeated Loaded
        // harmless, and it runs before the _initialized check so the gate opens in every case.
        _loadedTcs.TrySetResult();
        if (_initialized) return;
        _initialized = true;
        WindowHelper.FitToScreen(this);

        // The labels are created before InitCombos because the swimlane axis names in the lane
        // combo come from them.
        _labels = DiagramLabelFactory.Create();
        InitCombos();

        // Starts the tuning tab in its empty-guide state, so a window shown before any result
        // still explains what to do.
        ShowTuning(null, null, 0, null);
    }

    /// <summary>튜닝 탭의 [오브젝트 고르기…] — 창을 직접 열지 않고 연결부에 맡긴다.</summary>
    private void BtnTuningPick_Click(object sender, RoutedEventArgs e)
    {
        PickObjectsRequested?.Invoke();
    }

    private void BtnEmptyWholeSchema_Click(object sender, RoutedEventArgs e) => WholeSchemaRequested?.Invoke();

    private void BtnTuningReanalyze_Click(object sender, RoutedEventArgs e)
    {
        ReanalyzeRequested?.Invoke();
    }

    private void InitCombos()
    {
        // Suppresses handlers for the whole fill, because each Items.Clear and each SelectedIndex
        // assignment raises SelectionChanged. Each render combo item's Tag carries the
        // DiagramRenderMode that SelectedRenderMode reads, and index 0, the bundled renderer, is
        // the default.
        _suppressComboEvents = true;

        RenderCombo.Items.Clear();
        RenderCombo.Items.Add(new ComboBoxItem { Content = L.T("Win_Diagram_RenderJsBundled", "앱 내장 렌더 (오프라인)"), Tag = DiagramRenderMode.JsBundled });
        RenderCombo.Items.Add(new ComboBoxItem { Content = L.T("Win_Diagram_RenderTextOnly", "소스만 (외부 접속 없음)"), Tag = DiagramRenderMode.SourceOnly });
        RenderCombo.Items.Add(new ComboBoxItem { Content = L.T("Win_Diagram_RenderLocalJar", "로컬 plantuml.jar"), Tag = DiagramRenderMode.LocalJar });
        RenderCombo.SelectedIndex = 0;

        LaneCombo.Items.Clear();
        foreach (var axis in Enum.GetValues<SwimlaneAxis>())
            LaneCombo.Items.Add(new ComboBoxItem { Content = _labels.AxisName(axis), Tag = axis });
        LaneCombo.SelectedIndex = 0;

        SplitCombo.Items.Clear();
        // ApplySplitLayout compares the tags "V" and "H". Anything other than "H", including no
        // selection, gives the side-by-side layout.
        SplitCombo.Items.Add(new ComboBoxItem { Content = L.T("Win_Diagram_SplitVertical", "↕ 좌우 분할"), Tag = "V" });
        SplitCombo.Items.Add(new ComboBoxItem { Content = L.T("Win_Diagram_SplitHorizontal", "↔ 상하 분할"), Tag = "H" });
        SplitCombo.SelectedIndex = 0;

        PngScaleCombo.Items.Clear();
        // BtnSavePng_Click maps these by index, not by text: 0 → 1×, 2 → 4×, anything else → 2×.
        foreach (var s in new[] { "1×", "2×", "4×" }) PngScaleCombo.Items.Add(s);
        PngScaleCombo.SelectedIndex = 1;   // 기본 2배

        _suppressComboEvents = false;
    }

    // ── 표시 ─────────────────────────────────────────────


    /// <summary>컨텍스트가 없는 경로(저장된 다이어그램 열기, 옛 호출부)를 위한 다리 — 상태만 보여 주는 안내 모드.</summary>
    public Task ShowDiagramAsync(DiagramGraph graph, string? miniSpecHtml = null)
        => ShowDiagramAsync(graph, miniSpecHtml, null, null, null, 0, null, null);


    /// <summary>
    /// 다이어그램 뷰어에 컨텍스트까지 전달한다. context 가 null 이면 예전 모드(상태 카드만).
    /// </summary>
    public async Task ShowDiagramAsync(DiagramGraph graph, string? miniSpecHtml, DiagramGraph? callGraph,
        MelraFen.Core.Optimization.PlSql.PlSqlOptimizerResult? tuning, string? objectLabel, int compileErrorCount, string? sourceError, DiagramAnalysisContext? context = null)
    {
        // Callers may invoke this before the window is loaded. Waiting here means the labels and
        // combos set up by Window_Loaded exist before anything is filled.
        await _loadedTcs.Task;

        // A normal call records the outgoing result and drops the forward history, as a browser
        // does. A Back or Forward call skips this because the button handler has already moved the
        // entries.
        if (!_isHistoryNav && _current != null)
        {
            _backStack.Push(_current);
            _fwdStack.Clear();
        }
        _isHistoryNav = false;

        // The entry keeps everything needed to show this result again, so Back and Forward replay
        // it without running the analysis again.
        _current = new HistoryEntry(graph, callGraph, miniSpecHtml, tuning, objectLabel, compileErrorCount, sourceError, context);

        _labels = DiagramLabelFactory.Create();
        // The builder is rebuilt for each result from the context's object, source text, key info
        // and column info. Without a context it stays null and the legacy graph-only paths are
        // used.
        _builder = context == null ? null : new DiagramSourceBuilder(context.Object, context.SourceText, _labels, context.KeyInfos, context.ColumnInfos, context.ColumnInfoFailure);

        TitleText.Text = graph.Title;
        Title = L.F("Win_Diagram_TitleWith", "다이어그램 뷰어 — {0}", graph.Title);
        NodeCountText.Text = L.F("Win_Diagram_NodeEdgeCount", "노드 {0} / 엣지 {1}", graph.Nodes.Count, graph.Edges.Count);
        StatusText.Text = L.T("Win_Diagram_Rendering", "렌더링 중...");

        // A new result makes the mini-spec preview and the Mermaid shell stale, so both are marked
        // here. The blocked-host list restarts so BlockedNote only reports requests made for this
        // result.
        _miniSpecNeedsRender = true;
        _shellReady = false;
        _blockedHosts.Clear();
        MiniSpecEmptyHint.Visibility = Visibility.Collapsed;
        UpdateNavButtons();
        // The view and state-column combos are filled before RenderPlantUmlAsync, which reads the
        // selected kind and column. ShowTuning refills _tuningRows before that render too, because
        // BuildGraphOptions colours nodes from those rows.
        FillViewCombo();
        FillStateColumnCombo();
        ShowTuning(tuning, objectLabel, compileErrorCount, sourceError);

        // 그림 엔진이 종류별로 "의미가 되는 그림이 만들어졌는지"를 스스로 말해 준다.
        // Available=false 면 소스를 비우고 사유를 보여 준다.
        await RenderPlantUmlAsync();

        // A result with tuning data opens on the tuning tab, otherwise on the diagram tab.
        // Selecting the diagram tab here raises DiagramTabs_SelectionChanged, which draws the
        // render deferred above if the tab was hidden while it was built.
        DiagramTabs.SelectedItem = tuning != null ? TabTuning : TabPlantUml;
        StatusText.Text = L.T("Win_Diagram_Done", "완료");
    }

    /// <summary>
    /// 튜닝 탭을 채운다. tuning 이 null 이면 빈 상태 안내를 보여 준다 — "추천 없음"처럼 보이면 실패가 정상과 구분이 안 된다.
    /// </summary>
    private void ShowTuning(MelraFen.Core.Optimization.PlSql.PlSqlOptimizerResult? tuning, string? objectLabel, int compileErrorCount, string? sourceError)
    {
        // Clears the rows and the detail pane first, so a failed or empty result never shows the
        // previous object's recommendations.
        _tuningRows.Clear();
        ClearTuningDetail();

        TuningObjectText.Text = objectLabel ?? string.Empty;

        bool hasObj = !string.IsNullOrWhiteSpace(objectLabel);
        TuningTargetText.Text = hasObj
            ? L.F("Tuning_Target_Label", "분석 대상: {0}", objectLabel)
            : L.T("Tuning_Target_None", "분석 대상: 없음");
        BtnTuningPick.Content = hasObj
            ? L.T("Tuning_Pick_Change", "오브젝트 바꾸기…")
            : L.T("Tuning_Pick_Open", "오브젝트 고르기…");
        BtnTuningReanalyze.IsEnabled = hasObj;

        // The banner does not depend on tuning, so a compile-error warning appears even when there
        // is no recommendation list.
        if (compileErrorCount > 0)
        {
            CompileErrorText.Text = L.F("Win_Diagram_CompileErrorBanner",
                "이 오브젝트는 컴파일 오류가 있습니다({0}건). 분석 결과가 실제 실행 코드와 다를 수 있습니다.",
                compileErrorCount);
            CompileErrorBanner.Visibility = Visibility.Visible;
        }
        else
            CompileErrorBanner.Visibility = Visibility.Collapsed;

        // A null tuning result shows the empty panel. A non-null sourceError switches both the
        // summary and the panel to the unreadable-source wording, so a load failure does not look
        // like nothing has been chosen yet.
        if (tuning == null)
        {
            AnalysisStageText.Text = string.Empty;
            // 소스를 못 읽었으면 "분석할 대상 없음" 으로 보이면 안 된다 — 사용자가 다시 고르러 가게 된다.
            TuningSummaryText.Text = sourceError != null
                ? L.F("Win_Diagram_SourceLoadFailed", "소스를 읽지 못했습니다: {0}", sourceError)
                : L.T("Win_Diagram_TuningEmptyGuide", "분석할 프로시저·패키지를 고르세요.");
            TuningEmptyTitle.Text = sourceError != null ? L.T("Tuning_Unreadable", "⛔ 소스를 못 읽었습니다") : L.T("Tuning_Empty_Title", "분석할 대상이 아직 없습니다");
            TuningEmptyBody.Text = sourceError != null ? L.F("Win_Diagram_SourceLoadFailed", "소스를 읽지 못했습니다: {0}", sourceError) : L.T("Tuning_Empty_Body", "프로시저·함수·패키지·트리거를 고르면 튜닝 추천이 여기에 나옵니다.");
            TuningEmptyPanel.Visibility = Visibility.Visible;
            TuningList.Visibility = Visibility.Collapsed;
            return;
        }

        TuningEmptyPanel.Visibility = Visibility.Collapsed;
        TuningList.Visibility = Visibility.Visible;

        var ok = L.T("Win_Diagram_StageOk", "정상");
        var fail = L.T("Win_Diagram_StageFail", "분석 불가");
        AnalysisStageText.Text = L.F("Win_Diagram_AnalysisStages",
            "분석 단계 — 제어흐름 {0} · 데이터흐름 {1} · 호출그래프 {2}",
            tuning.CfgOk ? ok : fail, tuning.DataFlowOk ? ok : fail, tuning.CallGraphOk ? ok : fail);

        foreach (var rec in tuning.Recommendations)
            _tuningRows.Add(new DiagramTuningRow(rec));

        // The summary takes one of three forms: clean (nothing found, with the number of rules
        // checked), truncated (shown, hidden and total counts), or a plain found count. Skipped
        // rules are added as a second part. Example: 20 shown, 5 hidden, 25 in total and two
        // skipped rules give two parts joined by a vertical bar.
        var parts = new List<string>();
        if (tuning.IsClean)
            parts.Add(L.F("Win_Diagram_TuningClean", "규칙 {0}개를 검사했고 걸린 것이 없습니다.", tuning.RulesEvaluated));
        else if (tuning.Truncated)
            parts.Add(L.F("Win_Diagram_TuningTruncated", "상위 {0}건 표시 (외 {1}건 더, 총 {2}건)", tuning.Recommendations.Count, tuning.HiddenCount, tuning.TotalFound));
        else
            parts.Add(L.F("Win_Diagram_TuningFound", "추천 {0}건 — 규칙 {1}개를 검사했습니다", tuning.TotalFound, tuning.RulesEvaluated));
        if (tuning.SkippedRuleIds.Count > 0)
            parts.Add(L.F("Win_Diagram_SkippedRules", "분석 단계가 안 돼서 검사하지 못한 규칙 {0}개: {1}", tuning.SkippedRuleIds.Count, string.Join(", ", tuning.SkippedRuleIds)));
        TuningSummaryText.Text = string.Join("  |  ", parts);

        // Selecting the first row makes TuningList_SelectionChanged fill the detail pane at once.
        if (_tuningRows.Count > 0) TuningList.SelectedIndex = 0;
    }

    private void TuningList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // No selection, which includes the moment the rows are cleared during a refill, empties
        // the detail pane instead of leaving stale text.
        if (TuningList.SelectedItem is not DiagramTuningRow row)
        {
            ClearTuningDetail();
            return;
        }

        DetailWhyText.Text = row.WhyText;
        DetailDescText.Text = row.DescriptionText;
        DetailEvidenceText.Text = L.T("Win_Diagram_Evidence", "근거") + ": " + row.EvidenceText;

        var slice = row.SliceText;
        // The slice and suggested-code sections are hidden when blank, so each header shows only
        // with content under it.
        bool hasSlice = !string.IsNullOrWhiteSpace(slice);
        DetailSliceHeader.Text = L.T("Win_Diagram_Slice", "관련된 줄만 (후방 슬라이스)");
        DetailSliceHeader.Visibility = hasSlice ? Visibility.Visible : Visibility.Collapsed;
        DetailSliceBox.Text = slice;
        DetailSliceBox.Visibility = hasSlice ? Visibility.Visible : Visibility.Collapsed;

        var suggested = row.SuggestedText;
        bool hasSuggested = !string.IsNullOrWhiteSpace(suggested);
        DetailSuggestedHeader.Text = L.T("Win_Diagram_Suggested", "개선 예시");
        DetailSuggestedPanel.Visibility = hasSuggested ? Visibility.Visible : Visibility.Collapsed;
        DetailSuggestedBox.Text = suggested ?? string.Empty;
        DetailSuggestedBox.Visibility = hasSuggested ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearTuningDetail()
    {
        DetailWhyText.Text = string.Empty;
        DetailDescText.Text = string.Empty;
        DetailEvidenceText.Text = string.Empty;
        DetailSliceHeader.Visibility = Visibility.Collapsed;
        DetailSliceBox.Visibility = Visibility.Collapsed;
        DetailSuggestedPanel.Visibility = Visibility.Collapsed;
        DetailSuggestedBox.Visibility = Visibility.Collapsed;
    }

    private void BtnCopySuggested_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a selected row that has suggested text, so the clipboard is never
        // overwritten with an empty string.
        if (TuningList.SelectedItem is not DiagramTuningRow row || string.IsNullOrWhiteSpace(row.SuggestedText)) return;
        Clipboard.SetText(row.SuggestedText);
        StatusText.Text = L.T("Win_Diagram_Copied", "클립보드에 복사했습니다");
    }

    /// <summary>현재 분석으로 <b>실제로 그림이 있는</b> 종류만 보기 목록을 채운다.</summary>
    private void FillViewCombo()
    {
        // Offers only the kinds the builder can draw with the current options. Index 0 is then
        // selected while events are suppressed, so the caller decides when to render.
        _suppressComboEvents = true;
        ViewCombo.Items.Clear();
        if (_builder != null)
        {
            foreach (var kind in _builder.AvailableKinds(BuildOptions()))
                ViewCombo.Items.Add(new ComboBoxItem { Content = _labels.KindName(kind), Tag = kind });
        }
        else
        {
            // 소스 없이 그래프만 받은 옛 경로 — 그래프가 있는 종류만 허용한다.
            ViewCombo.Items.Add(new ComboBoxItem { Content = _labels.KindTableIo, Tag = DiagramKind.TableIo });
            // In the legacy path the table in/out view is always offered, plus the call graph when
            // the stored entry has one. BuildLegacyView draws both from the stored graphs.
            if (_current?.CallGraph != null)
                ViewCombo.Items.Add(new ComboBoxItem { Content = _labels.KindCallGraph, Tag = DiagramKind.CallGraph });
        }
        ViewCombo.SelectedIndex = 0;
        _suppressComboEvents = false;
    }

    /// <summary>IF 상태값 열의 후보를 채운다 — 절차형이 아니거나 IF 가 없으면 항목이 하나도 없다.</summary>
    private void FillStateColumnCombo()
    {
        _suppressComboEvents = true;
        StateColumnCombo.Items.Clear();
        // Without a builder there are no candidates. An empty combo also keeps the state-column
        // selector hidden in RenderPlantUmlAsync.
        foreach (var c in _builder?.StateCandidates ?? Array.Empty<StateColumnCandidate>())
            StateColumnCombo.Items.Add(new ComboBoxItem { Content = c.Display, Tag = c });
        if (StateColumnCombo.Items.Count > 0) StateColumnCombo.SelectedIndex = 0;
        _suppressComboEvents = false;
    }

    /// <summary>
    /// Returns null when nothing is selected or the Tag has another type. TagValueOf does the same
    /// for value types but returns the given fallback instead.
    /// </summary>
    private static T? TagOf<T>(ComboBox combo) where T : class
        => (combo.SelectedItem as ComboBoxItem)?.Tag as T;

    private static T TagValueOf<T>(ComboBox combo, T fallback) where T : struct
        => (combo.SelectedItem as ComboBoxItem)?.Tag is T value ? value : fallback;

    private DiagramKind SelectedKind() => TagValueOf(ViewCombo, DiagramKind.TableIo);

    private DiagramRenderMode SelectedRenderMode() => TagValueOf(RenderCombo, DiagramRenderMode.JsBundled);

    private DiagramBuildOptions BuildOptions()
    {
        var options = new DiagramBuildOptions
        {
            Dark = IsDarkThemeActive(),
            ClusterThreshold = ClusterCheck.IsChecked == true ? 40 : 0,   // 노드 40개 넘으면 묶기(체크 해제 시 펼친 그대로)
            Axis = TagValueOf(LaneCombo, SwimlaneAxis.Unit),
            StateColumn = TagOf<StateColumnCandidate>(StateColumnCombo),
            GraphOptions = BuildGraphOptions(),
            ColumnIo = BuildColumnIoOptions(),
        };
        // DiagramBuildOptions.Compact receives the fully built options, with the cluster, axis,
        // state-column and column-IO settings already chosen, and its result replaces them.
        return CompactCheck.IsChecked == true ? DiagramBuildOptions.Compact(options) : options;
    }

    private ColumnIoDiagramOptions BuildColumnIoOptions()
    {
        var options = new ColumnIoDiagramOptions
        {
            UnknownOnly = ColIoUnknownOnlyCheck.IsChecked == true,
        };
        // TopN is set only when the selected item carries an int tag. The combo is filled the
        // first time the column IO kind is shown; until then the options keep their own default.
        if (ColIoTopNCombo.SelectedItem is ComboBoxItem { Tag: int topN })
            options.TopN = topN;
        return options;
    }

    private void FillColumnIoCombo()
    {
        // Filled only once, so the user's choice survives re-renders. Tag 0 is shown with the
        // "all" label, and index 1 selects 8.
        if (ColIoTopNCombo.Items.Count > 0) return;
        _suppressComboEvents = true;
        foreach (var n in new[] { 4, 8, 15, 0 })
            ColIoTopNCombo.Items.Add(new ComboBoxItem { Content = n == 0 ? L.T("Diag_ColIo_TopAll", "전체") : n.ToString(), Tag = n });
        ColIoTopNCombo.SelectedIndex = 1;   // 8 — 인터페이스 요약으로 적정
        _suppressComboEvents = false;
    }

    private void ColIoFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressComboEvents) return;
        RenderPlantUmlAsync();
    }

    /// <summary>튜닝 추천이 걸린 노드와 범례를 보기 옵션에 넣는다.</summary>
    private PlantUmlOptions BuildGraphOptions()
    {
        // 읽게(Readable) 기준으로 시작한다.
        var opts = PlantUmlOptions.Readable(IsDarkThemeActive());
        // Uses the same 40-node threshold as BuildOptions, so the legacy emitters and the builder
        // fold at the same size.
        opts.ClusterThreshold = ClusterCheck.IsChecked == true ? 40 : 0;

        // 이 화면의 튜닝 노드(RuleId)를 그림 노드에 빨갛게 칠한다.
        var graph = (_current?.Graph);
        // Nodes are matched by label, not by id. Every node whose label equals a recommendation's
        // member name, ignoring case, is highlighted and labelled with that row's rule id, and
        // when several rows name the same member the last row's rule id wins. Only the main graph
        // is searched, even when the call graph is drawn.
        if (graph != null)
        {
            foreach (var row in _tuningRows)
            {
                foreach (var n in graph.Nodes)
                {
                    if (!n.Label.Equals(row.Source.MemberName, StringComparison.OrdinalIgnoreCase)) continue;
                    opts.TuningNodeIds.Add(n.Id);
                    opts.TuningLabels[n.Id] = row.RuleId;
                }
            }
        }

        // 화살표/그룹 범례 + 면책 — 다이어그램에서 확인 가능한 사실.
        opts.LegendLines.Add(_labels.LegendCycle);
        opts.LegendLines.Add(L.T("Win_Diagram_LegendBundle", "굵은 선 = 묶음 대표 (×개수)"));
        opts.LegendLines.Add(_labels.LegendDynamic);
        opts.LegendLines.Add(L.T("Win_Diagram_LegendTuned", "🔴 = 튜닝 추천이 걸린 노드"));
        opts.LegendLines.Add(L.T("Win_Diagram_LegendHeuristic", "층 안 순서는 barycenter 휴리스틱입니다 — 교차 최소를 보장하지 않습니다"));

        return opts;
    }

    /// <summary>선택한 종류의 그림을 빌드해 소스를 채우고, PlantUML 탭이 보이면 렌더한다.</summary>
    private async Task RenderPlantUmlAsync()
    {
        // Shows only the selectors that apply: the lane axis for swimlanes, the state column for
        // state diagrams that have candidates, and top-N and unknown-only for column IO.
        var kind = SelectedKind();
        var isLane = kind == DiagramKind.Swimlane;
        LaneAxisLabel.Visibility = LaneCombo.Visibility = isLane ? Visibility.Visible : Visibility.Collapsed;
        bool isState = kind == DiagramKind.State && StateColumnCombo.Items.Count > 0;   // 컬럼 고르는 자리는 상태도일 때만
        StateColumnLabel.Visibility = StateColumnCombo.Visibility = isState ? Visibility.Visible : Visibility.Collapsed;
        // 컬럼 입출력 표 전용 조절 — 상위 N·“조건 보강된 것만”은 이 종류에만 보인다.
        bool isColumnIo = kind == DiagramKind.ColumnIo;
        if (isColumnIo) FillColumnIoCombo();
        ColIoTopNLabel.Visibility = ColIoTopNCombo.Visibility = ColIoUnknownOnlyCheck.Visibility = isColumnIo ? Visibility.Visible : Visibility.Collapsed;

        // With a builder the view comes from the analysis context. Without one, BuildLegacyView
        // draws the stored graph, so _view is never null after this line.
        _view = _builder != null
            ? _builder.Build(kind, BuildOptions())
            : BuildLegacyView(kind);
        // The node list is rebuilt from the view's own graph, so the ids behind a double-click
        // match what is drawn. A view without a graph gives an empty list.
        FillNodeList((_view.Graph ?? new DiagramGraph()));   // 읽기 전용 대체 목록(더블클릭)

        ViewLegendText.Text = _view.Legend.Count > 0 ? string.Join("  ·  ", _view.Legend) : string.Empty;

        if (!_view.Available)
        {
            // 이전 선택이 남으면 "사유가 있는데 그림이 있는 것처럼" 보인다 — 비우고 사유만 보여 준다.
            _plantUmlSource = string.Empty;
            _pristineSource = string.Empty;
            SetSourceText(string.Empty);
            PlantUmlStatusText.Text = _view.Title + " — " + _view.Reason;
            if (!IsPlantUmlTabActive())
            {
                // 숨김 탭의 WebView(IsVisible=False)는 컨트롤이 초기화되지 않아 NavigateToString이 실패한다 — 탭을 열 때 렌더한다.
                _plantUmlNeedsRender = true;
                return;
            }
            await ShowMessageInViewAsync(_view.Reason ?? _labels.EmptyGraph);
            return;
        }

        // 출력 방식에 맞는 소스를 쓴다 — 그림 엔진은 같은 그래프에서 Mermaid/PlantUML을 각각 방언대로 내보낸다.
        bool externalWin = SelectedRenderMode() != DiagramRenderMode.JsBundled;
        string extraNote = string.Empty;
        string source;
        if (externalWin && !string.IsNullOrWhiteSpace(_view.PlantUmlSource))
        {
            source = _view.PlantUmlSource;
        }
        else if (externalWin)
        {
            // PlantUML 방언이 없는 종류는 Mermaid 소스를 보여 준다.
            source = _view.MermaidSource;
            extraNote = L.T("Win_Diagram_NoPlantUmlForKind", "이 종류는 PlantUML 로 내보낼 수 없어 Mermaid 소스를 보여줍니다");
        }
        else
        {
            source = _view.MermaidSource;   // 앱 내장 렌더는 Mermaid
        }
        // Both copies come from the fresh build, which discards any unsaved edits in the source
        // box.
        _plantUmlSource = source;
        _pristineSource = source;
        SetSourceText(source);

        _pendingRenderNote = extraNote;   // 숨김 탭에서는 자동으로 그리지 않는다 — WebView 컨트롤이 초기화되지 않으면 NavigateToString 이 실패한다.
        UpdateLossBand();
        // A hidden WebView cannot be navigated, so the build is kept and drawing is left to
        // DiagramTabs_SelectionChanged. The status line still shows the view's title and note.
        if (!IsPlantUmlTabActive())
        {
            _plantUmlNeedsRender = true;
            PlantUmlStatusText.Text = _view.Title + " · " + _view.StatusNote;
            return;
        }
        _plantUmlNeedsRender = false;
        await ApplyRenderAsync(extraNote);
    }

    private bool IsPlantUmlTabActive() => DiagramTabs.SelectedItem == TabPlantUml;

    /// <summary>그림에 안 나온 내용이 있으면 경고 띠를 보여 준다.</summary>
    private void UpdateLossBand()
    {
        // The band needs both the missing-content flag and at least one warning. The first warning
        // becomes the title, and the others, one per line, the detail.
        var has = _view?.HasMissingContent == true && (_view.Warnings?.Count ?? 0) > 0;
        LossWarnBand.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (!has) { LossWarnTitle.Text = string.Empty; LossWarnDetail.Text = string.Empty; return; }
        LossWarnTitle.Text = "⚠ " + _view!.Warnings![0];
        LossWarnDetail.Text = string.Join("\n", _view.Warnings!.Skip(1));
    }

    /// <summary>그림에 안 나온 내용이 있는데 저장하려는 것을 물어 본다 — 취소하면 저장을 거른다.</summary>
    private bool ConfirmSaveWhenIncomplete()
    {
        // Views without missing content are saved without asking. The prompt defaults to Cancel,
        // so pressing Enter skips the save; the warnings after the first are appended to the
        // question.
        if (_view?.HasMissingContent != true) return true;
        var why = L.T("Diag_Warn_SaveIncomplete", "이 그림에는 안 나온 내용이 있습니다. 그대로 저장할까요?");
        if (_view.Warnings?.Count > 0) why += "\n\n" + string.Join("\n", _view.Warnings.Skip(1));
        return MessageBox.Show(this, why, Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }


    /// <summary>
    /// 컨텍스트가 없는 경로(예: 저장된 다이어그램/그래프만 받는 옛 호출부)를 위한 보기 — 받은 그래프만 그린다.
    /// </summary>
    private DiagramView BuildLegacyView(DiagramKind kind)
    {
        // The stored call graph is used only when that kind is selected and the entry has one.
        // Every other case falls back to the main graph, or to an empty graph when there is no
        // entry.
        var graph = (kind == DiagramKind.CallGraph && _current?.CallGraph != null)
            ? _current.CallGraph
            : _current?.Graph ?? new DiagramGraph();

        // An empty graph gives an unavailable view with the empty-graph reason, which
        // RenderPlantUmlAsync shows in place of a picture.
        if (graph.Nodes.Count == 0)
            return new DiagramView { Kind = kind, Title = _labels.KindName(kind), Available = false, Reason = _labels.EmptyGraph };

        // Both dialects are emitted from the same options under the graph's own title. The status
        // note is taken from the Mermaid result: when ClusterCount is above 0 it reports how many
        // nodes were folded into how many groups, otherwise the node count with no folding.
        var opts = BuildGraphOptions();
        opts.TitleOverride = graph.Title;
        var mer = new MermaidEmitter().Emit(graph, opts);
        var plantUmlResult = new PlantUmlEmitter().Emit(graph, opts);

        return new DiagramView
        {
            Kind = kind,
            Title = _labels.KindName(kind),
            Available = true,
            MermaidSource = mer.Source,
            PlantUmlSource = plantUmlResult.Source,
            Graph = graph,
            StatusNote = mer.ClusterCount > 0 ? L.F("Win_Diagram_ClusterFolded", "노드 {0}개를 {1}묶음으로 접었습니다", mer.ClusteredNodeCount, mer.ClusterCount) : L.F("Win_Diagram_ClusterNone", "노드 {0}개 — 접지 않았습니다", mer.NodeCount),
            NodeCount = mer.NodeCount,
            EdgeCount = mer.EdgeCount,
        };
    }

    /// <summary>소스 텍스트박스의 내용을 바꾸되, TextChanged 가 이것을 사용자 편집으로 받지 않게 막는다.</summary>
    private void SetSourceText(string text)
    {
        _suppressSourceEvents = true;
        PlantUmlSourceBox.Text = text;
        _suppressSourceEvents = false;
    }

    // ── 노드 목록 (더블클릭 → NavigateToObject) ──
    private readonly List<string> _nodeIds = new();

    private void FillNodeList(DiagramGraph graph)
    {
        // NodeList items and _nodeIds are filled together, so list index i maps to node id i;
        // NodeList_MouseDoubleClick relies on this.
        NodeList.Items.Clear();
        _nodeIds.Clear();
        foreach (var n in graph.Nodes)
        {
            // Table and dynamic-SQL node types get a short suffix, and line breaks in labels are
            // flattened so each node stays on one list row.
            var typeTag = n.Type switch
            {
                "table-in" => " (IN)",
                "table-out" => " (OUT)",
                "dynamic-unknown" => " (?)",
                _ => "",
            };
            NodeList.Items.Add(n.Label.Replace("\r", " ").Replace("\n", " ") + typeTag);
            _nodeIds.Add(n.Id);
        }
    }

    // ── 대표 렌더 경로 ──
    private async Task ApplyRenderAsync(string extraNote = "")
    {
        // The status starts from the view's title and note, and the caller's extra note is
        // appended after a bar.
        var mode = SelectedRenderMode();
        string status = _view == null ? string.Empty : _view.Title + " · " + _view.StatusNote;
        if (!string.IsNullOrEmpty(extraNote)) status += "  |  " + extraNote;

        // Source-only mode collapses the picture pane and never touches the WebView, so nothing is
        // loaded or requested.
        if (mode == DiagramRenderMode.SourceOnly)
        {
            ShowRenderPane(false);
            PlantUmlStatusText.Text = status + "  |  " + L.T("Win_Diagram_RenderTextOnlyNote", "소스만 표시 — 외부 접속 없음");
            return;
        }

        ShowRenderPane(true);

        // 외부 도구 경로는 Mermaid 소스를 PlantUML 텍스트로 바꾸지 않는다 — PlantUML 텍스트를 로컬 plantuml.jar 로 그린다.
        IDiagramRenderTarget target = mode == DiagramRenderMode.LocalJar
            ? BuildLocalJarTarget()
            : new MermaidJsTarget(null, null);
        // The target decides whether an image can be shown. Its plan carries either HTML for the
        // WebView or a reason code that ReasonText turns into status text.
        var plan = await target.PrepareAsync(_plantUmlSource, IsDarkThemeActive(), _labels);   // 이 창의 다크 테마를 따른다 — 엔진을 다시 부르지 않는다.

        if (plan.CanShowImage)
        {
            // Only the bundled Mermaid page is navigated as the expected shell, so only it can set
            // _shellReady and allow in-place re-renders through window.__render. A local-jar page
            // is navigated without that wait.
            await NavigateShellAsync(plan.Html!, fromLocal: mode == DiagramRenderMode.JsBundled);
            PlantUmlStatusText.Text = status + "  |  " + ReasonText(plan) + BlockedNote();
            return;
        }

        // A missing, unconfigured or unacknowledged external tool is a settings state rather than
        // a render failure, so the pane is folded away. Other failures keep the pane and show the
        // reason inside it.
        if (plan.Reason is DiagramRenderReason.ExternalToolNotConfigured or DiagramRenderReason.ExternalToolMissing or DiagramRenderReason.LicenseNotAcknowledged)
        {
            // 외부 도구가 지정·동의되지 않은 경우 — 그림 칸을 접고 사유만 보여 준다.
            ShowRenderPane(false);
            PlantUmlStatusText.Text = status + "  |  " + ReasonText(plan) + BlockedNote();
            return;
        }

        // 실패(예외/권한/엔진 손상/이미지 손상)·도구 없음은 사유를 보여 주고 안내를 낸다.
        PlantUmlStatusText.Text = status + "  |  " + ReasonText(plan) + BlockedNote();
        await ShowMessageInViewAsync(ReasonText(plan));
    }

    private LocalJarTarget BuildLocalJarTarget()
    {
        // Blank settings become null, so the renderer never gets whitespace as a path. An
        // unrecognized discovery policy is logged, and the log text names StrictExplicit as the
        // fallback.
        var paths = AppSettings.Instance.ExternalTools;
        _renderer.UserJarPath = string.IsNullOrWhiteSpace(paths.PlantUmlJarPath) ? null : paths.PlantUmlJarPath.Trim();
        _renderer.UserJavaPath = string.IsNullOrWhiteSpace(paths.JavaExePath) ? null : paths.JavaExePath.Trim();
        var policy = ExternalToolResolver.ParsePolicy(paths.DiscoveryPolicy, out var recognized);
        if (!recognized) Serilog.Log.Warning("Unknown external tool discovery policy '{Name}'; falling back to StrictExplicit.", paths.DiscoveryPolicy);
        var resolver = new ExternalToolResolver(paths.PlantUmlJarPath, paths.JavaExePath, policy, appDir: AppDomain.CurrentDomain.BaseDirectory);
        return new LocalJarTarget(_renderer, resolver, paths.LicenseAcknowledged);
    }

    /// <summary>
    /// Maps each plan reason to one status sentence. Jar-not-found and Java-not-found share the
    /// same text, and an unhandled reason gets a generic message instead of throwing.
    /// </summary>
    private string ReasonText(DiagramRenderPlan plan) => plan.Reason switch
    {
        DiagramRenderReason.Ok => plan.Mode == DiagramRenderMode.JsBundled
            ? L.T("Win_Diagram_RenderedJs", "앱 내장 렌더 (Mermaid · 오프라인 · 무전송)")
            : L.T("Win_Diagram_PlantUmlLocalRender", "로컬 렌더 (plantuml.jar)"),
        DiagramRenderReason.BundleMissing => L.F("Win_Diagram_BundleMissing", "앱 내장 렌더 파일을 찾지 못했습니다 ({0}). 소스는 그대로 쓸 수 있습니다.", plan.Detail),
        DiagramRenderReason.EmptyGraph => _labels.EmptyGraph,
        DiagramRenderReason.JarNotFound or DiagramRenderReason.JavaNotFound => L.T("Win_Diagram_PlantUmlNoRender", "이미지 렌더 없음 — 로컬 plantuml.jar 를 찾지 못했습니다. 소스를 복사해 쓰세요."),
        DiagramRenderReason.RenderFailed or DiagramRenderReason.JsRenderFailed => L.F("Win_Diagram_PlantUmlRenderFailed", "렌더 실패: {0}", plan.Detail),
        DiagramRenderReason.SourceOnlySelected => L.T("Win_Diagram_RenderTextOnlyNote", "소스만 표시 — 외부 접속 없음"),
        DiagramRenderReason.ExternalToolNotConfigured => L.T("Win_Diagram_ExtToolNotConfigured", "외부 도구가 지정되지 않았습니다 — 옵션 > 외부 도구에서 plantuml.jar 경로를 지정하세요. 소스는 그대로 쓸 수 있습니다.")
            + (string.IsNullOrWhiteSpace(plan.Detail) ? string.Empty : "  |  " + plan.Detail),
        DiagramRenderReason.ExternalToolMissing => L.F("Win_Diagram_ExtToolMissing", "지정한 외부 도구 파일이 없습니다: {0}", plan.Detail),
        DiagramRenderReason.LicenseNotAcknowledged => L.T("Win_Diagram_ExtToolNotAcked", "외부 라이브러리 사용 고지에 동의하지 않아 실행하지 않았습니다 — 옵션 > 외부 도구"),
        _ => L.T("Win_Diagram_RenderUnknown", "렌더 상태를 판정하지 못했습니다"),
    };

    /// <summary>프록시가 막은 외부 요청 수와 차단한 호스트를 사용자에게 알려 준다.</summary>
    private string BlockedNote()
    {
        // Reports the total number of blocked requests but names at most three distinct hosts.
        // Example: requests to x, x and y give a count of 3 and the list "x, y".
        if (_blockedHosts.Count == 0) return string.Empty;
        return "  |  " + L.F("Win_Diagram_BlockedRequest", "외부 요청 {0}건을 차단했습니다: {1}", _blockedHosts.Count, string.Join(", ", _blockedHosts.Distinct().Take(3)));
    }

    private void ShowRenderPane(bool show)
    {
        // Hiding the WebView also hides the splitter and redoes the grid layout, so the source box
        // takes the freed space.
        PlantUmlWebView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        InnerSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ApplySplitLayout(show);
    }

    private void ApplySplitLayout(bool showRender)
    {
        // The grid is rebuilt from scratch each time as a 38:62 star split with a 4-pixel splitter
        // track. When the picture is hidden its track gets 0 stars, so in a 1000-pixel host the
        // source box gets all 996 pixels instead of about 378.
        var isH = (SplitCombo.SelectedItem as ComboBoxItem)?.Tag as string == "H";

        SplitHost.ColumnDefinitions.Clear();
        SplitHost.RowDefinitions.Clear();

        if (isH)
        {
            // 상하 분할
            SplitHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            SplitHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38, GridUnitType.Star) });
            SplitHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
            SplitHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(showRender ? 62 : 0, GridUnitType.Star) });

            Grid.SetColumn(PlantUmlSourceBox, 0); Grid.SetRow(PlantUmlSourceBox, 0);
            Grid.SetColumn(InnerSplitter, 0); Grid.SetRow(InnerSplitter, 1);
            Grid.SetColumn(PlantUmlWebView, 0); Grid.SetRow(PlantUmlWebView, 2);

            // An unset (NaN) width lets the horizontal splitter stretch across the column, while
            // the fixed height fits the 4-pixel row.
            InnerSplitter.Width = double.NaN;
            InnerSplitter.Height = 4;
            InnerSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            InnerSplitter.VerticalAlignment = VerticalAlignment.Stretch;
        }
        else
        {
            // 좌우 분할 (기본)
            SplitHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            SplitHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38, GridUnitType.Star) });
            SplitHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            SplitHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(showRender ? 62 : 0, GridUnitType.Star) });

            Grid.SetRow(PlantUmlSourceBox, 0); Grid.SetColumn(PlantUmlSourceBox, 0);
            Grid.SetRow(InnerSplitter, 0); Grid.SetColumn(InnerSplitter, 1);
            Grid.SetRow(PlantUmlWebView, 0); Grid.SetColumn(PlantUmlWebView, 2);

            InnerSplitter.Width = 4;
            InnerSplitter.Height = double.NaN;
            InnerSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            InnerSplitter.VerticalAlignment = VerticalAlignment.Stretch;
        }
    }

    // ── WebView2 ──

    private static async Task<bool> EnsureWebAsync(WebView2 web, int timeoutMs = 20000)
    {
        try
        {
            // A timeout, a CoreWebView2 that is still null afterwards, or any exception all return
            // false, so callers only need to check the result.
            var envTask = WebView2Env.GetAsync();
            var initTask = web.EnsureCoreWebView2Async(await envTask);
            // WebView2 런타임이 멈춰도 무한히 기다리지 않는다.
            if (await Task.WhenAny(initTask, Task.Delay(timeoutMs)) != initTask || web.CoreWebView2 == null) return false;
            return true;
        }
        catch { return false; }
    }

    private async Task EnsurePlantUmlWebAsync()
    {
        // On failure the status line explains it and the method returns before touching
        // CoreWebView2. NavigateShellAsync and ShowMessageInViewAsync then find CoreWebView2 null
        // and return.
        if (!await EnsureWebAsync(PlantUmlWebView))
        {
            PlantUmlStatusText.Text = L.T("Win_Diagram_WebViewFailed", "WebView2 를 초기화하지 못했습니다 — 소스는 그대로 쓸 수 있습니다.");
            return;
        }
        if (!_plantUmlVhostSet)
        {
            // Maps MelraFen.local to the application folder so the bundled renderer files load
            // from local disk. The request filter below lets this host through.
            PlantUmlWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "MelraFen.local", AppDir,
                CoreWebView2HostResourceAccessKind.Allow);
            _plantUmlVhostSet = true;
        }

        if (_shellHandlerHooked) return;
        _shellHandlerHooked = true;
        // Copies the expectation set before the navigation, so only pages started with fromLocal
        // true mark the shell as ready.
        PlantUmlWebView.CoreWebView2.NavigationCompleted += (_, _) => _shellReady = _shellExpected;
        // Every request from every context goes through this handler. Data, blob and about URIs
        // and the local virtual host pass; every other host gets a 403 response and is recorded
        // for BlockedNote.
        PlantUmlWebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        PlantUmlWebView.CoreWebView2.WebResourceRequested += (_, e) =>
        {
            try
            {
                var uri = new Uri(e.Request.Uri);
                if (uri.Scheme is "data" or "blob" or "about") return;
                if (string.Equals(uri.Host, "MelraFen.local", StringComparison.OrdinalIgnoreCase)) return; // 로컬 번들 리소스 허용
                _blockedHosts.Add(uri.Host);
                e.Response = PlantUmlWebView.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            }
            catch { }
        };
    }

    // ── 네비게이션 ──

    private async Task NavigateShellAsync(string html, bool fromLocal)
    {
        await EnsurePlantUmlWebAsync();
        if (PlantUmlWebView.CoreWebView2 == null) return;

        // _shellReady is reset before navigating, so an in-place re-render cannot run against the
        // page being replaced.
        _shellReady = false;
        _shellExpected = fromLocal;
        PlantUmlWebView.NavigateToString(html);

        // Pages other than the shell return at once. For the shell, 60 polls of 50 ms give up
        // after about 3 seconds, and the method returns even when the page is not ready, leaving
        // _shellReady false.
        if (!fromLocal) return;
        // 앱 내장 셸은 탐색이 끝날 때까지 최대 3초 기다린다.
        for (int i = 0; i < 60 && !_shellReady; i++)
            await Task.Delay(50);
    }

    private async Task ShowMessageInViewAsync(string message)
    {
        await EnsurePlantUmlWebAsync();
        if (PlantUmlWebView.CoreWebView2 == null) return;
        // The pane is made visible before navigating so the message shows even after source-only
        // mode collapsed it. The guide page is not the shell, so a later edit goes through a full
        // ApplyRenderAsync.
        ShowRenderPane(true);
        _shellReady = false;
        _shellExpected = false;
        PlantUmlWebView.NavigateToString(BuildGuideHtml(message));
    }

    // ── PlantUML 원문 편집 ──

    private void PlantUmlSourceBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSourceEvents) return;
        // The edited text becomes the render source at once, even with auto-render off, so Copy,
        // Save and Render now use what the user typed.
        _plantUmlSource = PlantUmlSourceBox.Text;

        if (AutoRenderCheck.IsChecked != true) return;

        // Each keystroke stops and restarts the timer, so rendering waits until typing pauses for
        // 300 ms.
        _debounce ??= CreateDebounceTimer();
        _debounce.Stop();
        _debounce.Start();
    }

    private DispatcherTimer CreateDebounceTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The timer stops itself before rendering, so one pause gives one render.
        t.Tick += async (_, _) => { t.Stop(); await RerenderSourceOnlyAsync(); };
        return t;
    }

    private void BtnRenderNow_Click(object sender, RoutedEventArgs e)
    {
        // Cancels a pending debounce and rereads the box, so the explicit render runs once on the
        // current text.
        _debounce?.Stop();
        _plantUmlSource = PlantUmlSourceBox.Text;
        _ = RerenderSourceOnlyAsync();
    }

    private async Task RerenderSourceOnlyAsync()
    {
        var mode = SelectedRenderMode();
        // There are three outcomes. Source-only does nothing; local jar needs a new image, so it
        // runs the whole ApplyRenderAsync; bundled Mermaid updates the loaded shell in place when
        // it is ready.
        if (mode == DiagramRenderMode.SourceOnly) return;

        if (mode == DiagramRenderMode.LocalJar)
        {
            await ApplyRenderAsync();
            return;
        }

        if (!_shellReady) { await ApplyRenderAsync(); return; }   // 셸이 아직 안 떴으면 처음부터 다시 내보낸다

        // JsonSerializer produces a quoted, escaped string literal, so the source, quotes and
        // newlines included, reaches window.__render as one JavaScript string argument.
        var literal = JsonSerializer.Serialize(_plantUmlSource);
        await PlantUmlWebView.ExecuteScriptAsync("window.__render(" + literal + ")");
        // A fixed 250 ms pause gives the page time to draw before window.__stat is read, and the
        // result goes to the main status line.
        await Task.Delay(250);
        var stat = await ReadStatAsync();
        StatusText.Text = stat;
    }

    private async Task<string> ReadStatAsync()
    {
        try
        {
            // ExecuteScriptAsync returns the script result as JSON, and __stat returns a JSON
            // string, so the text is decoded twice: first to a string, then parsed as an object
            // with ok, err, w and h. Example: ok true with w 800 and h 600 reports 800×600px. A
            // missing property or any parse error lands in the catch and is reported as a render
            // failure.
            var raw = await PlantUmlWebView.ExecuteScriptAsync("window.__stat()");
            var json = JsonSerializer.Deserialize<string>(raw);
            if (string.IsNullOrEmpty(json)) return L.T("Win_Diagram_Done", "완료");
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.GetProperty("ok").GetBoolean())
            {
                var err = doc.RootElement.GetProperty("err").GetString();
                return L.F("Win_Diagram_PlantUmlRenderFailed", "렌더 실패: {0}", err ?? "?");
            }
            int w = doc.RootElement.GetProperty("w").GetInt32();
            int h = doc.RootElement.GetProperty("h").GetInt32();
            return L.F("Win_Diagram_RenderedSize", "그렸습니다 — {0}×{1}px", w, h);
        }
        catch (Exception ex) { return L.F("Win_Diagram_PlantUmlRenderFailed", "렌더 실패: {0}", ex.Message); }
    }

    private void ViewCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during programmatic fills and before the first result. The lane, state-column,
        // render-mode, cluster and compact handlers below use the same guard.
        if (_suppressComboEvents || _current == null) return;
        _ = RenderPlantUmlAsync();
    }

    private void LaneCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvents || _current == null) return;
        _ = RenderPlantUmlAsync();
    }

    private void StateColumnCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvents || _current == null) return;
        _ = RenderPlantUmlAsync();
    }

    private void RenderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvents || _current == null) return;
        _ = RenderPlantUmlAsync();
    }

    private void ClusterCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressComboEvents || _current == null) return;
        _ = RenderPlantUmlAsync();
    }

    private void CompactCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressComboEvents || _current == null) return;
        _ = RenderPlantUmlAsync();
    }

    private void SplitCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvents) return;
        // Changes the layout only. The picture pane keeps its current visibility and nothing is
        // rendered again.
        ApplySplitLayout(PlantUmlWebView.Visibility == Visibility.Visible);
    }

    // ── 원본 되돌리기 ─────────────────────────────────────

    private void BtnRevertSource_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to restore until a view with source has been built; an unavailable view
        // empties both copies.
        if (string.IsNullOrEmpty(_pristineSource)) return;
        SetSourceText(_pristineSource);
        _plantUmlSource = _pristineSource;
        // Source-only mode ignores this call, so the box shows the restored text without a render.
        _ = RerenderSourceOnlyAsync();
        StatusText.Text = L.T("Win_Diagram_Reverted", "원본 소스로 되돌렸습니다");
    }

    // ── 외부 서버 렌더: 체크할 때 고지하고 동의를 받는다 ──

    private void OnlineRenderCheck_Checked(object sender, RoutedEventArgs e)
    {
        // Checking the box asks first. Answering No unchecks it again, which raises Unchecked and
        // leaves AllowOnline false.
        var result = MessageBox.Show(this,
            L.T("Win_Diagram_OnlineRenderWarn", "이 오브젝트의 구조 정보가 외부 서버(plantuml.com)로 나갑니다. 계속할까요?"),
            L.T("Win_Diagram_OnlineRenderTitle", "외부 서버 렌더"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) { OnlineRenderCheck.IsChecked = false; return; }
        _renderer.AllowOnline = true;
    }

    /// <summary>외부 렌더 체크가 풀리면 허용 플래그를 내린다.</summary>
    private void OnlineRenderCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        _renderer.AllowOnline = false;
    }

    // ── 소스 복사/저장 ──

    private void BtnCopyPuml_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_plantUmlSource)) return;
        Clipboard.SetText(_plantUmlSource);
        StatusText.Text = L.T("Win_Diagram_Copied", "클립보드에 복사했습니다");
    }

    private void BtnSavePuml_Click(object sender, RoutedEventArgs e)
    {
        // Saves the rendered text exactly, edits included. The dialog offers .mmd in bundled mode,
        // whose source is Mermaid, and .puml in the other modes.
        if (string.IsNullOrEmpty(_plantUmlSource)) return;

        var isMermaid = SelectedRenderMode() == DiagramRenderMode.JsBundled;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = isMermaid
                ? L.T("Win_Diagram_MmdFilter", "Mermaid 소스 (*.mmd)|*.mmd|텍스트 파일 (*.txt)|*.txt")
                : L.T("Win_Diagram_PumlFilter", "PlantUML 소스 (*.puml)|*.puml|텍스트 파일 (*.txt)|*.txt"),
            FileName = SafeFileName(_view?.Title ?? _current?.Graph.Title) + (isMermaid ? ".mmd" : ".puml"),
        };
        if (dlg.ShowDialog(this) != true) return;
        // File.WriteAllText with Encoding.UTF8 writes a byte-order mark. The SVG and mini-spec
        // writers below use UTF8Encoding(false), which writes none.
        File.WriteAllText(dlg.FileName, _plantUmlSource, Encoding.UTF8);
        StatusText.Text = L.F("Win_Diagram_PumlSaved", "다이어그램 소스를 저장했습니다:\n{0}", dlg.FileName);
    }

    private async void BtnSaveSvg_Click(object sender, RoutedEventArgs e)
    {
        // 안 나온 내용이 있는 그림은 저장하기 전에 한 번 묻는다.
        if (!ConfirmSaveWhenIncomplete()) return;
        // The SVG is read from the rendered page, so it reflects the last render, not the current
        // text in the source box.
        var svg = await ReadSvgAsync();
        if (string.IsNullOrWhiteSpace(svg))
        {
            StatusText.Text = L.T("Win_Diagram_NoSvg", "저장할 그림이 없습니다 — 먼저 렌더하세요");
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L.T("Win_Diagram_SvgFilter", "SVG 이미지 (*.svg)|*.svg"),
            FileName = SafeFileName(_view?.Title ?? _current?.Graph.Title) + ".svg",
        };
        if (dlg.ShowDialog(this) != true) return;
        await File.WriteAllTextAsync(dlg.FileName, svg, new UTF8Encoding(false));
        StatusText.Text = L.F("Win_Diagram_SvgSaved", "SVG 를 저장했습니다:\n{0}", dlg.FileName);
    }

    private async void BtnSavePng_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmSaveWhenIncomplete()) return;
        var scaleIdx = PngScaleCombo.SelectedIndex;
        var scale = scaleIdx switch { 0 => 1, 2 => 4, _ => 2 };

        // ReadPngAsync returns base64 without the data-URL prefix, or null on timeout, on failure
        // or when there is no WebView.
        var pngBase64 = await ReadPngAsync(scale);
        if (pngBase64 == null)
        {
            StatusText.Text = L.T("Win_Diagram_NoPng", "PNG 로 굽지 못했습니다 — 먼저 렌더하세요");
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L.T("Win_Diagram_PngFilter", "PNG 이미지 (*.png)|*.png"),
            FileName = SafeFileName(_view?.Title ?? _current?.Graph.Title) + ".png",
        };
        if (dlg.ShowDialog(this) != true) return;
        // The base64 payload is decoded into bytes only after the user has chosen a file.
        await File.WriteAllBytesAsync(dlg.FileName, Convert.FromBase64String(pngBase64));
        StatusText.Text = L.F("Win_Diagram_PngSaved", "PNG 를 저장했습니다:\n{0}", dlg.FileName);
    }

    private async Task<string?> ReadSvgAsync()
    {
        try
        {
            if (PlantUmlWebView.CoreWebView2 == null) return null;
            // Returns an empty string when the page has no __getSvg, which the caller treats as
            // nothing to save. Any script or decode error gives null.
            var raw = await PlantUmlWebView.ExecuteScriptAsync("window.__getSvg ? window.__getSvg() : ''");
            return JsonSerializer.Deserialize<string>(raw);
        }
        catch { return null; }
    }

    private async Task<string?> ReadPngAsync(int scale)
    {
        try
        {
            if (PlantUmlWebView.CoreWebView2 == null) return null;
            // Starts the conversion in the page, then polls every 100 ms up to 100 times (about 10
            // seconds). An empty reply or the state "working" keeps polling, "done" yields the
            // data, and any other state stops with null.
            await PlantUmlWebView.ExecuteScriptAsync($"window.__startPng({scale})");
            for (int i = 0; i < 100; i++)   // 폴링 — ~10초
            {
                await Task.Delay(100);
                var raw = await PlantUmlWebView.ExecuteScriptAsync("window.__pollPng()");
                var json = JsonSerializer.Deserialize<string>(raw);
                if (string.IsNullOrEmpty(json)) continue;
                using var doc = JsonDocument.Parse(json);
                var state = doc.RootElement.GetProperty("state").GetString();
                if (state == "working") continue;
                if (state != "done") return null;
                var data = doc.RootElement.GetProperty("data").GetString() ?? string.Empty;
                // The data is a data URL, and only the part after the first comma is kept.
                // Example: "data:image/png;base64,AAAA" returns "AAAA". Without a comma the result
                // is null.
                var comma = data.IndexOf(',');
                return comma >= 0 ? data[(comma + 1)..] : null;
            }
            return null;   // 타임아웃
        }
        catch { return null; }
    }

    // ── 노드/참여자 더블클릭 → 오브젝트 내비게이션 ──

    private void NodeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var idx = NodeList.SelectedIndex;
        // Guards against a stale index, and against no selection, when the list and _nodeIds are
        // out of step.
        if (idx < 0 || idx >= _nodeIds.Count) return;

        // The id is looked up in the view's graph first, then in the stored result's main graph.
        // The host receives the node's label and type, not its id.
        var graph = _view?.Graph ?? _current?.Graph;
        var node = graph?.Nodes.FirstOrDefault(n => n.Id == _nodeIds[idx]);
        if (node == null) return;

        NavigateRequested?.Invoke(node.Label, node.Type);
    }

    // ── 유틸 ──

    private static string SafeFileName(string? title)
    {
        // A blank title becomes "diagram". Each invalid file-name character becomes an underscore,
        // and then the ends are trimmed. Example: "Orders / Daily" becomes "Orders _ Daily".
        var s = string.IsNullOrWhiteSpace(title) ? "diagram" : title;
        foreach (var ch in Path.GetInvalidFileNameChars())
            s = s.Replace(ch, '_');
        return s.Trim();
    }

    private static bool IsDarkThemeActive()
    {
        // No brush, or a brush that is not solid, counts as light. The average uses integer
        // division: a colour of 40, 40, 60 gives 140 / 3 = 46, which counts as dark.
        var bg = Application.Current?.TryFindResource("BackgroundDark") as System.Windows.Media.SolidColorBrush;
        if (bg == null) return false;
        // 밝기 평균이 128 미만이면 다크 테마로 본다.
        return (bg.Color.R + bg.Color.G + bg.Color.B) / 3 < 128;
    }

    // ── 창 닫기 정리 — WebView2 자원 반환 ──
    protected override void OnClosed(EventArgs e)
    {
        // Each step has its own try, so a failure while disposing one WebView does not stop the
        // other or the base call.
        try { _debounce?.Stop(); } catch { }
        try { PlantUmlWebView.Dispose(); } catch { }
        try { MiniSpecWebView.Dispose(); } catch { }
        base.OnClosed(e);
    }

    // ────── 미니 스펙 ──────────────────────────────────


    private async Task RenderMiniSpecAsync(string? miniSpecHtml)
    {
        // An initialization failure leaves the tab with only a status message.
        if (!await EnsureWebAsync(MiniSpecWebView))
        {
            MiniSpecStatusText.Text = L.T("Win_Diagram_WebViewFailed", "WebView2 를 초기화하지 못했습니다 — 소스는 그대로 쓸 수 있습니다.");
            return;
        }
        // The mini-spec WebView maps two hosts: the application folder, and the mini-spec folder
        // where previews and PDF sources are written. ExportMiniSpecPdfAsync later loads its
        // source through minispec.local.
        if (!_miniSpecVhostSet)
        {
            MiniSpecPaths.EnsureFolder();
            MiniSpecWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "MelraFen.local", AppDir,
                CoreWebView2HostResourceAccessKind.Allow);
            MiniSpecWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "minispec.local", MiniSpecPaths.Folder,
                CoreWebView2HostResourceAccessKind.Allow);
            _miniSpecVhostSet = true;
        }

        MiniSpecEmptyHint.Visibility = Visibility.Collapsed;
        // 컨텍스트가 없으면 예전 입력을 그대로 보여 준다(호환 모드) — 새 길은 컨텍스트에서 HTML 을 만든다.
        if (_builder == null || _current?.Context == null)
        {
            // Legacy path: the export buttons are disabled, and the stored HTML, or a guide page
            // when there is none, is shown as it is.
            SetMiniSpecButtons(false);   // 쓸 재료가 없으면 불러오지 않은 필드를 HTML·PDF로 내보내지 않는다.

            if (string.IsNullOrEmpty(miniSpecHtml))
            {
                MiniSpecStatusText.Text = L.T("Win_Diagram_MiniSpecGuide", "노드를 클릭하면 미니 스펙이 표시됩니다");
                MiniSpecWebView.NavigateToString(BuildGuideHtml(MiniSpecStatusText.Text));
            }
            else
            {
                MiniSpecStatusText.Text = L.T("MiniSpec_LegacyMode", "예전 미니스펙 화면입니다 — 문서 내보내기는 분석 재료가 있어야 합니다");
                MiniSpecWebView.NavigateToString(miniSpecHtml);
            }
            _miniSpecNeedsRender = false;
            return;
        }

        SetMiniSpecButtons(true);
        // The interactive document is written to a per-object preview file, and the WebView then
        // navigates to that file's preview URL.
        var html = BuildMiniSpecDocument(MiniSpecRenderMode.Interactive, null);
        var path = MiniSpecPaths.PreviewPath(_current.Context.Object.Name);
        MiniSpecPaths.EnsureFolder();
        await File.WriteAllTextAsync(path, html, new UTF8Encoding(false));
        MiniSpecWebView.CoreWebView2.Navigate(MiniSpecPaths.PreviewUrl(_current.Context.Object.Name));
        // This counts the selected kinds, not the figures that turned out to be available.
        var figCount = SelectedFigureKinds().Count;
        MiniSpecStatusText.Text = figCount == 0 ? _labels.LabelNoFigures
            : L.F("MiniSpec_Status", "그림 {0}장 · {1}", figCount, path);
        // Runs without being awaited, and may replace the status text with a shrink count once the
        // script answers.
        _ = UpdateShrinkStatusAsync(figCount, path);

        // Only a render made while the tab is visible counts. Otherwise the flag stays set and the
        // next tab switch renders again.
        if (DiagramTabs.SelectedItem == TabMiniSpec) _miniSpecNeedsRender = false;
    }

    private async Task UpdateShrinkStatusAsync(int figCount, string path)
    {
        // 원본 크기 모드에서는 줄어드는 그림을 세지 않는다.
        if (_figScale == MiniSpecFigureScale.FitToPage) return;
        // The script returns String(n), so ExecuteScriptAsync yields a quoted number such as "2".
        // The quotes are trimmed before parsing, and "null" or non-numeric text leaves the status
        // unchanged.
        try
        {
            if (MiniSpecWebView.CoreWebView2 == null) return;
            var raw = await MiniSpecWebView.ExecuteScriptAsync(CountShrunkScript);
            if (string.IsNullOrEmpty(raw) || raw == "null") return;
            if (!int.TryParse(raw.Trim(JsonQuote), out var shrunk)) return;

            // Example: 5 figures, 2 of which are wider than 672.8 px on screen, read as 5 figures
            // with 2 shrinking on paper.
            MiniSpecStatusText.Text = shrunk > 0
                ? L.F("MiniSpec_Shrink_Status", "그림 {0}장 · 화면은 원본 크기, 종이는 {1}장이 줄어듭니다", figCount, shrunk)
                : L.F("MiniSpec_Shrink_StatusNone", "그림 {0}장 · 원본 크기 100%", figCount);
        }
        catch (Exception)
        {
            // 스크립트 실행 실패는 상태 줄을 그대로 둔다.
        }
    }

    /// <summary>미니 스펙 내보내기 버튼을 켜고 끄며, 꺼져 있을 때는 이유를 툴팁으로 보여 준다.</summary>
    private void SetMiniSpecButtons(bool enabled)
    {
        BtnMiniSpecHtml.IsEnabled = enabled;
        BtnMiniSpecPdf.IsEnabled = enabled;
        BtnMiniSpecPrint.IsEnabled = enabled;
        // This one explanation is the tooltip for all three buttons whenever they are disabled.
        var why = L.T("MiniSpec_Tip_Disabled", "아직 분석한 내용이 없습니다. 오브젝트 트리에서 「TABLE IN/OUT」이나 「PL/SQL 튜닝 추천」으로 열거나, 그래프에서 노드를 누르면 보고서가 만들어집니다.");
        BtnMiniSpecHtml.ToolTip = enabled ? L.T("MiniSpec_Tip_SaveHtml", "보고서를 HTML 파일 하나로 저장합니다. 인터넷 없이도 열립니다.") : why;
        BtnMiniSpecPdf.ToolTip = enabled ? L.T("MiniSpec_Tip_SavePdf", "보고서를 PDF 파일로 저장합니다. A4 세로로 만들어집니다.") : why;
        BtnMiniSpecPrint.ToolTip = enabled ? L.T("MiniSpec_Tip_Print", "보고서를 프린터로 보냅니다. 용지는 인쇄 대화상자에서 고릅니다.") : why;
    }

    private List<DiagramKind> SelectedFigureKinds()
    {
        var kinds = new List<DiagramKind>();
        // One DFD check adds both the context diagram and the level-1 diagram.
        if (FigDfd.IsChecked == true) { kinds.Add(DiagramKind.DfdContext); kinds.Add(DiagramKind.DfdLevel1); }
        if (FigActivity.IsChecked == true) kinds.Add(DiagramKind.Activity);
        if (FigSwimlane.IsChecked == true) kinds.Add(DiagramKind.Swimlane);
        if (FigCallGraph.IsChecked == true) kinds.Add(DiagramKind.CallGraph);
        if (FigSequence.IsChecked == true) kinds.Add(DiagramKind.Sequence);
        if (FigErd.IsChecked == true) kinds.Add(DiagramKind.Erd);
        kinds.Add(DiagramKind.TableIo);   // 표는 체크와 상관없이 항상 싣는다
        return kinds;
    }

    /// <summary>미니 스펙 문서에 그림이 실리는 순서(3.1 DFD … 6.4 상태도) — 미리보기에서 거둔 그림 목록도 이 순서다.</summary>
    private static IReadOnlyList<DiagramKind> DocumentFigureOrder() =>
    [
        DiagramKind.DfdContext, DiagramKind.DfdLevel1,
        DiagramKind.Activity, DiagramKind.Swimlane,
        DiagramKind.CallGraph, DiagramKind.Sequence, DiagramKind.Component,
        DiagramKind.TableIo, DiagramKind.Erd, DiagramKind.State,
    ];

    private string BuildMiniSpecDocument(MiniSpecRenderMode mode, IReadOnlyList<string>? svgs)
    {
        // Assumes _current.Context and _builder are set. The click handlers that lead here check
        // _current.Context first.
        var ctx = _current!.Context!;
        var buildOpts = BuildOptions();
        var wanted = SelectedFigureKinds();
        var figures = new List<MiniSpecFigure>();
        var appendix = new List<(string, string)>();

        // 문서 순서대로, 체크한 그림만 빌드해 싣는다.
        var ordered = DocumentFigureOrder();
        int k = 0;
        // The index k advances only for available views, since the preview emits one entry per
        // available kind in this same order, so svgs[k] lines up with the harvested list.
        foreach (var kind in ordered.Where(wanted.Contains))
        {
            // Each view is rebuilt with the current options rather than reusing _view, so every
            // figure is drawn as its own kind.
            var view = _builder!.Build(kind, buildOpts);
            // An unavailable kind has no figure in the preview, so it uses up no svgs slot.
            if (!view.Available) continue;

            // The same harvested SVG goes to FigureWarnings, which adds a shrink or cut note when
            // the figure's natural size exceeds the page.
            figures.Add(new MiniSpecFigure
            {
                Kind = kind,
                Title = view.Title,
                SourceOf = SourceOfText(kind),
                MermaidSource = view.MermaidSource,
                Svg = (svgs != null && k < svgs.Count) ? svgs[k] : null,
                Legend = view.Legend,
                Warnings = FigureWarnings(view.Warnings, (svgs != null && k < svgs.Count) ? svgs[k] : null),
            });
            // The Mermaid source of every available figure also goes into the appendix list.
            // IncludeAppendix decides later whether it is printed, and it is true unless the
            // checkbox is explicitly unchecked.
            appendix.Add((view.Title, view.MermaidSource));
            k++;
        }

        // 완결된 CFG 중 블록이 가장 많은 프로그램 하나를 활동도로 싣는다.
        var cfgSource = _builder!.Cfgs
            .Where(c => c.Item2.IsComplete)
            .OrderByDescending(c => c.Item2.Blocks.Count)
            .ThenBy(c => c.Item1, StringComparer.Ordinal)
            .FirstOrDefault();
        // Picks the complete CFG with the most blocks, and breaks ties by ordinal name. Example:
        // complete P_A and P_B with 12 blocks each and an incomplete P_C with 30 give P_A. With no
        // complete CFG the default tuple has a null graph, and no activity section is generated.
        ActivityDiagramResult? activity = cfgSource.Item2 == null ? null : new CfgActivityGenerator().Generate(cfgSource.Item2, _labels, false);

        // Tuning rows are copied from the on-screen list, so the report carries the same
        // recommendations, severities and impact texts as the tuning tab.
        var input = new MiniSpecDocumentInput
        {
            Object = ctx.Object,
            Labels = _labels,
            KeyInfos = ctx.KeyInfos,
            ColumnInfos = ctx.ColumnInfos,
            Figures = figures,
            Tuning = [.. _tuningRows.Select(r => new MiniSpecTuningRow(
                r.RuleId, SeverityName(r), r.Source.MemberName, r.Source.Line, r.Title, r.ImpactText))],
            Activity = activity,
            // 이미 수집된 문장만 옮긴다 — 분석을 다시 돌리지 않는다.
            Statements = _builder.AllStatements(),
            BalanceMismatches = _builder.Balance.Mismatches,
            // CFG 를 못 만든 원인을 보고서에 적는다.
            CfgIncompleteReasons = [.. _builder.Cfgs.Where(c => !c.Item2.IsComplete).Select(c => c.Item1 + ": " + c.Item2.IncompleteReason)],
            // 실행 중에 SQL 을 짓는 자리를 보고서에 적는다 — 그림에 안 그린 그 자리.
            Unknowns = [.. ctx.Object.DynamicSqlAccesses.Where(d => !d.IsLiteral).Select(d => $"L{d.LineNumber} {d.SqlFragment}")],
            CompileErrorCount = _current.CompileErrorCount,
            ToolVersion = typeof(DiagramWindow).Assembly.GetName().Version?.ToString() ?? string.Empty,
            AppendixSources = appendix,
            ColumnIo = _builder.ColumnIoTable,
            // 용어는 한 곳에서 옮긴다 — 버튼 글자와 내보낸 보고서가 다른 단어를 쓰지 않도록.
            CopyLabel = L.T("MiniSpec_CopySource", "소스 복사"),
            CopiedLabel = L.T("MiniSpec_Copied", "복사됨"),
            FigureScale = _figScale,
            FontScale = _fontScale,
            FigureSizeNotes = FigureSizeNotes(figures),
            IncludeAppendix = ChkIncludeSource?.IsChecked != false,
        };
        return new MiniSpecDocumentBuilder().Build(input, mode);
    }

    /// <summary>그림 종류마다 근거가 된 분석 결과의 이름.</summary>
    private string SourceOfText(DiagramKind kind) => kind switch
    {
        DiagramKind.Activity or DiagramKind.Swimlane => "PlSqlCfg / DominatorTree",
        DiagramKind.CallGraph => "PlSqlCallGraph",
        DiagramKind.Sequence => "ProcedureCalls / PlSqlStatement",
        DiagramKind.DfdContext or DiagramKind.DfdLevel1 => "PlSqlObject.Parameters / TableAccesses",
        DiagramKind.Erd => "TableKeyInfo",
        DiagramKind.TableIo => "TableInOutGenerator",
        DiagramKind.Component => "ProcedureCall.PackageName",
        DiagramKind.State => "TableAccess.SqlFragment",
        DiagramKind.ColumnIo => "ColumnIoAnalyzer / PlSqlStatementReader",
        _ => _labels.LabelSourceOf,
    };

    private IReadOnlyList<string>? FigureWarnings(IReadOnlyList<string>? existing, string? svg)
    {
        // Returns the incoming warnings unchanged when the SVG has no readable size or fits the
        // page, and fit-to-page mode adds nothing. Example: a 1400 × 600 px figure gives
        // min(672.8/1400, 680.3/600) = 0.48, so on-screen mode notes 48%, while always-natural
        // mode notes that round((1 − 0.48) × 100) = 52% on the right side is not printed.
        var (w, h) = MiniSpecSvgSizing.NaturalSizeOf(svg);
        if (w <= 0 || h <= 0) return existing;
        if (w <= PageContentWidthPx && h <= PageContentHeightPx) return existing;
        var add = _figScale == MiniSpecFigureScale.NaturalOnScreen
            ? L.F("MiniSpec_Shrink_InDoc", "이 그림은 종이에 맞추려고 원본의 {0}% 로 줄였습니다. 화면에서는 원본 크기로 보입니다.",
                (int)Math.Round(Math.Min(PageContentWidthPx / w, PageContentHeightPx / h) * 100))
            : _figScale == MiniSpecFigureScale.NaturalAlways
                ? L.F("MiniSpec_Cut_InDoc", "이 그림은 종이보다 커서 오른쪽 {0}% 가 인쇄되지 않았습니다. 전체 그림은 화면이나 HTML 파일에서 보세요.",
                    (int)Math.Round(Math.Max(0d, 1 - PageContentWidthPx / w) * 100))
                : null;
        // Builds a new list instead of modifying the existing one.
        return add == null ? existing : [.. (existing ?? []), add];
    }

    /// <summary>
    /// Critical maps to high, Warning to medium, and every other severity to low.
    /// </summary>
    private string SeverityName(DiagramTuningRow row) => row.Source.Hint.Severity switch
    {
        MelraFen.Core.Optimization.HintSeverity.Critical => _labels.SeverityHigh,
        MelraFen.Core.Optimization.HintSeverity.Warning => _labels.SeverityMid,
        _ => _labels.SeverityLow,
    };

    // ── 미니 스펙 보기 설정 ──

    private void MiniSpecFigSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || MiniSpecFigSize == null) return;   // 창 생성(초기화) 도중에는 아직 저장·그리지 않는다.
        var index = MiniSpecFigSize.SelectedIndex;
        // Combo indexes 1 to 3 are cast straight to the enum, and any other index, including 0 and
        // −1, means FitToPage. RestoreMiniSpecPreferences sets SelectedIndex from the enum the
        // same way, so the combo order has to match the enum values.
        _figScale = index is >= 1 and <= 3 ? (MiniSpecFigureScale)index : MiniSpecFigureScale.FitToPage;
        // Settings are saved on every change, and the preview is rebuilt only when there is a
        // context.
        MiniSpecSettings.Save(_figScale, _fontScale, ChkIncludeSource?.IsChecked == true);
        if (_current?.Context != null) RenderMiniSpecAsync(_current.MiniSpecHtml);
    }

    private void MiniSpecFontSize_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Small and Large come from their own radios; anything else, including the medium radio,
        // is Normal.
        _fontScale = FontS.IsChecked == true ? MiniSpecFontScale.Small
            : FontL.IsChecked == true ? MiniSpecFontScale.Large
            : MiniSpecFontScale.Normal;
        MiniSpecSettings.Save(_figScale, _fontScale, ChkIncludeSource?.IsChecked == true);
        if (_current?.Context != null) RenderMiniSpecAsync(_current.MiniSpecHtml);
    }

    private void MiniSpecIncludeSource_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MiniSpecSettings.Save(_figScale, _fontScale, ChkIncludeSource?.IsChecked == true);
        if (_current?.Context != null) RenderMiniSpecAsync(_current.MiniSpecHtml);
    }

    /// <summary>저장해 둔 미니 스펙 설정을 컨트롤에 되돌린다.</summary>
    private void RestoreMiniSpecPreferences()
    {
        (_figScale, _fontScale, bool source) = MiniSpecSettings.Load();
        // The null checks cover controls that do not exist yet.
        if (ChkIncludeSource != null) ChkIncludeSource.IsChecked = source;
        if (MiniSpecFigSize != null) MiniSpecFigSize.SelectedIndex = (int)_figScale;
        if (FontS != null) { FontS.IsChecked = _fontScale == MiniSpecFontScale.Small; FontM.IsChecked = _fontScale == MiniSpecFontScale.Normal; FontL.IsChecked = _fontScale == MiniSpecFontScale.Large; }
    }

    /// <summary>그림마다 그려진 크기를 종이와 비교해, 종이에 안 맞는 그림의 목록을 만든다.</summary>
    private List<MiniSpecFigureSizeNote> FigureSizeNotes(IReadOnlyList<MiniSpecFigure> figures)
    {
        var result = new List<MiniSpecFigureSizeNote>();
        int number = 0;
        foreach (var fig in figures)
        {
            // The number counts every figure, including those skipped below, so a label matches
            // the figure's position in the document.
            number++;
            var (w, h) = MiniSpecSvgSizing.NaturalSizeOf(fig.Svg);
            if (w <= 0 || h <= 0) continue;
            if (w <= PageContentWidthPx && h <= PageContentHeightPx) continue;

            // A figure is tall when its height overflows the page proportionally more than its
            // width. Example: 1400 × 600 px gives 600/680.3 = 0.88 against 1400/672.8 = 2.08, so
            // it is reported as too wide, with 48% when fitted or 52% cut off.
            bool tall = h / PageContentHeightPx > w / PageContentWidthPx;
            double fitRatio = Math.Min(PageContentWidthPx / w, PageContentHeightPx / h);
            var why = tall ? L.T("MiniSpec_FigTable_WhyTall", "세로가 A4 한 쪽(180mm)을 넘습니다") : L.T("MiniSpec_FigTable_WhyWide", "가로가 본문 폭(178mm)을 넘습니다");
            int pct = _figScale == MiniSpecFigureScale.NaturalAlways
                ? (int)Math.Round(Math.Max(0, (1 - PageContentWidthPx / w)) * 100)
                : (int)Math.Round(fitRatio * 100);
            result.Add(new MiniSpecFigureSizeNote($"{number}. {fig.Title}", (int)Math.Round(w), (int)Math.Round(h), pct, why));
        }
        return result;
    }

    private void FigureCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Any figure checkbox rebuilds the preview; without a context there is nothing to rebuild.
        if (_current?.Context == null) return;
        RenderMiniSpecAsync(_current.MiniSpecHtml);
    }

    /// <summary>
    /// 현재 미리보기 WebView에서 그림 SVG(또는 PNG)를 JSON 목록으로 돌려받는다 — 분석을 새로 하지 않는다.
    /// </summary>
    private async Task<IReadOnlyList<string>?> HarvestFigureSvgsAsync()
    {
        try
        {
            if (MiniSpecWebView.CoreWebView2 == null) return null;
            // PNG mode first asks the page to rasterise all figures and polls its state every 100
            // ms for up to 150 tries (about 15 seconds). After a timeout it still reads whatever
            // list the page returns.
            var fn = ImgPng.IsChecked == true ? "window.__figPngs ? window.__figPngs() : '[]'" : "window.__figSvgs ? window.__figSvgs() : '[]'";

            if (ImgPng.IsChecked == true)
            {
                await MiniSpecWebView.ExecuteScriptAsync("window.__startFigPngs && window.__startFigPngs()");
                for (int i = 0; i < 150; i++)   // 폴링 — ~15초
                {
                    await Task.Delay(100);
                    if (JsonSerializer.Deserialize<string>(await MiniSpecWebView.ExecuteScriptAsync("window.__figPngState ? window.__figPngState() : 'idle'")) == "done") break;
                }
            }
            // The result is decoded twice, as in ReadStatAsync: the script returns a JSON string
            // that itself holds a JSON array, one entry per available figure in document order. A
            // page without the function yields "[]" and so an empty list.
            var raw = await MiniSpecWebView.ExecuteScriptAsync(fn);
            var json = JsonSerializer.Deserialize<string>(raw);
            if (string.IsNullOrEmpty(json)) return null;
            return JsonSerializer.Deserialize<List<string>>(json);
        }
        catch { return null; }
    }

    /// <summary>테스트에서도 호출한다 — 새 분석 없이 HTML 을 내보내고 파일 크기(바이트)를 돌려준다.</summary>
    internal async Task<long> ExportMiniSpecHtmlAsync(string path)
    {
        // Images are harvested from the current preview before the document is built, so the
        // exported file embeds what is on screen without rendering again.
        var svgs = await HarvestFigureSvgsAsync();
        var html = BuildMiniSpecDocument(MiniSpecRenderMode.Export, svgs);
        // Creates the target folder if needed, and returns the size of the written file in bytes.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, html, new UTF8Encoding(false));
        return new FileInfo(path).Length;
    }

    internal async Task<long> ExportMiniSpecPdfAsync(string pdfPath)
    {
        var svgs = await HarvestFigureSvgsAsync();
        var html = BuildMiniSpecDocument(MiniSpecRenderMode.Export, svgs);
        MiniSpecPaths.EnsureFolder();
        // The PDF source HTML is written into the mini-spec folder with a pdfsrc_ prefix, which
        // makes it reachable through the minispec.local mapping set up in RenderMiniSpecAsync. The
        // file is left in place, and the failure message in BtnMiniSpecPdf_Click points to it.
        var safeInput = "pdfsrc_" + SafeFileName(_current!.Context!.Object.Name);
        var inputHtml = Path.Combine(MiniSpecPaths.Folder, safeInput + ".html");
        await File.WriteAllTextAsync(inputHtml, html, new UTF8Encoding(false));
        // 저장한 HTML 을 앱 안에서 PDF 로 인쇄한다
        await MiniSpecPdfExporter.PrintAsync(this, "https://minispec.local/" + safeInput + ".html", pdfPath);
        return new FileInfo(pdfPath).Length;
    }

    private async void BtnMiniSpecHtml_Click(object sender, RoutedEventArgs e)
    {
        // The file name is the object name plus _minispec.html. A failure only updates the
        // mini-spec status line.
        if (_current?.Context == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L.T("MiniSpec_HtmlFilter", "HTML 문서 (*.html)|*.html"),
            FileName = SafeFileName(_current.Context.Object.Name) + "_minispec.html",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var bytes = await ExportMiniSpecHtmlAsync(dlg.FileName);
            MiniSpecStatusText.Text = L.F("MiniSpec_HtmlSaved", "HTML 을 저장했습니다: {0} ({1:N0} 바이트)", dlg.FileName, bytes);
            StatusText.Text = MiniSpecStatusText.Text;
        }
        catch (Exception ex) { MiniSpecStatusText.Text = L.F("MiniSpec_HtmlFailed", "HTML 저장 실패: {0}", ex.Message); }
    }

    /// <summary>인쇄·PDF 전에 그림을 어떻게 종이에 맞출지 고른다. 안 맞는 그림이 없으면 묻지 않는다.</summary>
    /// <returns>계속하면 true, 사용자가 취소하면 false. 바꾼 모드는 호출한 쪽이 끝난 뒤 되돌린다.</returns>
    private async Task<bool> ConfirmFigureScaleAsync()
    {
        // Fit-to-page never overflows, so there is no question to ask. A failed harvest also skips
        // the question and keeps the current mode.
        if (_figScale == MiniSpecFigureScale.FitToPage) return true;
        // 화면에 그려진 그림 치수를 읽어 종이와 견준다.
        var svgs = await HarvestFigureSvgsAsync();
        if (svgs == null) return true;
        var figures = new List<MiniSpecFigure>();
        int k = 0;
        // Rebuilds the figure list in the same order and with the same skipping as
        // BuildMiniSpecDocument, so each harvested image pairs with its figure.
        foreach (var kind in DocumentFigureOrder().Where(SelectedFigureKinds().Contains))
        {
            if (_builder == null) break;
            var view = _builder.Build(kind, BuildOptions());
            if (!view.Available) continue;
            figures.Add(new MiniSpecFigure { Kind = kind, Title = view.Title, Svg = k < svgs.Count ? svgs[k] : null });
            k++;
        }
        var notes = FigureSizeNotes(figures);
        var choice = MiniSpecFigureWarningDialog.AskIfNeeded(this, _figScale, notes);
        if (choice == MiniSpecFigureChoice.Cancel) return false;

        // Switch toggles between the two natural modes: NaturalAlways becomes NaturalOnScreen, and
        // anything else becomes NaturalAlways. The change is temporary, because the caller
        // restores the saved value.
        if (choice == MiniSpecFigureChoice.Switch)
            _figScale = _figScale == MiniSpecFigureScale.NaturalAlways ? MiniSpecFigureScale.NaturalOnScreen : MiniSpecFigureScale.NaturalAlways;
        return true;
    }

    private async void BtnMiniSpecPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_current?.Context == null) return;
        // The chosen mode is remembered so a switch made by ConfirmFigureScaleAsync applies to
        // this export only. It is restored when the file dialog is cancelled and in finally.
        var chosen = _figScale;
        if (!await ConfirmFigureScaleAsync()) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L.T("MiniSpec_PdfFilter", "PDF 문서 (*.pdf)|*.pdf"),
            FileName = SafeFileName(_current.Context.Object.Name) + "_minispec.pdf",
        };
        if (dlg.ShowDialog(this) != true) { _figScale = chosen; return; }
        try
        {
            // The cut count is computed only in always-natural mode, where oversize figures lose
            // their right side. It harvests the images again and counts the figures larger than
            // the page.
            int cut = _figScale == MiniSpecFigureScale.NaturalAlways ? FigureSizeNotes(await ExportFiguresForNoticeAsync()).Count : 0;
            var bytes = await ExportMiniSpecPdfAsync(dlg.FileName);
            MiniSpecStatusText.Text = L.F("MiniSpec_PdfSaved", "PDF 를 저장했습니다: {0} ({1:N0} 바이트)", dlg.FileName, bytes)
                + "  " + (cut > 0 ? L.F("MiniSpec_SaveDone_Cut", "PDF 저장 완료 — 그림 {0}장 중 {1}장이 잘렸습니다", SelectedFigureKinds().Count, cut) : L.T("MiniSpec_SaveDone_NoCut", "PDF 저장 완료 — 잘린 그림 없음"));
            StatusText.Text = MiniSpecStatusText.Text;
        }
        catch (Exception ex)
        {
            // On failure the message names the saved pdfsrc HTML, so the document can still be
            // opened or printed by hand.
            MiniSpecStatusText.Text = L.F("MiniSpec_PdfFailed", "PDF 생성 실패: {0}. HTML 원본: {1}", ex.Message,
                Path.Combine(MiniSpecPaths.Folder, "pdfsrc_" + SafeFileName(_current.Context.Object.Name) + ".html"));
        }
        finally { _figScale = chosen; }
    }

    /// <summary>PDF 저장 뒤 잘린 그림을 알리려고, 화면의 그림 치수로 그림 목록을 만든다.</summary>
    private async Task<List<MiniSpecFigure>> ExportFiguresForNoticeAsync()
    {
        var figs = new List<MiniSpecFigure>();
        var svgs = await HarvestFigureSvgsAsync();
        if (svgs == null || _builder == null) return figs;
        int k = 0;
        var wanted = SelectedFigureKinds();
        // This mirrors the loop in BuildMiniSpecDocument, and k advances only on available
        // views in the same way.
        foreach (var kind in DocumentFigureOrder().Where(wanted.Contains))
        {
            var view = _builder.Build(kind, BuildOptions());
            if (!view.Available) continue;
            figs.Add(new MiniSpecFigure { Kind = kind, Title = view.Title, Svg = k < svgs.Count ? svgs[k] : null });
            k++;
        }
        return figs;
    }

    private async void BtnMiniSpecPrint_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same temporary-mode pattern as the PDF button.
        var chosen = _figScale;
        if (!await ConfirmFigureScaleAsync()) return;
        try
        {
            // A switched fit mode only reaches the printout once the preview is rebuilt with it.
            var core = MiniSpecWebView.CoreWebView2;
            // The preview is rebuilt when the mode was just switched, or when the previous print
            // left it built with a switched mode. _previewScaleSwitched records which case now
            // applies.
            if ((_figScale != chosen || _previewScaleSwitched) && core != null)
            {
                _previewScaleSwitched = _figScale != chosen;
                // Subscribes before rendering so the rebuilt preview's NavigationCompleted is not
                // missed. RunContinuationsAsynchronously keeps the rest of this method from
                // running inside the WebView event callback.
                var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<CoreWebView2NavigationCompletedEventArgs> onLoaded = (_, _) => loaded.TrySetResult();
                core.NavigationCompleted += onLoaded;
                try
                {
                    await RenderMiniSpecAsync(_current?.MiniSpecHtml);
                    await loaded.Task;
                }
                finally { core.NavigationCompleted -= onLoaded; }
            }
            // Opens the WebView2 print dialog for the page as it is now; with no CoreWebView2
            // nothing happens.
            MiniSpecWebView.CoreWebView2?.ShowPrintUI();
        }
        catch (Exception ex) { MiniSpecStatusText.Text = L.F("MiniSpec_PrintFailed", "인쇄 실패: {0}", ex.Message); }
        finally { _figScale = chosen; }
    }

    // ── 탭 전환 시 미니스펙/그림 지연 렌더 ──
    // 화면에 보이지 않는 WebView를 NavigateToString으로 채우려 들면 initial navigation이 끝나지 않았다 — 탭을 처음 열 때 밀려서 처리한다.
    private void DiagramTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that also bubbles up from the combos and lists inside
        // the tabs, so only the tab control's own changes are handled.
        if (e.Source != DiagramTabs) return;

        // One deferred render per switch. The mini-spec tab is rebuilt when stale; the diagram tab
        // builds a view if none exists yet, or else replays the pending render or the unavailable
        // message.
        if (DiagramTabs.SelectedItem == TabMiniSpec && _miniSpecNeedsRender)
        {
            _ = RenderMiniSpecAsync(_current?.MiniSpecHtml);
            return;
        }
        if (DiagramTabs.SelectedItem == TabPlantUml && _current != null)
        {
            if (_view == null) { _ = RenderPlantUmlAsync(); return; }   // 아직 한 번도 빌드 안 됐으면 먼저 빌드한다.

            if (_plantUmlNeedsRender)
            {
                // Cleared before starting, so a quick second switch does not render twice.
                _plantUmlNeedsRender = false;
                if (!_view.Available)
                    _ = ShowMessageInViewAsync(_view.Reason ?? _labels.EmptyGraph);
                else
                    _ = ApplyRenderAsync(_pendingRenderNote);
            }
        }
    }

    /// <summary>
    /// Chooses dark or light colours from the current theme.
    /// </summary>
    private static string BuildGuideHtml(string msg)
        => BuildGuideHtml(msg, IsDarkThemeActive() ? "#1E1E2E" : "#FFFFFF", IsDarkThemeActive() ? "#8888AA" : "#5A6070");

    /// <summary>
    /// The message is HTML-encoded, so labels and errors containing &lt; or &amp; show as text.
    /// </summary>
    internal static string BuildGuideHtml(string msg, string background, string foreground)
    {
        return $"<html><body style='background:{background};color:{foreground};font-family:Segoe UI;\n" +
               $"display:flex;align-items:center;justify-content:center;height:100vh;margin:0;\n" +
               $"font-size:13px;text-align:center;line-height:1.8'>\n" +
               $"<div>{System.Net.WebUtility.HtmlEncode(msg)}</div>" +
               $"</body></html>";
    }

    /// <summary>
    /// The application base folder, which both WebViews map to MelraFen.local.
    /// </summary>
    private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;

    // ── 이력 Back / Forward (브레드크럼) ──

    private sealed record HistoryEntry(
        DiagramGraph Graph,
        DiagramGraph? CallGraph,
        string? MiniSpecHtml,
        MelraFen.Core.Optimization.PlSql.PlSqlOptimizerResult? Tuning,
        string? ObjectLabel,
        int CompileErrorCount,
        string? SourceError,
        DiagramAnalysisContext? Context);

    private async void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // Moves the current result to the forward stack, pops the previous one and replays it
        // through ShowDiagramAsync with _isHistoryNav set, so the stacks are not touched again
        // there.
        if (_backStack.Count == 0) return;
        if (_current != null) _fwdStack.Push(_current);
        var entry = _backStack.Pop();
        _isHistoryNav = true;
        await ShowDiagramAsync(entry.Graph, entry.MiniSpecHtml, entry.CallGraph, entry.Tuning, entry.ObjectLabel, entry.CompileErrorCount, entry.SourceError, entry.Context);
    }

    private async void BtnForward_Click(object sender, RoutedEventArgs e)
    {
        // Mirrors BtnBack_Click with the two stacks swapped.
        if (_fwdStack.Count == 0) return;
        if (_current != null) _backStack.Push(_current);
        var entry = _fwdStack.Pop();
        _isHistoryNav = true;
        await ShowDiagramAsync(entry.Graph, entry.MiniSpecHtml, entry.CallGraph, entry.Tuning, entry.ObjectLabel, entry.CompileErrorCount, entry.SourceError, entry.Context);
    }

    private void UpdateNavButtons()
    {
        // Called from ShowDiagramAsync after the stacks have settled, so the buttons show the
        // state after each navigation.
        BtnBack.IsEnabled = _backStack.Count > 0;
        BtnForward.IsEnabled = _fwdStack.Count > 0;
    }
}
