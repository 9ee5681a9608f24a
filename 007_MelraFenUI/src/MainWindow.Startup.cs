/*
 * Wires up the main window at startup. The constructor builds the controllers for the result
 * grids, view mode and editor, then the shortcut table and the capability registry. All of them
 * reach the view model and the named XAML elements through delegates. Window_Loaded restores saved
 * state, starts services and watches the view model. When the selected tab changes, each per-tab
 * subscription (result data, toast, failure, relational algebra) is moved from the old tab to the
 * new one. The relational algebra panel renders through WebView2 once it is ready. A view-mode
 * choice and a strength combo decide which text is shown, and a syncing flag stops the combo and
 * the tab from updating each other in a loop.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Core;
using MelraFen.Core;
using MelraFen.UI.Views;
using MelraFen.UI.Helpers;
using MelraFen.UI.Controls;
using MelraFen.UI.ViewModels;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.UI.Data;
using MelraFen.Core.Report;
using MelraFen.Core.Providers;
using MelraFen.Core.Workspace;
using MelraFen.UI.Services;
using MelraFen.UI.Tutorial;
using MelraFen.UI.Controllers;
using MelraFen.UI.Themes;
using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.UI
{
    public partial class MainWindow : Window
    {
        private DiagramWindow? _diagramWindow;
        private readonly ResultGridController _resultGrid;
        private readonly ResultGridController _transposedGridCtrl;
        private readonly ResultViewModeController _viewMode;
        private readonly EditorController _editor;
        private WorkspaceController? _workspace;
        private const string WizardToolKey = "QueryWizard";
        private const string CodeGenToolKey = "CodeGen";
        private HelpViewerWindow? _helpWindow;
        private readonly ToolWindowLauncher _tools;
        private Input.ShortcutDispatcher? _shortcuts;
        private readonly MelraFen.UI.Capabilities.CapabilityRegistry _capabilities;
        private readonly MelraFen.UI.Capabilities.CapabilityProbeRunner _probeRunner;
        private System.Threading.CancellationTokenSource? _infoCts;
        private ResultGridRouter _gridRouter;
        private PlSqlTuningTarget _lastTuningTarget;
        private ReportWindow? _reportWindow;
        private bool _restoringRowLimit;
        private string? _infoScriptObject;
        private Point _infoDragStart;
        private bool _resultPaneWired;
        private bool _resultPaneSized;
        /// <summary>
        /// Height the result row returns to, starting at 260 pixels until a user height is saved.
        /// </summary>
        private GridLength _savedResultRowHeight = new GridLength(260);
        private double _dragStartResultPx = -1;

        /// <summary>
        /// The constructor reads this right after InitializeComponent, so DataContext must already
        /// be a MainViewModel by then; anything else makes the cast throw.
        /// </summary>
        private MainViewModel VM => (MainViewModel)DataContext;

        // 다른 컨트롤러와 같은 규약(IOracleSession? out)으로 맞추기 위한 얇은 포워더. UI 5개 도구창이 이 줄만 바꾸면 ToolWindowLauncher의 모든 보호(세션/연결 가드·이중 오픈 차단·가드 실패 시 창 정리)가 곧바로 적용된다.
        private bool TryGetSession(out IOracleSession? session, string? message = null, string? caption = null) =>
            _tools.TryGetSession(out session, message, caption);

        // 로컬 SQL 체크용 — 활성 세션의 방언(없으면 null).
        private Abstractions.ISqlDialect? CurrentDialect()
        {
            // A missing session or missing session info gives a null dialect, so callers must
            // handle the no-connection case.
            var info = VM.CurrentSession?.Info;
            return info is null ? null : SqlDialects.For(info.Provider);
        }

        private void TipsBar_Close_Click(object sender, RoutedEventArgs e)
        {
            // The tips service is stopped before the bar is hidden, so it does not keep pushing
            // text into a collapsed bar.
            _tipsService.Stop();
            LearningTipsBar.Visibility = Visibility.Collapsed;
        }

        // ---- History / Tips / Export ----
        private readonly SqlHistoryService  _historyService = new();
        private readonly LearningTipsService _tipsService   = new();
        private readonly ResultExportService _exportService = new();
        private readonly TutorialController _tutorialCtrl = TutorialController.Instance;
        private readonly Input.ShortcutRegistry _shortcutRegistry = new();
        // 결과 뷰 관계대수 패널용 로컬 KaTeX HTML 생성기(네트워크 없음)
        private readonly RelationalAlgebraHtmlService _raHtmlService = new();
        private bool _raWebViewReady;
        private QueryTabViewModel? _subscribedRaTab;
        private int _raViewMode; // 0=원문(플레인 RA), 1=직관(Minimal RA), 2=최소식 SQL
        /// <summary>
        /// Set only while SyncRaStrengthCombo writes the combo, so the SelectionChanged that this
        /// causes is not written back to the tab.
        /// </summary>
        private bool _raStrengthSyncing;
        // L15: 도구모음 카드 버튼별 보기모드 컨트롤러 캐시 — WeakReference 맵이라 탭을 닫아 버튼이 트리에서 사라지면 컨트롤러도 조용히 회수된다(별도 등록·해제 코드 불필요).
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ToggleButton, ResultViewModeController> _cardViewModes =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ToggleButton, ResultViewModeController>();
        private readonly RecentReportStore _recentStore = new();
        /// <summary>
        /// Both filter lists start as the full data sets until a filter narrows them.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<OracleFuncItem>            _filteredFunctions = OracleFunctionData.All;
        private System.Collections.Generic.IReadOnlyList<SqlTemplateItem>            _filteredTemplates  = SqlTemplateData.All;
        /// <summary>
        /// Each of these fields remembers which tab currently holds a handler, so the handler can
        /// be detached when the selection moves to another tab.
        /// </summary>
        private QueryTabViewModel? _subscribedResultTab;
        private System.Windows.Threading.DispatcherTimer? _toastTimer;
        private QueryTabViewModel? _subscribedToastTab;
        private QueryTabViewModel? _subscribedFailTab;
        // 결과그리드 드래그 복사
        private Point _dndStartPoint;
        // SQL 생성기 — 현재 편집 중인 테이블 정보
        private string? _designerTableName;
        private string? _designerOwner;

        // 읽기 쉬운 풍선 안내를 자동으로 닫는 타이머(안내가 화면에 남아 편집기를 가리지 않도록)
        private void StartToastAutoClose(QueryTabViewModel tab)
        {
            // Stopping the previous timer means only the newest toast counts down; an older tick
            // would otherwise clear a newer message early.
            _toastTimer?.Stop();
            // The close delay depends on severity: Error stays 6 seconds, Warning 4, and anything
            // else 3.
            _toastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(
                    tab.ToastStatus == QueryTabViewModel.ToastKind.Error ? 6 :
                    tab.ToastStatus == QueryTabViewModel.ToastKind.Warning ? 4 : 3),
            };
            // The tick fires once: it stops the timer, then clears the toast kind and text on the
            // tab that was captured when the timer started.
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                tab.ToastStatus  = QueryTabViewModel.ToastKind.None;
                tab.ToastMessage = string.Empty;
            };
            _toastTimer.Start();
        }

        /// <summary>
        /// Construction order matters here. The launcher comes first because TryGetSession forwards
        /// to it. The transposed controller's export source calls _viewMode when it runs, so
        /// exports depend on _viewMode having been built.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // 도구창 라이프사이클 전용 런처 — 이중 오픈 차단·세션/연결 가드·가드 실패 시 창 정리(MainWindow와 디자이너가 같은 인스턴스 공유).
            _tools = new ToolWindowLauncher(this, () => VM.CurrentSession, VM.ConnectionManager);

            // ViewModel에 SQL 방언 제공자 연결 — 방언이 바뀌면 사용자 식별자 규칙이 따라간다.
            VM.DialectProvider = CurrentDialect;

            // 결과 그리드 컨트롤러 — 선택 탭의 결과를 export 소스로 사용
            _resultGrid = new ResultGridController(
                ResultDataGrid, this, _exportService,
                () => VM.SelectedSqlTab?.ResultData,
                (text) => VM.StatusBar = text,
                InsertIntoEditor,
                CurrentDialect);

            // 보기 모드 컨트롤러 — 정상/레코드/전환 전환 & WPF 트릭의 단일 소유자(탭이 있어도 모드는 단일 상태).
            _viewMode = new ResultViewModeController(
                ResultDataGrid, TransposedGrid,
                () => VM.SelectedSqlTab?.ResultData,
                () => VM.SelectedSqlTab?.IsEditMode == true,
                (text) => VM.StatusBar = text,
                new ResultViewBanner
                {
                    Root = ViewModeBanner, Badge = ViewModeBadge, Info = ViewModeInfo,
                    FindBox = ViewFindBox, FindResult = ViewFindResult,
                    PrevButton = ViewPrevBtn, NextButton = ViewNextBtn,
                    BackButton = ViewBackBtn, RetryButton = ViewRetryBtn,
                },
                new ResultViewToolbar { Flip = BtnViewFlip },
                () => VM.SelectedSqlTab?.DesiredViewMode ?? ResultViewMode.Normal,
                m => { if (VM.SelectedSqlTab is { } tab) tab.DesiredViewMode = m; });

            // 전환 탭용 컨트롤러 — 전환 결과 표를 export 소스로 사용.
            _transposedGridCtrl = new ResultGridController(
                TransposedGrid, this, _exportService,
                () => _viewMode.ExportTable(),
                (text) => VM.StatusBar = text,
                InsertIntoEditor,
                CurrentDialect);

            // These are static hooks, so every grid that uses ResultGridBehavior shares this one
            // menu and this one opening handler.
            ResultGridBehavior.SharedContextMenu = ResultGridSharedMenu;
            ResultGridBehavior.SharedMenuOpening += ResultGridContextMenu_Opening;

            // 원본 그리드와 전환 그리드의 스타일·동작이 100% 동일한 거울이 되도록 같은 카드 타입(CardDataGrid)으로 동적 생성.
            _gridRouter = new ResultGridRouter(CreateCardGridController);
            _gridRouter.Register(ResultDataGrid, _resultGrid);
            _gridRouter.Register(TransposedGrid, _transposedGridCtrl);

            // SmartFilterBar 필터 변경 → 보기 캐시 무효화 + 전환 재계산
            ResultFilterBar.FilterChanged += _ =>
            {
                // The null-conditional call covers a filter event raised before _viewMode is
                // assigned.
                _viewMode?.Refresh();
            };

            // 편집기(탭·멀티캐럿·완성 팝업·오른쪽 클릭·선 접기·상태표시줄)
            _editor = new EditorController(QueryTabControl, VM, Dispatcher, CurrentDialect, MenuMultiPen, MenuFolding);
            // New tabs get their pre-execute wiring through this hook, and a change of active
            // connection rewires the editor for that connection.
            VM.TabCreated = WirePreExecute;
            VM.ActiveConnectionRewire = () => _editor.RewireForActiveConnection();

            // L13-6-5: 단축키 레지스트리 초기화 — 정의는 UI/Input/ShortcutRegistry, dispatch는 UI/Input/ShortcutDispatcher가 소유.
            InitShortcuts();

            // 기능 인벤토리 가드 — FeatureGuard를 레지스트리로 연결하고, 프로브 실행기를 Oracle Provider로 묶는다(MVVM에서 Core.Capabilities.Oracle 직접 참조 금지 규칙).
            _capabilities = new MelraFen.UI.Capabilities.CapabilityRegistry();
            // The guard is installed before the probe runner is built, so probe results land in
            // the registry that FeatureGuard consults.
            MelraFen.UI.Capabilities.FeatureGuard.Install(_capabilities);
            _probeRunner = new MelraFen.UI.Capabilities.CapabilityProbeRunner(
                _capabilities,
                new MelraFen.Core.Capabilities.Oracle.OracleCapabilityProbe(),
                MelraFen.Core.Capabilities.Oracle.OracleFeatureRequirements.Default);
            CapChip.Click += (_, _) => ShowCapabilityRollup();
            // Changed may be raised off the UI thread, so the chip refresh is marshalled through
            // the Dispatcher.
            _capabilities.Changed += (_, _) =>
                Dispatcher.BeginInvoke(new Action(RefreshCapabilityChip));
            // An initial refresh makes the chip reflect the registry before any change event
            // arrives.
            RefreshCapabilityChip();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters: the window is fitted to the screen first, then history and the row
            // limit are restored, and only then are the status, reference panels and workspace
            // built.
            WindowHelper.FitToScreen(this);
            _historyService.Load();
            RestoreRowLimitFromSettings();
            UpdateConnectionStatus();
            InitRefPanels();
            InitWorkspace();
            _tipsService.Start(text => TipText.Text = text);
            // Fire-and-forget: InitRaWebViewAsync catches its own failures, so the task is
            // discarded.
            _ = InitRaWebViewAsync();

            VM.PropertyChanged += (_, pe) =>
            {
                switch (pe.PropertyName)
                {
                    // Switching tabs clears the filter text, refreshes row count, empty overlay
                    // and row-limit banner, and moves every per-tab subscription to the new tab.
                    case "SelectedTab":
                        ResultFilterBox.Text = string.Empty;
                        UpdateRowCount();
                        UpdateResultEmptyOverlay();
                        UpdateRowLimitBanner();
                        SubscribeSelectedTabResultData();
                        SubscribeSelectedTabToast();
                        SubscribeSelectedTabExecutionFailed();
                        SubscribeSelectedTabRa();
                        break;
                    case "IsConnected":
                    case "ConnectedAs":
                        UpdateConnectionStatus();
                        break;
                    case "IsTreeLoading":
                        TreeLoadingOverlay.Visibility = VM.IsTreeLoading ? Visibility.Visible : Visibility.Collapsed;
                        break;
                }
            };
            // Called once here so the overlay is correct before the first tab change.
            UpdateResultEmptyOverlay();

            // History is saved when the window starts closing, which pairs with the Load above.
            Closing += (_, _) => _historyService.Save();

            // Loaded can fire more than once in WPF, so this flag keeps the handlers below from
            // being attached twice.
            if (!_resultPaneWired)
            {
                _resultPaneWired = true;
                FontManager.FontsChanged += OnFontsChangedForResultPane;
                // FontManager is used through its type name, so the window unsubscribes on Closed;
                // otherwise the static event would keep it referenced.
                Closed += (_, _) => FontManager.FontsChanged -= OnFontsChangedForResultPane;
                EditorResultGrid.SizeChanged += OnEditorResultGridFirstSize;
            }
            // The pane height is reapplied on every Loaded, outside the one-time guard.
            ApplyResultPaneHeight();
        }

        private void SubscribeSelectedTabResultData()
        {
            // The old tab is detached before the new one is attached; a null selection leaves no
            // tab subscribed.
            if (_subscribedResultTab != null)
                _subscribedResultTab.PropertyChanged -= OnTabResultDataChanged;
            _subscribedResultTab = VM.SelectedSqlTab;
            if (_subscribedResultTab != null)
                _subscribedResultTab.PropertyChanged += OnTabResultDataChanged;
        }

        private void OnTabResultDataChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ResultData changes refresh the row count and overlay; other tab properties are
            // ignored here.
            if (e.PropertyName == "ResultData")
            {
                UpdateRowCount();
                UpdateResultEmptyOverlay();
            }
        }

        private async Task InitRaWebViewAsync()
        {
            try
            {
                // The shared environment from WebView2Env is awaited first, then the control's
                // core is created on it.
                await RaWebView.EnsureCoreWebView2Async(await WebView2Env.GetAsync());
                // Requests to the MelraFen.local host are served from the application's base
                // folder, which lets the rendered page load files shipped next to the executable.
                RaWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "MelraFen.local",
                    AppDomain.CurrentDomain.BaseDirectory,
                    CoreWebView2HostResourceAccessKind.Allow);
                // The ready flag is set only after the core and the host mapping succeed, and the
                // current tab is rendered straight away.
                _raWebViewReady = true;
                RenderRaKatex();
            }
            catch
            {
                // WebView2 를 쓸 수 없으면 관계대수 패널은 비어 있는 채로 둔다.
            }
        }

        private void SubscribeSelectedTabRa()
        {
            if (_subscribedRaTab != null)
                _subscribedRaTab.PropertyChanged -= OnTabRaChanged;
            _subscribedRaTab = VM.SelectedSqlTab;
            if (_subscribedRaTab != null)
            {
                _subscribedRaTab.PropertyChanged += OnTabRaChanged;
                // The combo is synced only when a tab exists, but rendering runs in both cases so
                // the panel follows the selection.
                SyncRaStrengthCombo();
            }
            RenderRaKatex();
        }

        private void OnTabRaChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to these two expressions trigger a re-render.
            if (e.PropertyName == "RelationalAlgebra" || e.PropertyName == "RelationalAlgebraMinimal")
                RenderRaKatex();
        }

        private void RaViewMode_Changed(object sender, RoutedEventArgs e)
        {
            // If more than one button reads as checked, Minimal SQL wins over Minimal, and Plain
            // is the fallback. The null checks allow this to run while controls are still null
            // during XAML loading.
            if (RaViewMinimalSql?.IsChecked == true)
                _raViewMode = 2;
            else if (RaViewMinimal?.IsChecked == true)
                _raViewMode = 1;
            else
                _raViewMode = 0;

            // Mode 2 shows SQL text, so the WebView is hidden and the plain SQL box takes its
            // place; modes 0 and 1 do the reverse.
            if (RaWebView != null)
                RaWebView.Visibility = _raViewMode == 2 ? Visibility.Collapsed : Visibility.Visible;
            if (RaMinimalSqlBox != null)
                RaMinimalSqlBox.Visibility = _raViewMode == 2 ? Visibility.Visible : Visibility.Collapsed;
            RenderRaKatex();
        }

        private void RaStrength_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Leaves the tab unchanged while the combo is being synced from it, or when no tab is
            // selected.
            if (_raStrengthSyncing) return;
            if (VM.SelectedSqlTab is not { } tab) return;
            // Combo indexes map 1 to Moderate and 2 to Strong. Any other index, including -1
            // for no selection or a missing combo, falls back to Conservative. SyncRaStrengthCombo
            // uses the same mapping in reverse, and the two must stay in step.
            tab.RaStrength = (RaStrengthCombo?.SelectedIndex ?? 0) switch
            {
                1 => RaStrength.Moderate,
                2 => RaStrength.Strong,
                _ => RaStrength.Conservative,
            };
            // Rendering again right after the strength changes makes the panel reflect the new
            // strength.
            RenderRaKatex();
        }

        private void SyncRaStrengthCombo()
        {
            if (RaStrengthCombo == null || _subscribedRaTab == null) return;
            // The flag brackets the index write so that RaStrength_Changed ignores the change it
            // causes.
            _raStrengthSyncing = true;
            RaStrengthCombo.SelectedIndex = _subscribedRaTab.RaStrength switch
            {
                RaStrength.Moderate   => 1,
                RaStrength.Strong     => 2,
                _                     => 0,
            };
            _raStrengthSyncing = false;
        }

        /// <summary>
        /// Maps the view mode to the tab's text. With mode 1 and no subscribed tab, for example,
        /// the result is an empty string.
        /// </summary>
        private string CurrentRaText() => _raViewMode switch
        {
            1 => _subscribedRaTab?.RelationalAlgebraMinimal ?? string.Empty,
            2 => _subscribedRaTab?.RelationalAlgebraMinimalSql ?? string.Empty,
            _ => _subscribedRaTab?.RelationalAlgebra ?? string.Empty,
        };

        /// <summary>
        /// Messages go to the currently selected tab, which after SubscribeSelectedTabRa is the
        /// same tab the panel shows.
        /// </summary>
        private void RaSay(string message)
        {
            if (VM.SelectedSqlTab is { } tab)
                tab.StatusMessage = message;
        }

        private void RaCopy_Click(object sender, RoutedEventArgs e)
        {
            var text = CurrentRaText();
            // Blank or whitespace text is treated as nothing to copy and produces a hint instead
            // of clearing the clipboard.
            if (string.IsNullOrWhiteSpace(text))
            {
                RaSay(L.T("Ra_NothingToCopy", "복사할 게 없어요 — 먼저 F6 으로 실행계획을 뽑아 주세요"));
                return;
            }
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so the failure is reported on the tab instead of escaping.
                Clipboard.SetText(text);
                RaSay(L.T("Ra_Copied", "클립보드에 복사했어요"));
            }
            catch (Exception ex)
            {
                RaSay(L.F("Ra_CopyFailed", "복사하지 못했어요: {0}", new object[] { ex.Message }));
            }
        }

        private void RaInsertToEditor_Click(object sender, RoutedEventArgs e)
        {
            // The minimal SQL is inserted whatever view mode is selected, so the button works even
            // while the plain or intuitive form is shown.
            var sql = _subscribedRaTab?.RelationalAlgebraMinimalSql ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sql))
            {
                RaSay(L.T("Ra_NoMinimalSql", "보여줄 최소식 SQL 이 없어요 — 위 안내를 봐 주세요"));
                return;
            }
            // 실현된 새 SQL만 — 원문 SQL 은 건드리지 않는다(조언자 규칙).
            InsertIntoEditor(Environment.NewLine + sql + Environment.NewLine);
        }
    }
}
