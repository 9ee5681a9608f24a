using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelraFen.UI.Help;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;
using Microsoft.Web.WebView2.Core;

namespace MelraFen.UI.Views
{
    /// <summary>
    /// 도움말 뷰어 — WebView2로 도움말 문서를 표시하고 목차(TOC)와 영역 탭으로 이동한다.
    /// WebView2 불가 시 HelpViewerPanel로 폴백.
    /// </summary>
    public partial class HelpViewerWindow : Window
    {
        // 오프라인·smoke-test 전용 폴백 강제 훅.
        // - 내부 플래그(ForceFallbackForTest) 또는 환경변수 중 어느 하나가 참이면 폴백을 강제한다.
        // - 운영 경로에서는 두 값 모두 항상 false/unset이므로 기존 동작(WebView2 → HelpViewerPanel 폴백)을 변경하지 않는다.
        internal static bool ForceFallbackForTest;
        /// <summary>
        /// Only the exact value "1" forces the fallback; any other value, including "true", leaves
        /// the WebView2 path in place.
        /// </summary>
        private const string ForceFallbackEnvVar = "SOLDALOR_HELP_FORCE_FALLBACK";

        /// <summary>
        /// Set only after the WebView2 core is created and the virtual host is mapped, so later
        /// loads can assume CoreWebView2 exists.
        /// </summary>
        private bool _webReady;
        private bool _usingFallback;
        private string? _loadedLang;
        private bool _suppressTocNavigation;      // 코드에 의한 선택 변경 시 TOC 핸들러 재진입 방지
        /// <summary>
        /// Cleared before every Navigate and set only on a successful NavigationCompleted, so
        /// scripts never target a half-loaded document.
        /// </summary>
        private bool _htmlReady;                  // 문서가 로드돼 스크립트 실행 가능한 상태인지
        /// <summary>
        /// Holds only the latest request; an earlier pending destination is overwritten and never
        /// applied.
        /// </summary>
        private string? _pendingDest;             // 로드 전 요청된 명명 대상(로드 후 적용)
        private string? _currentDest;
        private DependencyPropertyDescriptor? _titleDpd;   // 언어 전환 감지(MainWindow와 동일 관용구)

        // 현재 활성 영역(HelpTab이 설정) — TOC 구성/HTML 영역 전환의 단일 진실
        private HelpArea _activeArea = HelpArea.General;

        /// <summary>
        /// Sections carry their topics in Children; topic nodes keep an empty Children list and
        /// never set IsCurrentSection.
        /// </summary>
        private sealed class TocNode : INotifyPropertyChanged
        {
            private bool _isCurrentSection;   // 현재 보고 있는 장(Section) 강조(Task 14)

            public TocNode(bool isSection, string sectionKey, string dest, string title)
            {
                IsSection = isSection;
                SectionKey = sectionKey;
                Dest = dest;
                Title = title;
            }

            public bool IsSection { get; }
            public string SectionKey { get; }
            public string Dest { get; }
            public string Title { get; }

            /// <summary>현재 보고 있는 장(Section)이면 true → 굵게 표시(Task 14). 주제 노드는 항상 false.</summary>
            public bool IsCurrentSection
            {
                get => _isCurrentSection;
                set
                {
                    // Raising PropertyChanged only on a real change keeps HighlightCurrentSection
                    // from re-rendering every section on each call.
                    if (_isCurrentSection == value) return;
                    _isCurrentSection = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrentSection)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            public List<TocNode> Children { get; } = new();
        }

        private List<TocNode> _sections = new();

