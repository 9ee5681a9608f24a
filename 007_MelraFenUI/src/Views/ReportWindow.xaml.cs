/*
 * Covers construction, connection switching, window sizing and the ERD tab. ApplyConnectionAsync
 * stores the connection, rebuilds the session holder, and attaches or detaches the picker.
 * DrawErdAsync borrows a lease, loads an ErdModel of the picked tables and their neighbours, and
 * draws it in a WebView2 host kept for the window's life. ErdExport_Click writes PNG, SVG and PDF
 * from that host, and PlantUML and erwin DDL from the model. A selection fingerprint and time
 * taken when drawing let export warn when the pick changed afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Report;
using MelraFen.Core.Report.Picker;
using MelraFen.Diagrams;
using MelraFen.Diagrams.Erd;
using MelraFen.Diagrams.Report;
using MelraFen.Providers.Oracle;
using MelraFen.UI.Helpers;
using MelraFen.UI.Report;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views
{
    public partial class ReportWindow : Window
    {
        // 「모두 포함(여러 단계)」을 고른 때의 이웃 단계 수 — 제한 없음이 아니라 닿는 곳까지 전부입니다.
        private const int ErdAllHops = 64;

        /// <summary>
        /// WebView2 host for the ERD preview. It is created on the first draw that reaches it and
        /// reused after that, and disposed when the window closes. PNG, SVG and PDF exports read
        /// from it.
        /// </summary>
        private ErdRenderHost _erdHost;
        /// <summary>
        /// Last loaded model. Non-null allows redraws when the scope or column options change. A
        /// model with entities enables export.
        /// </summary>
        private ErdModel _erdModel;
        /// <summary>
        /// Result of the last draw call, kept after each draw.
        /// </summary>
        private ErdDrawResult _erdDraw;
        /// <summary>
        /// Token source of the running ERD draw. While it is set, both ERD buttons are disabled.
        /// </summary>
        private CancellationTokenSource _erdDrawing;
        /// <summary>
        /// Token source of the running ERD export. While it is set, the export button is disabled.
        /// </summary>
        private CancellationTokenSource _erdExporting;
        /// <summary>
        /// Folder of the last ERD export. The ERD open-folder button prefers it over the box.
        /// </summary>
        private string _erdLastFolder;

        /// <summary>
        /// Store of recent reports. In this window only the spec export writes to it.
        /// </summary>
        private readonly RecentReportStore _recentStore = new RecentReportStore();

        // ERD를 그린 때의 선택 지문 — 그린 뒤 선택이 바뀌었으면 내보낼 때 알려 줍니다.
        private string _erdDrawnSelection;
        /// <summary>
        /// Local time of the last successful model load. It is used in the status text, the default
        /// file name and the changed-selection notice.
        /// </summary>
        private DateTime _erdDrawnAt;

        /// <summary>
        /// Status refreshes are wired to every selection change here. The ERD button refresh is
        /// added later in InitErdTab.
        /// </summary>
        public ReportWindow()
        {
            InitializeComponent();
            Picker.SelectionChanged += Picker_SelectionChanged;
        }

        /// <summary>
        /// Any value other than the three tabs throws ArgumentOutOfRangeException.
        /// </summary>
        public void SelectTab(ReportTab tab) => ReportTabs.SelectedItem = tab switch
        {
            ReportTab.Spec => TabSpec,
            ReportTab.Erd => TabErd,
            ReportTab.Complexity => TabComplexity,
            _ => throw new ArgumentOutOfRangeException(nameof(tab), tab, "알 수 없는 보고서 탭이에요."),
        };

        /// <summary>
        /// Stores the connection and rebuilds sessions first, so the picker attaches to the new
        /// holder. With no connection, the bar shows whyUnavailable or the default text. The open
        /// button appears only when no reason was given, and the picker is detached. With a
        /// connection, the picker is attached and told whether the repository is the same instance
        /// as before.
        /// </summary>
        public async Task ApplyConnectionAsync(ReportConnection conn, string whyUnavailable = null)
        {
            _conn = conn;
            ReplaceSessions(conn);
            if (conn is null)
            {
                NoConnectionText.Text = whyUnavailable ?? L.T("Report_NoConnection", "접속된 데이터베이스가 없습니다. 보고서를 만들려면 먼저 접속해야 합니다.");
                BtnOpenConnection.Visibility = whyUnavailable is null ? Visibility.Visible : Visibility.Collapsed;
                NoConnectionBar.Visibility = Visibility.Visible;
                Picker.Detach(L.T("Report_Pick_NoConnection", "접속이 없어 목록을 읽지 않았습니다 — 「없음」이 아닙니다."));
                UpdateStatus();
                return;
            }

            // With a live connection the open button stays visible, so the user can switch
            // connections.
            BtnOpenConnection.Visibility = Visibility.Visible;
            NoConnectionBar.Visibility = Visibility.Collapsed;

            // 접속의 객체 저장소가 바뀌었는지를 목록에 알립니다.
            var pickerRepository = ReferenceEquals(_pickerRepository, conn.Objects)
                ? PickerConnectionChange.SameConnection
                : PickerConnectionChange.DifferentConnection;
            _pickerRepository = conn.Objects;
            // The picker borrows sessions through OpenBuildScopeAsync, the same path the builds
            // use.
            await Picker.AttachAsync(OpenBuildScopeAsync, pickerRepository);
            UpdateStatus();
        }

        // ────────────────────────────── 생명주기 ──────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded may come again. InitErdTab guards its one-time wiring, while the texts and
            // default folders are simply set again.
            ClampToWorkArea();
            SpecPlaceholderText.Text = L.T("Report_Spec_NoPreviewYet", "왼쪽에서 오브젝트를 고르고 「미리보기 만들기」를 누르세요. 여기 보이는 것이 곧 인쇄될 모양입니다.");
            InitErdTab();
            // 빈 저장 위치 칸은 기본 폴더로 미리 채워 둡니다.
            if (string.IsNullOrWhiteSpace(ExportFolderBox.Text)) ExportFolderBox.Text = ReportExportPaths.DefaultFolder();
            UpdateStatus();
        }

        // 기본 크기를 작업 영역 안으로 줄여, 창이 화면 밖으로 나가지 않게 합니다.
        private const double WorkAreaRatio = 0.90;
        /// <summary>
        /// Size used when there is no owner with a measured size.
        /// </summary>
        private const double PreferredWidth = 1100;
        private const double PreferredHeight = 720;

        /// <summary>
        /// Prefers the owner's size minus 30 pixels, or 1100×720 without a sized owner. The result
        /// is capped at 90% of the work area but never goes below MinWidth or MinHeight. For
        /// example, an owner 1400 wide on a 1280-wide work area gives min(1370, 1152) = 1152. If
        /// any edge then falls outside the work area, the window is centred in it.
        /// </summary>
        private void ClampToWorkArea()
        {
            var work = SystemParameters.WorkArea;
            double preferredWidth = Owner is { ActualWidth: > 0 } owner ? owner.ActualWidth - 30 : PreferredWidth;
            double preferredHeight = Owner is { ActualHeight: > 0 } ownerOfHeight ? ownerOfHeight.ActualHeight - 30 : PreferredHeight;
            Width = Math.Max(MinWidth, Math.Min(preferredWidth, work.Width * WorkAreaRatio));
            Height = Math.Max(MinHeight, Math.Min(preferredHeight, work.Height * WorkAreaRatio));
            if (Left < work.Left || Top < work.Top || Left + Width > work.Right || Top + Height > work.Bottom)
            {
                Left = work.Left + (work.Width - Width) / 2;
                Top = work.Top + (work.Height - Height) / 2;
            }
        }

        // ────────────────────────────── ERD 탭 ──────────────────────────────

        private bool _erdInitialized; // Loaded가 다시 와도 한 번만 초기화
        /// <summary>
        /// Set once by PickerPanel_Loaded so its selection handler is added only once.
        /// </summary>
        private bool _pickerPanelWired;

        /// <summary>
        /// The placeholder text and default folder are set again on every call. The selection,
        /// Closing and Closed handlers are added only on the first call. Closing cancels the ERD
        /// draw and export, and Closed disposes the render host.
        /// </summary>
        private void InitErdTab()
        {
            ErdPlaceholderText.Text = L.T("Report_Erd_NotDrawnYet", "왼쪽에서 테이블을 고르고 「그리기」를 누르세요. 그림은 용지에 맞추지 않고 원래 크기로 그립니다.");
            if (string.IsNullOrWhiteSpace(ErdExportFolderBox.Text)) ErdExportFolderBox.Text = ReportExportPaths.DefaultFolder();
            if (_erdInitialized) return;
            _erdInitialized = true;
            Picker.SelectionChanged += (_, _) => UpdateErdButtons();
            Closing += (_, _) =>
            {
                _erdDrawing?.Cancel();
                _erdExporting?.Cancel();
            };
            Closed += async (_, _) =>
            {
                if (_erdHost != null) await _erdHost.DisposeAsync();
            };
            // The encoding note and the buttons are set once the flag is up, so UpdateErdButtons
            // no longer returns early.
            UpdateErdEncodingNote();
            UpdateErdButtons();
        }

        /// <summary>
        /// Drawing needs a connection, a pick and no running draw. Export needs a model with
        /// entities, with neither a draw nor an export running.
        /// </summary>
        private void UpdateErdButtons()
        {
            if (!_erdInitialized) return; // 초기화 전의 이른 호출은 거릅니다
            BtnErdDraw.IsEnabled = _conn != null && Picker.SelectedCount > 0 && _erdDrawing == null;
            BtnErdExport.IsEnabled = _erdModel is { Entities.Count: > 0 } && _erdExporting == null && _erdDrawing == null;
        }

        // ────────────────────────────── ERD 그리기 ──────────────────────────────

        private int ErdHops() =>
            RadErdSelected.IsChecked == true ? 0 :
            RadErdAll.IsChecked == true ? ErdAllHops :
            1;

        private bool ErdShowColumns() => ChkErdShowColumns.IsChecked != false; // 정해지지 않은 상태는 켜짐으로 봅니다

        /// <summary>
        /// Redrawing goes through DrawErdAsync, so the model is read again through a new lease
        /// rather than reused from _erdModel.
        /// </summary>
        private async void ErdShowColumns_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || !_erdInitialized || _erdModel is null) return;
            await DrawErdAsync(); // 이미 그린 것이 있을 때만 다시 그립니다
        }

        /// <summary>
        /// An order-independent fingerprint of the pick. Items in 'schema.name' form are sorted
        /// ordinally and joined with '|', so B.T2 and A.T1 in either order give 'A.T1|B.T2'.
        /// </summary>
        private static string SelectionKey(IReadOnlyList<ObjectName> picked) =>
            string.Join("|", picked.Select(p => p.Schema + "." + p.Name).OrderBy(x => x, StringComparer.Ordinal));

        /// <summary>
        /// Unlike the draw button, a scope change redraws without asking the picker to confirm.
        /// </summary>
        private async void ErdScope_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || !_erdInitialized || _erdModel is null) return;
            await DrawErdAsync(); // 이미 그린 것이 있을 때만 새 범위로 다시 그립니다
        }

        /// <summary>
        /// Asks the picker to confirm the current count first. Declining leaves any drawing on
        /// screen as it is.
        /// </summary>
        private async void ErdDraw_Click(object sender, RoutedEventArgs e)
        {
            if (!await Picker.ConfirmBuildAsync(Picker.SelectedCount)) return;
            await DrawErdAsync();
        }

        /// <summary>
        /// Borrows a lease and loads the model for the picked tables, expanded by the chosen hops
        /// in both directions. It records the fingerprint and time, shows notices, then draws in
        /// the host. An empty model, a host that cannot start, or a failed draw each switch to the
        /// placeholder with a reason. A new draw cancels the previous one.
        /// </summary>
        private async Task DrawErdAsync()
        {
            if (_conn is null)
            {
                ErdPlaceholderText.Text = L.T("Report_Erd_NeedConnection", "접속이 없어 ERD 를 그리지 않았습니다. 먼저 접속하십시오 — 「관계 없음」이 아닙니다.");
                return;
            }

            // This copy is used for both loading and the fingerprint, so later pick changes do not
            // affect this run.
            var picked = Picker.SelectedObjects; // 실행에 들어간 선택의 복사본
            if (picked.Count == 0)
            {
                StatusText.Text = L.T("Report_Erd_PickSomething", "ERD 를 그릴 테이블을 하나 이상 고르세요.");
                ErdPlaceholderText.Text = StatusText.Text;
                return;
            }

            // Cancelling the previous draw lets its own finally block clean up without clearing
            // this run's field.
            _erdDrawing?.Cancel();
            var cts = new CancellationTokenSource();
            _erdDrawing = cts;
            var ct = cts.Token;
            ErdProgress.Visibility = Visibility.Visible;
            ErdProgress.IsIndeterminate = true;
            UpdateErdButtons();
            try
            {
                // The lease comes from the same holder the spec builds use.
                var scope = await OpenBuildScopeAsync(ct);
                if (!scope.TryGetValue(out var lease))
                {
                    scope.TryGetFailure(out var why);
                    ErdPreview.Visibility = Visibility.Collapsed;
                    ErdPlaceholder.Visibility = Visibility.Visible;
                    ErdPlaceholderText.Text = BuildSessionFailedText(why);
                    StatusText.Text = ErdPlaceholderText.Text;
                    return;
                }
                ErdModel model;
                await using (lease)
                {
                    var loader = new ErdSourceLoader(lease.Objects, lease.ForeignKeys,
                        _conn.Classifier, _conn.ProviderName, lease.TableDetails, true);
                    // 0 hops loads only the picked tables, 1 adds direct neighbours, and the 'all'
                    // choice uses ErdAllHops.
                    var scopeTerms = ErdScope.Unlimited(picked, ErdHops(), ErdExpandDirection.Both);
                    // A Total of 0 means the loader is reading foreign keys, so the message names
                    // the schema instead of a count.
                    var progress = new Progress<ErdLoadProgress>(p =>
                        StatusText.Text = p.Total > 0
                            ? L.F("Report_Erd_Loading", "ERD 재료를 읽는 중 {0}/{1} · 지금: {2}", p.Done, p.Total, p.Current)
                            : L.F("Report_Erd_LoadingFk", "외래키를 읽는 중 · 스키마: {0}", p.Current));
                    model = await loader.LoadAsync(scopeTerms, L.T("Report_Erd_DocTitle", "ERD"), progress, ct);
                }
                // The model and fingerprint are stored before drawing. If the preview later fails,
                // PlantUML and DDL export still work from the model.
                _erdModel = model;
                _erdDrawnSelection = SelectionKey(picked);
                _erdDrawnAt = DateTime.Now;
                // 저장 이름은 비었을 때만 채웁니다.
                if (string.IsNullOrWhiteSpace(ErdExportNameBox.Text))
                    ErdExportNameBox.Text = ReportExportPaths.DefaultFileBase(picked, _erdDrawnAt, L.T("Report_Export_MultiSchema", "여러스키마"));
                // Notices are shown even when nothing gets drawn, because they carry the reason.
                ShowErdNotices(model);
                // With no entities, export stays disabled because UpdateErdButtons requires a
                // non-empty model.
                if (model.Entities.Count == 0)
                {
                    ErdPreview.Visibility = Visibility.Collapsed;
                    ErdPlaceholder.Visibility = Visibility.Visible;
                    ErdPlaceholderText.Text = L.T("Report_Erd_NothingDrawn", "ERD 를 그리지 않았습니다. 위 알림에 사유가 있습니다.");
                    ErdSizeText.Text = string.Empty;
                    return;
                }
                try
                {
                    // The host is created once and reused. Only these start-up exceptions are
                    // shown as a preview failure; others reach the general catch.
                    _erdHost ??= await ErdRenderHost.AttachAsync(ErdPreview);
                }
                catch (Exception ex) when (ex is InvalidOperationException or COMException or Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
                {
                    ShowErdPreviewFailure(ex.Message);
                    return;
                }
                ErdPreview.Visibility = Visibility.Visible;
                ErdPlaceholder.Visibility = Visibility.Collapsed;
                // Column display follows the checkbox. The draw honours ct, so a newer draw can
                // stop it.
                var draw = await _erdHost.DrawAsync(model, false, ErdViewerLabels(), ct, showColumns: ErdShowColumns());
                _erdDraw = draw;
                // A draw that fails or yields zero nodes counts as not drawn. Both the final error
                // and the first attempt's error are shown.
                if (!draw.Stat.Ok || draw.Stat.Nodes == 0)
                {
                    ErdPreview.Visibility = Visibility.Collapsed;
                    ErdPlaceholder.Visibility = Visibility.Visible;
                    ErdPlaceholderText.Text =
                        L.F("Report_Erd_DrawFailed", "ERD 를 그리지 못했습니다: {0}\n처음 시도의 사유: {1}", draw.Stat.Error ?? "?", draw.FirstError ?? "-") +
                        "\n" + L.T("Report_Erd_NarrowScopeHint", "테이블 수를 줄이거나 이웃 범위를 좁히면 그릴 수 있습니다.");
                    ErdSizeText.Text = string.Empty;
                    return;
                }
                // Reports the drawn size in pixels, as measured by the host.
                ErdSizeText.Text = L.F("Report_Erd_Size", "{0} × {1} px", draw.Stat.Width, draw.Stat.Height);
                var word = L.F("Report_Erd_Drawn", "ERD 를 그렸습니다: 테이블 {0} · 관계 {1} · 읽은 시각 {2}",
                    draw.Emitted.EntityCount, draw.Emitted.RelationCount,
                    _erdDrawnAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                // When the original identifiers could not be drawn, the host drew ASCII aliases
                // instead, and the status says so.
                if (draw.Style == ErdIdentifierStyle.AsciiAlias)
                    word += " · " + L.T("Report_Erd_AliasUsed", "원래 이름으로 그리지 못해 영문 별칭으로 그렸습니다(원래 이름은 그림의 범례에 있습니다)");
                StatusText.Text = word;
            }
            catch (OperationCanceledException)
            {
                // On cancellation the previous picture may stay on screen, and the message warns
                // about that.
                StatusText.Text = L.T("Report_Erd_Cancelled", "ERD 그리기를 멈췄습니다 — 화면의 그림은 이번 선택의 그림이 아닐 수 있습니다.");
            }
            catch (Exception ex)
            {
                ErdPreview.Visibility = Visibility.Collapsed;
                ErdPlaceholder.Visibility = Visibility.Visible;
                ErdPlaceholderText.Text = L.F("Report_Erd_Error", "ERD 를 만들지 못했습니다: {0}", ex.Message);
            }
            finally
            {
                ErdProgress.Visibility = Visibility.Collapsed;
                cts.Dispose();
                // The field is cleared only if no newer draw replaced it.
                if (ReferenceEquals(_erdDrawing, cts)) _erdDrawing = null;
                UpdateErdButtons();
            }
        }

        /// <summary>
        /// PNG, SVG and PDF come from the preview, so only PlantUML and erwin DDL can still be
        /// exported after this failure.
        /// </summary>
        private void ShowErdPreviewFailure(string reason)
        {
            ErdPreview.Visibility = Visibility.Collapsed;
            ErdPlaceholder.Visibility = Visibility.Visible;
            ErdPlaceholderText.Text = L.F("Report_Erd_PreviewFailed",
                "ERD 미리보기를 띄우지 못했습니다 (WebView2). PNG · SVG · PDF 는 미리보기 그림에서 나오므로 지금은 만들 수 없습니다. PlantUML 과 ERwin 용 DDL 은 만들 수 있습니다.\n사유: {0}", reason);
        }

        // 도식 보기 조작의 글자.
        private static DiagramLabels ErdViewerLabels() => new()
        {
            ViewerZoomIn = L.T("Diag_Viewer_ZoomIn", "확대"),
            ViewerZoomOut = L.T("Diag_Viewer_ZoomOut", "축소"),
            ViewerReset = L.T("Diag_Viewer_Reset", "초기화"),
            ViewerFit = L.T("Diag_Viewer_Fit", "전체 보기"),
            ViewerHint = L.T("Diag_Viewer_Hint", "드래그 = 이동 · 휠 = 확대/축소 · 더블클릭 = 초기화"),
            ViewerRenderFailed = L.T("Report_Erd_RenderFailedPrefix", "그리기 실패"),
            ViewerFindPlaceholder = L.T("Report_Erd_FindPlaceholder", "이름으로 찾기"),
            ViewerFindNone = L.T("Report_Erd_FindNone", "없음"),
        };

        /// <summary>
        /// Lists model notices sorted by Level, highest first, each with a glyph for its level.
        /// Non-stub entities whose columns come from the dictionary but have none are listed first
        /// in a single line. The bar is hidden when there is nothing to show.
        /// </summary>
        private void ShowErdNotices(ErdModel model)
        {
            var lines = new List<string>();
            foreach (var n in model.Notices.OrderByDescending(n => n.Level))
            {
                var glyph = n.Level == ErdNoticeLevel.Blocked ? "⛔ " :
                    n.Level == ErdNoticeLevel.Warn ? "⚠ " : "ⓘ ";
                lines.Add(glyph + n.Text);
            }

            // 컬럼을 하나도 읽지 못한 상자를 맨 앞에 알립니다.
            var zeroColumns = model.Entities
                .Where(e => e.Role != ErdEntityRole.Stub
                    && e.ColumnSource == ErdColumnSource.Dictionary
                    && e.Attributes.Count == 0)
                .Select(e => e.Owner + "." + e.Name)
                .ToList();
            if (zeroColumns.Count > 0)
                lines.Insert(0, "⚠ " + L.F("Report_Erd_ZeroColumns", "컬럼을 0개 읽은 상자: {0}. 인덱스처럼 테이블이 아닌 것을 골랐다면 ERD 에는 테이블만 넣으십시오.", string.Join(", ", zeroColumns)));

            // Lines are joined with the platform newline.
            ErdNoticeText.Text = string.Join(Environment.NewLine, lines);
            ErdNoticeBar.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Ctrl+P 를 눌러도 ERD 는 종이로 나가지 않음을 알려 줍니다.
        private void ErdTab_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The mask test also matches Ctrl+Shift+P and other Ctrl combinations, so no print
            // starts from this tab.
            if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                StatusText.Text = L.T("Report_Erd_NoPaperKey", "ERD 는 종이로 내보내지 않습니다. 그림 파일(PNG · SVG · PDF)로 내보내십시오.");
                e.Handled = true;
            }
        }

        // ────────────────────────────── ERD 내보내기 ──────────────────────────────

        private void ErdEncoding_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateErdEncodingNote();

        /// <summary>
        /// Index 2 selects UTF-8. Index 1 and any other index, including -1 when nothing is
        /// selected, select CP949.
        /// </summary>
        private ErwinDdlEncoding ErdEncoding() => CmbErdEncoding.SelectedIndex switch
        {
            1 => ErwinDdlEncoding.Cp949,
            2 => ErwinDdlEncoding.Utf8,
            _ => ErwinDdlEncoding.Cp949,
        };

        /// <summary>
        /// Shows a warning when UTF-8 is chosen, and a general note about matching erwin's encoding
        /// otherwise.
        /// </summary>
        private void UpdateErdEncodingNote()
        {
            if (ErdEncodingNoteText is null || CmbErdEncoding is null) return; // InitializeComponent 중에는 아직 없을 수 있습니다
            ErdEncodingNoteText.Text = ErdEncoding() == ErwinDdlEncoding.Utf8
                ? L.T("Report_Erd_Enc_Utf8Warn", "⚠ UTF-8 은 erwin 역공학이 에러 없이 빈 모델로 끝날 수 있다는 조사 결과가 있습니다. 권장은 CP949 입니다.")
                : L.T("Report_Erd_Enc_Note", "erwin 이 이 인코딩으로 읽어야 합니다. 다르면 한글이 깨지거나 모델이 비어 보일 수 있습니다. BOM 은 넣지 않습니다.");
        }

        /// <summary>
        /// Index 0 gives a scale of 1 and index 2 gives 4; any other index gives 2.
        /// </summary>
        private double ErdPngScale() => CmbErdPngScale.SelectedIndex switch { 0 => 1, 2 => 4, _ => 2 };

        /// <summary>
        /// A null result from the dialog leaves the box unchanged.
        /// </summary>
        private void ErdBrowse_Click(object sender, RoutedEventArgs e)
        {
            var picked = ReportExportPaths.PickFolder(this, ErdExportFolderBox.Text);
            if (picked != null) ErdExportFolderBox.Text = picked;
        }

        /// <summary>
        /// Refuses blank paths and folders that do not exist, rather than starting the shell on
        /// them.
        /// </summary>
        private void ErdOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = _erdLastFolder ?? ErdExportFolderBox.Text;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                StatusText.Text = L.F("Report_Export_FolderMissing", "폴더가 없습니다: {0}", folder);
                return;
            }
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }

        /// <summary>
        /// Exports the drawn model, not the current pick, to each chosen format in a fixed order:
        /// PNG, SVG, PDF, PlantUML, then erwin DDL. The local Do handles one format: it picks a
        /// unique path, writes the progress text, runs the job, verifies the file, and collects the
        /// result line and notices. Job exceptions become failures, and cancellation stops the
        /// remaining formats.
        /// </summary>
        private async void ErdExport_Click(object sender, RoutedEventArgs e)
        {
            if (_erdModel is not { Entities.Count: > 0 } model)
            {
                StatusText.Text = L.T("Report_Erd_NothingToExport", "먼저 ERD 를 그리세요. 내보내는 것은 화면에 그린 그 그림입니다.");
                return;
            }

            bool wantPng = ChkErdPng.IsChecked == true;
            bool wantSvg = ChkErdSvg.IsChecked == true;
            bool wantPdf = ChkErdPdf.IsChecked == true;
            bool wantPuml = ChkErdPlantUml.IsChecked == true;
            bool wantErwin = ChkErdErwin.IsChecked == true;
            if (!(wantPng || wantSvg || wantPdf || wantPuml || wantErwin))
            {
                StatusText.Text = L.T("Report_Erd_NoFormat", "내보낼 형식을 하나 이상 고르세요 (PNG · SVG · PDF · PlantUML · ERwin 용 DDL).");
                return;
            }

            var folder = ErdExportFolderBox.Text.Trim();
            if (folder.Length == 0) folder = ReportExportPaths.DefaultFolder();
            ErdExportFolderBox.Text = folder;
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                StatusText.Text = L.F("Report_Export_FolderFailed", "저장 위치를 만들지 못했습니다: {0} · 사유: {1}", folder, ex.Message);
                return;
            }
            _erdLastFolder = folder;

            var notices = new List<string>();
            var lines = new List<string>();
            var baseNameInput = ErdExportNameBox.Text.Trim();
            if (baseNameInput.Length == 0)
                baseNameInput = ReportExportPaths.DefaultFileBase(Picker.SelectedObjects, _erdDrawnAt, L.T("Report_Export_MultiSchema", "여러스키마"));
            var baseName = ReportExportPaths.Sanitize(baseNameInput, out var renamed);
            if (renamed) notices.Add(L.F("Report_Export_Sanitized", "파일 이름에 쓸 수 없는 글자를 _ 로 바꿨습니다: {0}", baseName));
            ErdExportNameBox.Text = baseName;
            var suffix = L.T("Report_Erd_FileSuffix", "_ERD");

            // 그린 뒤 선택이 바뀌었으면 알려 줍니다 — 파일은 그린 그림 그대로입니다.
            if (!string.Equals(_erdDrawnSelection, SelectionKey(Picker.SelectedObjects), StringComparison.Ordinal))
                notices.Add(L.F("Report_Erd_SelectionChanged", "그린 뒤에 고른 것이 바뀌었습니다. 파일은 {0} 에 그린 그림 그대로입니다 — 새 선택으로 내보내려면 먼저 「그리기」를 누르십시오.", _erdDrawnAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));

            // Set before UpdateErdButtons so the export button is disabled while exporting.
            _erdExporting = new CancellationTokenSource();
            var ct = _erdExporting.Token;
            int made = 0, failed = 0;
            // Number of chosen formats, used as the denominator in the progress text. With PNG and
            // PDF chosen it is 2, and the PDF step shows 2/2.
            int formatCount = new[] { wantPng, wantSvg, wantPdf, wantPuml, wantErwin }.Count(x => x);
            UpdateErdButtons();
            ErdProgress.Visibility = Visibility.Visible;
            ErdProgress.IsIndeterminate = true;
            try
            {
                // made + failed + 1 is this format's position, because each earlier format added
                // to exactly one of the two counters.
                async Task Do(string extensionTail, Func<string, Task<ErdFileResult>> job)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = ReportExportPaths.UniquePath(folder, baseName + suffix + extensionTail, out var uniqued);
                    if (uniqued) notices.Add(L.F("Report_Export_Renamed", "같은 이름의 파일이 있어 「{0}」로 저장했습니다 (덮어쓰지 않았습니다).", Path.GetFileName(path)));
                    StatusText.Text = L.F("Report_Export_Working", "내보내는 중 {0}/{1} · 지금: {2}",
                        made + failed + 1, formatCount, Path.GetFileName(path));
                    ErdFileResult r;
                    try { r = await job(path); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { r = ErdFileResult.Fail(ex.Message); }
                    // Verify checks the file on disk against the result. A non-null string is the
                    // shown problem.
                    var problem = ErdExportFiles.Verify(path, r);
                    if (problem == null)
                    {
                        made++;
                        lines.Add(L.F("Report_Export_LineOk", "✔ {0}  ({1})", path, ErdSizeWord(new FileInfo(path).Length)));
                    }
                    else
                    {
                        failed++;
                        lines.Add(L.F("Report_Export_LineFail", "✖ {0}: {1}", Path.GetFileName(path), problem));
                    }
                    // Notes are prefixed with the extension tail. Duplicates are dropped when the
                    // result text is built.
                    notices.AddRange(r.Notes.Select(n => extensionTail + " · " + n));
                }

                // PNG is read from the preview at the chosen scale. When the host suggests a lower
                // scale, that advice is added to the reason.
                if (wantPng) await Do(".png", async path =>
                {
                    if (_erdHost == null) return ErdFileResult.Fail(L.T("Report_Erd_NoPreview", "미리보기 그림이 없어 만들 수 없습니다. 먼저 ERD 를 그리세요."));
                    var scale = ErdPngScale();
                    var png = await _erdHost.GetPngAsync(scale, ct);
                    if (!png.Ok)
                    {
                        var why = png.Reason ?? "?";
                        if (png.SuggestLowerScale) why += " → " + L.T("Report_Erd_Png_LowerScale", "배율을 낮추거나 범위를 좁혀 보십시오.");
                        return ErdFileResult.Fail(why);
                    }
                    return ErdExportFiles.SaveBytes(path, png.Bytes);
                });
                if (wantSvg) await Do(".svg", async path =>
                {
                    if (_erdHost == null) return ErdFileResult.Fail(L.T("Report_Erd_NoPreview", "미리보기 그림이 없어 만들 수 없습니다. 먼저 ERD 를 그리세요."));
                    return ErdExportFiles.SaveText(path, await _erdHost.GetSvgAsync(ct));
                });
                // PDF needs the last draw to have succeeded, because its width and height are
                // passed along with the SVG.
                if (wantPdf) await Do(".pdf", async path =>
                {
                    var stat = _erdHost?.LastStat;
                    if (_erdHost == null || stat is not { Ok: true })
                        return ErdFileResult.Fail(L.T("Report_Erd_NoPreview", "미리보기 그림이 없어 만들 수 없습니다. 먼저 ERD 를 그리세요."));
                    var svg = await _erdHost.GetSvgAsync(ct);
                    return await ErdPdfExporter.ExportAsync(this, svg, stat.Width, stat.Height, path, ct);
                });
                // PlantUML and DDL are built synchronously from the model and wrapped in completed
                // tasks.
                if (wantPuml) await Do(".puml", path => Task.FromResult(SavePlantUml(model, path)));
                if (wantErwin) await Do("_erwin.sql", path => Task.FromResult(SaveErwinDdl(model, path)));
            }
            catch (OperationCanceledException)
            {
                lines.Add(L.T("Report_Export_Cancelled", "내보내기를 멈췄습니다. 이미 만든 파일은 그대로 남아 있습니다."));
            }
            finally
            {
                ErdProgress.Visibility = Visibility.Collapsed;
                _erdExporting?.Dispose();
                _erdExporting = null;
                UpdateErdButtons();
            }

            var summary = L.F("Report_Export_Done", "{0}개를 만들었습니다.", made);
            if (failed > 0) summary += " " + L.F("Report_Export_Failed", "{0}개는 실패했습니다.", failed);
            var sb = new StringBuilder();
            sb.AppendLine(summary);
            foreach (var l in lines) sb.AppendLine(l);
            if (notices.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(L.T("Report_Export_Notice", "⚠ 함께 알려드립니다"));
                // Distinct with ordinal comparison drops repeated notices, such as the same note
                // reported by several formats.
                foreach (var n in notices.Distinct(StringComparer.Ordinal)) sb.AppendLine("· " + n);
            }
            ErdExportResultText.Text = sb.ToString().TrimEnd();
            ErdExportResultPanel.Visibility = Visibility.Visible;
            // Unlike the spec export, UpdateStatus is not called here, so the summary is the final
            // status text.
            StatusText.Text = summary;
        }

        /// <summary>
        /// Emits every attribute with the original identifiers, and column display follows the
        /// checkbox. An emit with no entities fails. Otherwise the emitter's notices are copied
        /// onto the save result.
        /// </summary>
        private ErdFileResult SavePlantUml(ErdModel model, string path)
        {
            var emit = new PlantUmlIeEmitter().Emit(model, new ErdEmitOptions(
                MaxAttributes: int.MaxValue,
                IdentifierStyle: ErdIdentifierStyle.Original, ShowAttributes: ErdShowColumns()));
            if (emit.EntityCount == 0)
                return ErdFileResult.Fail(L.T("Report_Erd_NothingToExport", "먼저 ERD 를 그리세요. 내보내는 것은 화면에 그린 그 그림입니다."));
            // The with expression keeps the save outcome but replaces any notes SaveText set with
            // the emitter's notices.
            return ErdExportFiles.SaveText(path, emit.Text)
                with
                {
                    Notes = emit.Notices.Select(n => n.Text).ToList(),
                };
        }

        /// <summary>
        /// Writes the erwin DDL in the encoding picked on the tab. The plan's notices travel with the
        /// result, also when the file was written.
        /// </summary>
        private ErdFileResult SaveErwinDdl(ErdModel model, string path)
        {
            // The plan is made in memory first, stamped with the current time and the connection
            // label, which may be null.
            var plan = ErwinDdlWriter.Plan(model, new ErwinDdlOptions(ErdEncoding(), DateTime.Now, _conn?.ConnectionLabel));
            // When the plan cannot be saved, its notices are joined into the failure reason.
            if (!plan.CanSave)
                return ErdFileResult.Fail(L.T("Report_Erd_Erwin_Nothing", "DDL 로 쓸 테이블이 없습니다.") + " " +
                    string.Join(" ", plan.Notices.Select(n => n.Text)));
            return ErdExportFiles.FromErwin(ErwinDdlWriter.Save(plan, path), plan);
        }

        /// <summary>
        /// Same thresholds as SizeText, but formatted with the invariant culture. For example,
        /// 2,621,440 bytes gives 2.5 MB, and 2,000 bytes gives 1 KB.
        /// </summary>
        private static string ErdSizeWord(long bytes) => bytes < 1024 * 1024
            ? Math.Max(1, bytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB"
            : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }
}