        public HelpViewerWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooked first so a second Loaded event cannot register the title listener twice or
            // start a second viewer initialization.
            Loaded -= OnLoaded;
            BuildToc();
            // A Title change is taken as the signal that the language switched, because there is
            // no separate language event here.
            _titleDpd = DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window));
            _titleDpd?.AddValueChanged(this, OnLanguageMaybeChanged);
            await InitializeViewerAsync();
        }

        private void BuildToc()
        {
            var lm = LocalizationManager.Current;
            var sections = new List<TocNode>();
            TocNode? currentSection = null;

            foreach (var topic in HelpCatalog.Topics)
            {
                if (HelpCatalog.AreaOf(topic.SectionKey) != _activeArea) continue;

                // Topics are grouped by comparing with the previous topic only, so one section's
                // topics must sit next to each other in HelpCatalog.Topics; a split run yields two
                // section nodes with the same key.
                if (currentSection == null || !string.Equals(currentSection.SectionKey, topic.SectionKey, StringComparison.Ordinal))
                {
                    // "sec-" and "topic-" prefixes must match element ids in the help document, or
                    // NavigateToDest finds nothing and does not scroll.
                    currentSection = new TocNode(isSection: true, topic.SectionKey, dest: "sec-" + topic.SectionKey, L.T(topic.SectionKey, topic.SectionFallback));
                    sections.Add(currentSection);
                }
                currentSection.Children.Add(new TocNode(isSection: false, topic.SectionKey, dest: "topic-" + topic.Id, L.T(topic.TitleKey, topic.TitleFallback)));
            }

            // Replacing ItemsSource can raise SelectedItemChanged; the flag keeps that from
            // navigating the browser.
            _suppressTocNavigation = true;
            _sections = sections;
            TocTree.ItemsSource = sections;
            _suppressTocNavigation = false;
        }

        private void TocTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_suppressTocNavigation) return;
            if (e.NewValue is not TocNode node) return;

            HighlightCurrentSection(node.SectionKey);

            NavigateToDest(node.Dest);
        }

        private void HighlightCurrentSection(string sectionKey)
        {
            foreach (var s in _sections)
            {
                s.IsCurrentSection = string.Equals(s.SectionKey, sectionKey, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// 도움말 3영역 전환(Task 14). 창이 아직 InitializeComponent 도중이면
        /// TocTree가 null일 수 있으니 initializing 가드를 둔다.
        /// </summary>
        private void HelpTab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still running, before TocTree is
            // assigned.
            if (TocTree == null) return;
            if (sender == HelpTabTuning) _activeArea = HelpArea.Tuning;
            else if (sender == HelpTabPlsql) _activeArea = HelpArea.Plsql;
            else _activeArea = HelpArea.General;

            BuildToc();
            // Run without awaiting; its script errors are swallowed inside ShowActiveAreaAsync.
            _ = ShowActiveAreaAsync(navigateTop: true);
        }

        /// <summary>
        /// 활성 영역을 HTML 섹션으로 전환하고(ShowArea JS), 필요 시 해당 영역의 첫 주제로 이동한다.
        /// HTML(뷰어) 경로 전용 — 폴백 경로에서는 영역별 TOC 구성(BuildToc)만 수행한다.
        /// </summary>
        private async System.Threading.Tasks.Task ShowActiveAreaAsync(bool navigateTop)
        {
            // The area script runs only when a document is loaded in the browser; in fallback only
            // the TOC is rebuilt and NavigateToDest returns early.
            if (!_usingFallback && _webReady && _htmlReady && Web?.CoreWebView2 != null)
            {
                try
                {
                    var script = ShowAreaScript(_activeArea);
                    await Web.CoreWebView2.ExecuteScriptAsync(script);
                }
                catch { /* no-op — 아직 로드 중 등 */ }
            }

            if (navigateTop)
            {
                // Takes the first catalog topic of the area, which matches the first TOC section
                // because BuildToc walks the catalog in the same order.
                var firstSection = FirstSectionKeyOfActiveArea();
                if (firstSection != null)
                {
                    HighlightCurrentSection(firstSection);
                    NavigateToDest("sec-" + firstSection);
                }
            }
        }

        private string? FirstSectionKeyOfActiveArea()
        {
            foreach (var topic in HelpCatalog.Topics)
            {
                if (HelpCatalog.AreaOf(topic.SectionKey) == _activeArea) return topic.SectionKey;
            }
            return null;
        }

        private static string AreaString(HelpArea area) => area switch
        {
            HelpArea.Tuning => "tuning",
            HelpArea.Plsql => "plsql",
            _ => "general"
        };

        /// <summary>
        /// The area name is JSON-encoded so it becomes a quoted JavaScript string literal, e.g.
        /// "tuning".
        /// </summary>
        private static string ShowAreaScript(HelpArea area) =>
            "window.__helpShowArea(" + JsonEsc(AreaString(area)) + ");";

        private async void NavigateToDest(string dest)
        {
            if (_usingFallback || string.IsNullOrEmpty(dest)) return;
            // Recorded even when the document is not ready, so a language reload can restore the
            // same position.
            _currentDest = dest;
            if (!_htmlReady)
            {
                _pendingDest = dest;   // 로드 완료 시 적용
                return;
            }
            var script =
                "(function(){var e=document.getElementById(" + JsonEsc(dest) + ");" +
                "if(e){" +
                // 해당 섹션(대상의 근접 부모 .help-area)으로 영역 탭을 맞춘 뒤 스크롤(Task 14)
                "var a=e.closest?e.closest('.help-area'):null;" +
                "if(a){var xs=document.querySelectorAll('.help-area');" +
                "for(var i=0;i<xs.length;i++){xs[i].style.display=(xs[i]===a)?'':'none';}}" +
                "e.scrollIntoView({block:'start'});}})();";
            // Errors are swallowed so a failed scroll never surfaces from this async void handler.
            try { await Web.CoreWebView2.ExecuteScriptAsync(script); } catch { /* no-op */ }
        }

        // System.Text.Json이 이미 참조돼 있으므로 추가 NuGet 없이 안전 이스케이프
        private static string JsonEsc(string s) => JsonSerializer.Serialize(s);

        private async Task InitializeViewerAsync()
        {
            ShowStatus(L.T("Help_Viewer_Preparing", "도움말을 준비하고 있어요…"));
            try
            {
                // Throwing here sends the forced case through the same FallbackToPanel path as a
                // real WebView2 failure.
                if (IsFallbackForced()) throw new InvalidOperationException("폴백 강제 유발(스모크): WebView2 경로를 건너뜁니다.");

                var env = await WebView2Env.GetAsync();
                await Web.EnsureCoreWebView2Async(env);
                HelpPdfPaths.EnsureFolders();
                // Maps the help folder to the host name help.local; DenyCors keeps other origins
                // from reading these files.
                Web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "help.local", HelpPdfPaths.HelpFolder, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
                Web.CoreWebView2.NavigationCompleted += OnWebNavigationCompleted;
                _webReady = true;
                await LoadCurrentLanguageAsync();
            }
            catch (Exception ex) { FallbackToPanel(ex); }
        }

        private async Task LoadCurrentLanguageAsync()
        {
            if (!_webReady || _usingFallback) return;
            var lang = LocalizationManager.Current;
            ShowStatus(L.T("Help_Viewer_Preparing", "도움말을 준비하고 있어요…"));
            try
            {
                var url = await HelpPdfService.EnsurePdfUrlAsync(lang, default);
                // 새 문서 로드: 준비 상태를 비우고, 현재 대상은 로드 완료 후 다시 적용한다.
                _htmlReady = false;
                // Carries the current position across the reload so the new-language document
                // opens at the same destination.
                _pendingDest = _currentDest;
                _loadedLang = lang;
                // Readiness comes back through OnWebNavigationCompleted, not from this call.
                Web.CoreWebView2.Navigate(url);
                ShowWeb();
            }
            catch (Exception ex) { FallbackToPanel(ex); }
        }

        private async void OnWebNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation leaves _htmlReady false, so pending destinations stay queued.
            if (!e.IsSuccess) return;
            _htmlReady = true;
            // HTML 영역 전환: 로드 직후 활성 영역으로 맞춤.
            if (Web?.CoreWebView2 != null)
            {
                try
                {
                    var script = ShowAreaScript(_activeArea);
                    await Web.CoreWebView2.ExecuteScriptAsync(script);
                }
                catch { /* no-op — 로드 직후 페이지가 아직 준비 안 됨 등 */ }
            }
            var dest = _pendingDest;
            // Cleared before navigating so the destination is applied once per load.
            if (dest != null) { _pendingDest = null; NavigateToDest(dest); }
        }

        private void OnLanguageMaybeChanged(object? sender, EventArgs e)
        {
            // 언어가 바뀌면 TOC를 다시 만들고(섹션/주제 텍스트 같은 Text 갱신), 로드된 언어와 다르면 로드 갱신
            BuildToc();
            // The TOC is still rebuilt in fallback, but a reload is skipped unless WebView2 is
            // ready.
            if (_usingFallback || !_webReady) return;
            // A Title change that keeps the same language only refreshes the TOC text.
            if (string.Equals(LocalizationManager.Current, _loadedLang, StringComparison.Ordinal)) return;
            _ = LoadCurrentLanguageAsync();
        }

        private void FallbackToPanel(Exception reason)
        {
            // Guards against a second call, which would otherwise build a second panel and another
            // Close handler.
            if (_usingFallback) return;
            _usingFallback = true;
            var panel = new HelpViewerPanel();
            // 패널 버튼(닫기) → 창 닫기.
            panel.CloseRequested += (_, _) => Close();
            FallbackHost.Content = panel;
            TocTree.Visibility = Visibility.Collapsed;
            TocSplitter.Visibility = Visibility.Collapsed;
            // Collapsing TocTree alone leaves its column width in place; setting it to 0 removes
            // the blank space.
            TocColumn.Width = new System.Windows.GridLength(0);   // 폴백 시 TOC 열/스플리터 폭 0(Task 14)
            HelpTabStrip.Visibility = Visibility.Collapsed;       // 폴백 시 영역 탭 숨김(Task 14)
            FallbackHost.Visibility = Visibility.Visible;
            StatusOverlay.Visibility = Visibility.Collapsed;
            Web.Visibility = Visibility.Collapsed;
        }

        // 오프라인·smoke-test 전용 폴백 강제 훅.
        // - 내부 플래그 또는 환경변수 중 하나라도 참이면 폴백 강제.
        // - 운영 경로에서는 ForceFallbackForTest가 항상 false이고 ForceFallbackEnvVar가 설정되지 않아 기존대로 WebView2 경로를 탄다.
        private static bool IsFallbackForced() =>
            ForceFallbackForTest
            || string.Equals(Environment.GetEnvironmentVariable(ForceFallbackEnvVar), "1", StringComparison.Ordinal);

        private void ShowStatus(string text)
        {
            StatusText.Text = text;
            StatusOverlay.Visibility = Visibility.Visible;
            // The browser is hidden while the status shows and comes back only through ShowWeb.
            Web.Visibility = Visibility.Collapsed;
        }

        private void ShowWeb()
        {
            StatusOverlay.Visibility = Visibility.Collapsed;
            Web.Visibility = Visibility.Visible;
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            _titleDpd?.RemoveValueChanged(this, OnLanguageMaybeChanged);
            _titleDpd = null;
            // Both the handler removal and Dispose are wrapped so a failing teardown does not
            // throw from Closed.
            try { if (Web?.CoreWebView2 != null) Web.CoreWebView2.NavigationCompleted -= OnWebNavigationCompleted; } catch { }
            try { Web?.Dispose(); } catch { }
        }
    }
}
