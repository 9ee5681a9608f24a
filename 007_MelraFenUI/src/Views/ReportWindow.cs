/*
 * Builds the spec and complexity reports from the objects chosen in the picker. A borrowed session
 * lease feeds a builder, the resulting SpecDocument is rendered to HTML for a WebView2 preview,
 * and that same document is exported to Excel and/or PDF files. Builds and exports keep their
 * token sources in _building and _exporting. UpdateStatus reads those fields, together with
 * _document and _previewReady, to enable buttons, so it runs after every state change. Both build
 * paths write the shared _document and _previewOptions, so export uses the last built document
 * with the options it was previewed with. Closing the window cancels pending work and drops the
 * session holder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Report;
using MelraFen.Core.Report.Picker;
using MelraFen.Diagrams.Report;
using MelraFen.Providers.Oracle;
using MelraFen.UI.Helpers;
using MelraFen.UI.Report;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views
{
    public partial class ReportWindow
    {
        /// <summary>
        /// Current connection. When it is null, every build handler returns at once and the build
        /// button stays disabled.
        /// </summary>
        private ReportConnection _conn;
        /// <summary>
        /// Hands out sessions for builds and for the picker. ReplaceSessions replaces it whenever
        /// the connection changes, and it is null when there is no connection.
        /// </summary>
        private ReportSessionHolder _sessions;
        /// <summary>
        /// Token source of the running spec or complexity build. It is non-null only while a build
        /// runs. Starting any new build cancels whatever this field points to.
        /// </summary>
        private CancellationTokenSource _building;
        /// <summary>
        /// Last successfully built document, from either the spec tab or the complexity tab. The
        /// status line and both export paths read it.
        /// </summary>
        private SpecDocument _document;
        /// <summary>
        /// True only after the spec preview page was navigated without error. Printing is allowed
        /// only while it is true.
        /// </summary>
        private bool _previewReady;
        /// <summary>
        /// HTML options the current preview was rendered with. Exports reuse them so files match
        /// the screen, and fall back to the current checkboxes when nothing was rendered yet.
        /// </summary>
        private SpecHtmlOptions _previewOptions;
        /// <summary>
        /// Token source of the running spec or complexity export. While it is non-null, the spec
        /// export button stays disabled.
        /// </summary>
        private CancellationTokenSource _exporting;
        /// <summary>
        /// Folder of the last spec or complexity export whose folder could be created. The
        /// open-folder buttons prefer it over the text in their box.
        /// </summary>
        private string _lastExportFolder;
        /// <summary>
        /// Object repository the picker was last attached to. It is compared by reference to tell
        /// the picker whether the connection changed.
        /// </summary>
        private IObjectRepository _pickerRepository;

        /// <summary>
        /// Virtual host names for the two preview WebViews. Each preview maps its fonts and page
        /// under its own host, so the two previews never share one.
        /// </summary>
        private const string PreviewHost = "report-preview.soldalor.local";
        private const string CxPreviewHost = "report-cx-preview.soldalor.local";

        /// <summary>
        /// Raised when the user asks to connect. The window only signals the request and does not
        /// open a connection itself.
        /// </summary>
        public event EventHandler ConnectionRequested;

        // ────────────────────────────── 고르기 칸 접기 ──────────────────────────────

        private void PickerPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for the same element. The flag stops the selection
            // handler from being added twice, which would update the rail twice per change.
            if (_pickerPanelWired) return;
            _pickerPanelWired = true;
            Picker.SelectionChanged += (_, _) => UpdatePickerRail();
            UpdatePickerRail();
        }

        /// <summary>
        /// A visible picker is collapsed and a collapsed one is expanded, matching the keyboard
        /// shortcut below.
        /// </summary>
        private void TogglePicker_Click(object sender, RoutedEventArgs e) =>
            SetPickerCollapsed(Picker.Visibility == Visibility.Visible);

        // Ctrl+Shift+L 로 고르기 칸을 접고 폅니다.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is involved, WPF reports Key.System and puts the real key in SystemKey, so
            // the real key is read from there.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // The modifiers must be exactly Ctrl+Shift. Ctrl+Alt+Shift+L, for example, does not
            // toggle.
            if (key == Key.L && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // Marking the key handled keeps it from also reaching the focused control.
                e.Handled = true;
                SetPickerCollapsed(Picker.Visibility == Visibility.Visible);
            }
        }

        /// <summary>
        /// Collapsing hides the picker and its splitter and lets the column shrink to the rail
        /// text. Expanding restores a 230-pixel column with a 190-pixel minimum. The tooltip and
        /// automation name are bound by resource key, so they update whenever those resources
        /// change. Focus moves to the search box only on expand.
        /// </summary>
        private void SetPickerCollapsed(bool collapse)
        {
            Picker.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
            PickerSplitter.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
            // A MinWidth of 190 would keep the Auto-width column from shrinking to the rail, so it
            // drops to 0 while collapsed.
            PickerColumn.MinWidth = collapse ? 0 : 190;
            PickerColumn.Width = collapse ? GridLength.Auto : new GridLength(230);
            PickerCollapsedText.Visibility = collapse ? Visibility.Visible : Visibility.Collapsed;
            BtnTogglePicker.Content = collapse ? "▶" : "◀";
            var tipKey = collapse ? "Report_Pick_ExpandTip" : "Report_Pick_CollapseTip";
            BtnTogglePicker.SetResourceReference(FrameworkElement.ToolTipProperty, tipKey);
            BtnTogglePicker.SetResourceReference(AutomationProperties.NameProperty, tipKey);
            UpdatePickerRail();
            if (!collapse) Picker.FocusSearch();
        }

        private void UpdatePickerRail()
        {
            // The count is refreshed on each selection change, so the rail stays current while the
            // picker is collapsed.
            PickerCollapsedText.Text = L.F("Report_Pick_CollapsedCount", "선택한 것 {0}개", Picker.SelectedCount);
        }

        // ────────────────────────────── 연결 ──────────────────────────────

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Running work is cancelled before the sessions it may be using are dropped.
            _building?.Cancel();
            _exporting?.Cancel();
            ReplaceSessions(null);
        }

        /// <summary>
        /// Builds a session holder for conn, or clears the field when conn is null. The previous
        /// holder is disposed without waiting. Only Oracle connections get catalog and table-detail
        /// reader factories; for any other provider those factories are null.
        /// </summary>
        private void ReplaceSessions(ReportConnection conn)
        {
            var old = _sessions;
            if (conn is null)
            {
                _sessions = null;
            }
            else
            {
                Func<IDbSession, IObjectCatalogReader> catalogReader = conn.Provider == DbProviderId.Oracle
                    ? db => new OracleObjectCatalogReader(db)
                    : null;
                Func<IDbSession, ITableDetailReader> tableDetailReader = conn.Provider == DbProviderId.Oracle
                    ? db => new OracleTableDetailReader(db)
                    : null;
                _sessions = new ReportSessionHolder(conn.OpenBuildScopeAsync, conn.Classifier, catalogReader,
                    null, null, tableDetailReader, null);
            }
            // 예전 세션은 기다리지 않고 닫습니다.
            if (old != null) _ = old.DisposeAsync().AsTask();
        }

        /// <summary>
        /// The builds and the picker borrow sessions through this method. Without a holder, it
        /// returns an Unknown outcome carrying the no-connection message instead of throwing.
        /// Callers therefore handle both cases through TryGetValue and TryGetFailure.
        /// </summary>
        private Task<QueryOutcome<ReportSessionLease>> OpenBuildScopeAsync(CancellationToken ct)
        {
            if (_sessions is null)
                return Task.FromResult(QueryOutcome<ReportSessionLease>.Unknown(
                    L.T("Report_NoConnection", "접속된 데이터베이스가 없습니다. 보고서를 만들려면 먼저 접속해야 합니다."), null, null));
            return _sessions.BorrowAsync(ct);
        }

        /// <summary>
        /// A session-limit failure gets a dedicated explanation. Any other failure shows its
        /// message, or '?' when the failure or its message is null.
        /// </summary>
        private static string BuildSessionFailedText(DbFailure why)
        {
            if (!ReportSessionHolder.IsSessionLimit(why))
                return L.F("Report_BuildSessionFailed", "보고서 전용 연결을 열지 못해 만들지 않았습니다 — {0}", why?.Message ?? "?");
            return L.T("Report_SessionLimit", "이 계정은 한 번에 열 수 있는 세션 수가 정해져 있습니다. 그래서 보고서용 세션을 더 열지 못했습니다. 다른 보고서 창이나 도구 창을 닫으세요. 잠시 뒤에 다시 하세요. 그래도 안 되면, DBA 에게 세션 수 한도를 늘려 달라고 하세요.");
        }

        private void Picker_SelectionChanged(object sender, EventArgs e) => UpdateStatus();

        /// <summary>
        /// Builds the status text from the pick count, the read time of the last document and its
        /// count of unread fields. For example, 3 picks and a document with 2 notes produce all
        /// three parts. It also sets buttons: build needs a connection, a pick and no running
        /// build; print needs a ready preview; export needs a document and no running export.
        /// </summary>
        private void UpdateStatus()
        {
            var text = L.F("Report_Status_Picked", "고른 것 {0}개", Picker.SelectedCount);
            if (_document != null)
                text += L.F("Report_Status_ReadAt", " · 읽은 시각 {0}", _document.GeneratedAt.ToString("HH:mm:ss"));
            if (_document != null && _document.Notes.Count > 0)
                text += L.F("Report_Status_Notices", " · 못 읽은 칸 {0}개", _document.Notes.Count);
            StatusText.Text = text;
            BtnBuildPreview.IsEnabled = _conn != null && Picker.SelectedCount > 0 && _building == null;
            BtnPrintSpec.IsEnabled = _previewReady;
            BtnExportSpec.IsEnabled = _document != null && _exporting == null;
        }

        // ────────────────────────────── 명세서 ──────────────────────────────

        private SpecHtmlOptions CurrentHtmlOptions() => new SpecHtmlOptions(
            ChkIncColumns.IsChecked == true,
            ChkIncIndexes.IsChecked == true,
            ChkIncConstraints.IsChecked == true,
            ChkIncComments.IsChecked == true,
            ChkIncForeignKeys.IsChecked == true,
            true, true, true,
            ChkIncDdl.IsChecked == true,
            RadLandscape.IsChecked == true,
            BuildLabels(),
            "/fonts/");

        /// <summary>
        /// Captions for the HTML renderer, passed by position, so their order must follow the
        /// SpecHtmlLabels constructor. The partition, storage and statistics captions are fixed
        /// Korean strings that do not go through L.T.
        /// </summary>
        private static SpecHtmlLabels BuildLabels() => new SpecHtmlLabels(
            L.T("Report_Html_Columns", "컬럼"),
            L.T("Report_Html_Indexes", "인덱스"),
            L.T("Report_Html_ForeignKeys", "외래키"),
            L.T("Report_Html_Constraints", "제약"),
            L.T("Report_Html_Comment", "코멘트"),
            L.T("Report_Html_Ddl", "DDL 원문"),
            L.T("Report_Html_ColNo", "#"),
            L.T("Report_Html_ColName", "이름"),
            L.T("Report_Html_ColType", "자료형"),
            L.T("Report_Html_ColNullable", "널"),
            L.T("Report_Html_ColKey", "키"),
            L.T("Report_Html_ColComment", "코멘트"),
            L.T("Report_Html_IdxName", "이름"),
            L.T("Report_Html_IdxUnique", "유일"),
            L.T("Report_Html_IdxColumns", "컬럼"),
            L.T("Report_Html_FkName", "이름"),
            L.T("Report_Html_FkFrom", "이 테이블"),
            L.T("Report_Html_FkTo", "가리키는 곳"),
            "컬럼",
            "조건",
            "파티션",
            "이름",
            "상한값",
            "방식",
            "키 컬럼",
            "공간 잡음",
            "저장 공간",
            "테이블스페이스",
            "바이트",
            "LOB 바이트",
            "공간을 잡지 않았습니다.",
            "통계",
            "행 수(통계)",
            "마지막 분석",
            "모릅니다.",
            L.T("Report_Html_Source", "출처"),
            L.T("Report_Html_GeneratedAt", "만든 시각"),
            L.T("Report_Html_Connection", "접속"),
            L.T("Report_Html_Excluded", "사용자가 뺀 항목"),
            L.T("Report_Html_Notices", "못 읽은 칸"),
            L.T("Report_State_Empty", "없습니다."),
            L.T("Report_State_NotCollected", "안 읽었습니다."),
            L.T("Report_State_NotPermitted", "읽을 권한이 없습니다 — 없는 것이 아닙니다."),
            L.T("Report_State_NotSupported", "이 DB 에는 그 개념이 없습니다."),
            L.T("Report_State_NotImplemented", "아직 만들지 않았습니다 — 없는 것이 아닙니다."),
            L.T("Report_State_Failed", "읽지 못했습니다 (우리 쪽 문제입니다)."),
            L.T("Report_State_Unknown", "모릅니다 — 「없음」이 아닙니다."));

        /// <summary>
        /// Confirms the pick count with the picker and borrows a session lease. It builds a table
        /// spec, with progress posted to the UI thread. It names the export after the document's
        /// entries and shows the rendered preview. Error and cancel messages are held in carry and
        /// applied after UpdateStatus runs in finally, which would otherwise overwrite them.
        /// </summary>
        private async void BuildPreview_Click(object sender, RoutedEventArgs e)
        {
            if (_conn is null) return;
            var picked = Picker.SelectedObjects;
            if (picked.Count == 0)
            {
                StatusText.Text = L.T("Report_Spec_PickSomething", "명세서를 만들 오브젝트를 하나 이상 고르세요.");
                return;
            }
            // Declining returns here, before any earlier build is cancelled or any state is
            // touched.
            if (!await Picker.ConfirmBuildAsync(picked.Count)) return;

            // Both tabs share _building, so this also cancels a complexity build in progress.
            _building?.Cancel();
            var cts = _building = new CancellationTokenSource();
            var ct = cts.Token;
            SpecProgress.Visibility = Visibility.Visible;
            SpecProgress.Value = 0;
            // The button is disabled at once; UpdateStatus in finally decides whether it comes
            // back.
            BtnBuildPreview.IsEnabled = false;
            var carry = new ReportStatusCarry();
            try
            {
                var scope = await OpenBuildScopeAsync(ct);
                // A failed borrow is reported as a session failure. The finally block still hides
                // the progress bar and refreshes the buttons.
                if (!scope.TryGetValue(out var lease))
                {
                    scope.TryGetFailure(out var why);
                    carry.Keep("⛔ " + BuildSessionFailedText(why));
                    return;
                }
                // The lease is disposed at the end of this block, so sessions are released before
                // the preview is rendered.
                await using (lease)
                {
                    var builder = new TableSpecBuilder(lease.Objects, lease.ForeignKeys, _conn.Classifier, _conn.ProviderName, lease.TableDetails, true);
                    var request = new SpecBuildRequest(L.T("Report_Spec_DocTitle", "테이블 명세서"), _conn.Provider, _conn.ConnectionLabel,
                        picked, "MelraFen", "0.6", null);
                    var progress = new Progress<SpecBuildProgress>(p =>
                    {
                        // When Total is 0 the value is set to 0 instead of dividing by zero.
                        // Otherwise it is a fraction, for example 3 of 12 done sets 0.25.
                        SpecProgress.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total;
                        StatusText.Text = L.F("Report_Spec_Progress", "명세서를 만드는 중 {0}/{1} · 지금: {2}", p.Done, p.Total, p.CurrentItem);
                    });
                    // The shared document is replaced only when the build completes. A cancelled
                    // or failed build leaves the previous document in place.
                    _document = await builder.BuildAsync(request, progress, ct);
                }
                // The export name box is overwritten on every successful build, so a name typed
                // earlier is replaced.
                ExportNameBox.Text = ReportExportPaths.DefaultFileBase(_document.Entries.Select(x => x.Name).ToList(),
                    _document.GeneratedAt, L.T("Report_Export_MultiSchema", "여러스키마"));
                // The options are stored as they are rendered, so a later export reproduces
                // exactly this preview.
                await ShowPreviewAsync(SpecHtmlRenderer.Render(_document, _previewOptions = CurrentHtmlOptions()));
            }
            catch (OperationCanceledException)
            {
                // The cancel text says the document on screen may be incomplete.
                carry.Keep(L.T("Report_Spec_Cancelled", "만들기를 멈췄습니다 — 화면의 문서는 전부가 아닙니다."));
            }
            catch (Exception ex)
            {
                carry.Keep("⛔ " + ex.Message);
            }
            finally
            {
                SpecProgress.Visibility = Visibility.Collapsed;
                cts.Dispose();
                // The field is cleared only if it still points to this run, because a newer build
                // may already have replaced it.
                if (ReferenceEquals(_building, cts)) _building = null;
                UpdateStatus();
                // The kept message goes onto the refreshed status line, so an error or cancel
                // notice is not lost.
                StatusText.Text = carry.After(StatusText.Text);
            }
        }

        /// <summary>
        /// Writes the HTML under the web root's preview folder, then navigates the WebView2 to it
        /// through its virtual host with fonts mapped. The file is written before WebView2 starts.
        /// On a WebView2 failure, the placeholder can still point to a complete document on disk.
        /// _previewReady follows the outcome.
        /// </summary>
        private async Task ShowPreviewAsync(string html)
        {
            var path = Path.Combine(ReportPdfFontCheck.WebRoot, "preview", "report_preview.html");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A failure to write the file is not caught here, so it reaches the caller's catch
            // block.
            await File.WriteAllTextAsync(path, html, Encoding.UTF8);
            try
            {
                var env = await WebView2Env.GetAsync();
                await SpecPreview.EnsureCoreWebView2Async(env);
                ReportPdfFontCheck.MapFontsHost(SpecPreview.CoreWebView2, PreviewHost);
                SpecPreview.CoreWebView2.Navigate(ReportPdfFontCheck.PageUrl(PreviewHost, path));
                SpecPreview.Visibility = Visibility.Visible;
                SpecPlaceholder.Visibility = Visibility.Collapsed;
                _previewReady = true;
            }
            catch (Exception ex)
            {
                SpecPreview.Visibility = Visibility.Collapsed;
                SpecPlaceholder.Visibility = Visibility.Visible;
                _previewReady = false;
                SpecPlaceholderText.Text = L.F("Report_Spec_PreviewFailed", "미리보기를 띄우지 못했습니다 (WebView2). 문서 자체는 만들어졌고 여기 있습니다:\n{0}\n\n사유: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Orientation is part of the HTML options, so the existing document is re-rendered without
        /// rebuilding. The handler does nothing before the window loads or before any document
        /// exists.
        /// </summary>
        private async void Orientation_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _document is null) return;
            await ShowPreviewAsync(SpecHtmlRenderer.Render(_document, _previewOptions = CurrentHtmlOptions()));
        }

        /// <summary>
        /// Prints the page the preview shows. The CoreWebView2 null check covers a preview that
        /// never initialised.
        /// </summary>
        private async void PrintSpec_Click(object sender, RoutedEventArgs e)
        {
            if (!_previewReady || SpecPreview.CoreWebView2 is null)
            {
                StatusText.Text = L.T("Report_Spec_NothingToPrint", "먼저 미리보기를 만드세요 — 화면에 있는 것이 곧 인쇄될 모양입니다.");
                return;
            }
            // Printing cannot be cancelled from the window. The outcome picks the message, and a
            // failure shows its reason, or nothing when the reason is null.
            var result = await ReportPrinter.PrintAsync(SpecPreview.CoreWebView2, this, CancellationToken.None);
            StatusText.Text = result.Outcome switch
            {
                ReportPrintOutcome.Cancelled => L.T("Report_Print_Cancelled", "인쇄를 취소했습니다 — 프린터로 아무것도 보내지 않았습니다."),
                ReportPrintOutcome.Succeeded => L.T("Report_Print_Succeeded", "인쇄를 프린터로 보냈습니다."),
                _ => L.F("Report_Print_Failed", "인쇄하지 못했습니다: {0}", result.Reason ?? string.Empty),
            };
        }

        /// <summary>
        /// PDF captions passed by position. The last two are fixed strings: the note about a
        /// system-installed table-of-contents font, and the note that the ERD is not included.
        /// </summary>
        private static SpecPdfLabels BuildPdfLabels() => new SpecPdfLabels(
            L.T("Report_Pdf_Toc", "목차"),
            L.T("Report_Pdf_NoTocFont", "목차 쪽과 쪽 번호를 그리지 못했습니다. 한글 글꼴 파일을 찾지 못했습니다. 왼쪽 책갈피로 찾아가십시오."),
            L.T("Report_Pdf_RightsReview", "목차 쪽을 OFL 글꼴이 아닌 글꼴로 그렸습니다. 이 PDF 를 밖으로 배포하려면 글꼴 재배포 권리를 확인하십시오."),
            L.T("Report_Pdf_TitleShortened", "목차 쪽에서 긴 이름을 줄여 적었습니다. 책갈피와 본문에는 전체 이름이 있습니다."),
            L.T("Report_Pdf_ResolverTaken", "목차 쪽과 쪽 번호를 그리지 못했습니다. 다른 글꼴 설정이 먼저 걸려 있습니다."),
            L.T("Report_Pdf_MissingGlyphs", "목차 쪽에서 글꼴에 없는 글자가 □ 로 보일 수 있습니다: {0} (책갈피·본문은 정상입니다)"),
            "목차 글꼴로 이 PC 에 설치된 글꼴({0})을 썼습니다 — 앱이 담은 파일이 아닙니다. 이 PC 를 벗어나면 같은 글꼴이 없을 수 있습니다.",
            "ERD 는 이 PDF 안에 없습니다 — 보고서 창의 ERD 탭에서 따로 내보내십시오.");

        /// <summary>
        /// Checks the document, the chosen formats and the folder, then runs one exporter per
        /// format in order, Excel first. Each writes to a unique file name, so nothing is
        /// overwritten. Each written file is verified. Exporter exceptions become failed results,
        /// while cancellation stops the loop. Counts, per-file lines and notices fill the result
        /// panel, and any files made are recorded in the recent-report store.
        /// </summary>
        private async void ExportSpec_Click(object sender, RoutedEventArgs e)
        {
            // Captured once, so a build that finishes during the export cannot swap the document
            // partway through.
            var doc = _document;
            if (doc is null)
            {
                StatusText.Text = L.T("Report_Export_NothingToExport", "먼저 미리보기를 만드세요. 내보내는 것은 화면에 만든 그 문서입니다.");
                return;
            }

            bool wantExcel = ChkExportExcel.IsChecked == true;
            bool wantPdf = ChkExportPdf.IsChecked == true;
            if (!wantExcel && !wantPdf)
            {
                StatusText.Text = L.T("Report_Export_NoFormat", "내보낼 형식을 하나 이상 고르세요 (Excel · PDF).");
                return;
            }

            // An empty folder box falls back to the default folder. That folder is written back so
            // the user can see where the files went.
            var folder = ExportFolderBox.Text.Trim();
            if (folder.Length == 0) folder = ReportExportPaths.DefaultFolder();
            ExportFolderBox.Text = folder;
            // Only these path and permission errors are reported here; any other exception is not
            // caught by this handler.
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                StatusText.Text = L.F("Report_Export_FolderFailed", "저장 위치를 만들지 못했습니다: {0} · 사유: {1}", folder, ex.Message);
                return;
            }
            _lastExportFolder = folder;

            var notices = new List<string>();
            var lines = new List<string>();
            var madeFiles = new List<string>();
            var baseNameInput = ExportNameBox.Text.Trim();
            if (baseNameInput.Length == 0)
                baseNameInput = ReportExportPaths.DefaultFileBase(doc.Entries.Select(x => x.Name).ToList(), doc.GeneratedAt, L.T("Report_Export_MultiSchema", "여러스키마"));
            // Sanitize replaces characters that are not allowed in file names and reports whether
            // it changed anything. The cleaned name goes back into the box.
            var baseName = ReportExportPaths.Sanitize(baseNameInput, out var renamed);
            if (renamed) notices.Add(L.F("Report_Export_Sanitized", "파일 이름에 쓸 수 없는 글자를 _ 로 바꿨습니다: {0}", baseName));
            ExportNameBox.Text = baseName;
            // Uses the options the preview was rendered with, so the files match the screen.
            var options = _previewOptions ?? CurrentHtmlOptions();
            var suffix = L.T("Report_Export_SpecSuffix", "_명세서");
            var jobs = new List<ISpecExporter>();
            if (wantExcel) jobs.Add(new SpecExcelExporter(options));
            if (wantPdf) jobs.Add(new SpecPdfExporter(this, options, BuildPdfLabels()));

            // _exporting is set before UpdateStatus, so the export button is disabled for the
            // whole run.
            var cts = _exporting = new CancellationTokenSource();
            var ct = cts.Token;
            int made = 0, failed = 0;
            UpdateStatus();
            SpecProgress.Visibility = Visibility.Visible;
            try
            {
                for (int i = 0; i < jobs.Count; i++)
                {
                    // Cancellation is checked between files. A file already written stays on disk.
                    ct.ThrowIfCancellationRequested();
                    var exporter = jobs[i];
                    // The name is the base, the localised suffix and the exporter's extension.
                    // When that file exists, UniquePath picks another name and sets uniqued, and
                    // the new name is reported as a notice.
                    var path = ReportExportPaths.UniquePath(folder, baseName + suffix + exporter.FileExtension, out var uniqued);
                    if (uniqued) notices.Add(L.F("Report_Export_Renamed", "같은 이름의 파일이 있어 「{0}」로 저장했습니다 (덮어쓰지 않았습니다).", Path.GetFileName(path)));
                    StatusText.Text = L.F("Report_Export_Working", "내보내는 중 {0}/{1} · 지금: {2}", i + 1, jobs.Count, Path.GetFileName(path));
                    SpecProgress.Value = 0;
                    var progress = new Progress<SpecExportProgress>(p =>
                        SpecProgress.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total);
                    SpecExportResult result;
                    try
                    {
                        // Exporters that need the UI thread run here, and the rest run on the
                        // thread pool to keep the window responsive. Progress<T> was created on
                        // the UI thread, so its callback still runs there either way.
                        if (exporter.RequiresUiThread)
                            result = await exporter.ExportAsync(doc, path, progress, ct);
                        else
                            result = await Task.Run(() => exporter.ExportAsync(doc, path, progress, ct), ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Any other exception becomes a failed result, so the loop still moves on
                        // to the next format.
                        result = new SpecExportResult(false, 0, ex.Message, Array.Empty<SpecNote>());
                    }
                    // VerifyWrittenFile checks the file on disk against the result. A non-null
                    // string is the problem shown to the user.
                    var problem = ReportExportPaths.VerifyWrittenFile(path, result);
                    if (problem == null)
                    {
                        made++;
                        madeFiles.Add(path);
                        // The size is read from the file actually written; see SizeText for the
                        // format.
                        lines.Add(L.F("Report_Export_LineOk", "✔ {0}  ({1})", path, SizeText(new FileInfo(path).Length)));
                    }
                    else
                    {
                        failed++;
                        lines.Add(L.F("Report_Export_LineFail", "✖ {0}: {1}", Path.GetFileName(path), problem));
                    }
                    // Items the exporter left out become notices, each prefixed with the file
                    // extension.
                    foreach (var note in result.Omissions)
                        notices.Add($"{exporter.FileExtension} · {note.Item}: {note.Why}");
                }
                // Excel always contains every section. A notice is added when any section checkbox
                // in the used options was off.
                if (wantExcel && (!options.IncludeColumns || !options.IncludeIndexes || !options.IncludeConstraints
                    || !options.IncludeComments || !options.IncludeForeignKeys))
                    notices.Add(L.T("Report_Export_ExcelNote", "Excel 에는 화면에서 끈 항목도 들어갑니다 (시트 구성이 고정입니다). 끈 항목이 빠진 문서는 PDF 입니다."));
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop, but the summary still lists the files already made.
                lines.Add(L.T("Report_Export_Cancelled", "내보내기를 멈췄습니다. 이미 만든 파일은 그대로 남아 있습니다."));
            }
            finally
            {
                SpecProgress.Visibility = Visibility.Collapsed;
                cts.Dispose();
                // The field is cleared only if no newer export has replaced it.
                if (ReferenceEquals(_exporting, cts)) _exporting = null;
            }

            var summary = L.F("Report_Export_Done", "{0}개를 만들었습니다.", made);
            if (failed > 0) summary += " " + L.F("Report_Export_Failed", "{0}개는 실패했습니다.", failed);
            // Only exports that produced at least one file are recorded. A failure to write the
            // recent list is swallowed.
            if (madeFiles.Count > 0)
            {
                try
                {
                    _recentStore.Add(new RecentReportEntry
                    {
                        CreatedUtc = DateTime.UtcNow,
                        Kind = "Spec",
                        ConnectionKey = _conn?.ConnectionKey ?? string.Empty,
                        ConnectionLabel = _conn?.ConnectionLabel ?? string.Empty,
                        Targets = doc.Entries.Select(x => x.Name.ToString()).ToList(),
                        Files = madeFiles,
                        Folder = folder,
                    });
                }
                catch (IOException)
                {
                    // 최근 목록에 적지 못해도 내보낸 파일은 그대로입니다.
                }
            }
            // The result text is the summary, one line per file, and then the notices after a
            // blank line and a heading, with trailing whitespace trimmed.
            var sb = new StringBuilder();
            sb.AppendLine(summary);
            foreach (var l in lines) sb.AppendLine(l);
            if (notices.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(L.T("Report_Export_Notice", "⚠ 함께 알려드립니다"));
                foreach (var n in notices) sb.AppendLine("· " + n);
            }
            ExportResultText.Text = sb.ToString().TrimEnd();
            ExportResultPanel.Visibility = Visibility.Visible;
            // UpdateStatus re-enables the export button, and then the summary replaces the status
            // text it wrote.
            UpdateStatus();
            StatusText.Text = summary;
        }

        /// <summary>
        /// Below 1 MiB, whole kilobytes are shown with a floor of 1: 300 bytes gives 1 KB, and 5000
        /// bytes gives 4 KB. From 1 MiB up, one decimal is shown in megabytes: 1,572,864 bytes
        /// gives 1.5 MB. The interpolation uses the current culture.
        /// </summary>
        private static string SizeText(long bytes) => bytes < 1024 * 1024
            ? $"{Math.Max(1, bytes / 1024)} KB"
            : $"{bytes / 1048576.0:0.0} MB";

        /// <summary>
        /// A null result leaves the folder box unchanged.
        /// </summary>
        private void ExportBrowse_Click(object sender, RoutedEventArgs e)
        {
            var picked = ReportExportPaths.PickFolder(this, ExportFolderBox.Text);
            if (picked != null) ExportFolderBox.Text = picked;
        }

        /// <summary>
        /// Prefers the last export folder over the typed one. It refuses blank paths and folders
        /// that do not exist.
        /// </summary>
        private void ExportOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = _lastExportFolder ?? ExportFolderBox.Text;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                StatusText.Text = L.F("Report_Export_FolderMissing", "폴더가 없습니다: {0}", folder);
                return;
            }
            // UseShellExecute lets the shell open a folder path in the file browser.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }

        // ────────────────────────────── 복잡도 ──────────────────────────────

        private async void BuildComplexityPreview_Click(object sender, RoutedEventArgs e)
        {
            // Follows the spec build, but works on the picked keys with a ComplexitySpecBuilder
            // and renders into the complexity preview. It shares _building, so starting it cancels
            // a spec build and the other way round. It also replaces the shared _document used by
            // the spec tab.
            if (_conn is null) return;
            var keys = Picker.SelectedKeys;
            if (keys.Count == 0)
            {
                StatusText.Text = L.T("Report_Cx_PickSomething", "복잡도를 매길 오브젝트를 하나 이상 고르세요.");
                return;
            }
            // Declining leaves any running build and the current document untouched.
            if (!await Picker.ConfirmBuildAsync(keys.Count)) return;

            _building?.Cancel();
            var cts = _building = new CancellationTokenSource();
            var ct = cts.Token;
            CxProgress.Visibility = Visibility.Visible;
            CxProgress.Value = 0;
            // This button is re-enabled in finally by hand, because UpdateStatus only manages the
            // spec tab's buttons.
            BtnBuildComplexity.IsEnabled = false;
            var carry = new ReportStatusCarry();
            try
            {
                var scope = await OpenBuildScopeAsync(ct);
                if (!scope.TryGetValue(out var lease))
                {
                    scope.TryGetFailure(out var why);
                    carry.Keep("⛔ " + BuildSessionFailedText(why));
                    return;
                }
                await using (lease)
                {
                    // The builder reads through the lease's scope and object specs, not through
                    // the catalog readers the table spec uses.
                    var builder = new ComplexitySpecBuilder(lease.Scope, keys, lease.ObjectSpecs, _conn.ProviderName);
                    // No object names are passed in the request, because the builder gets the keys
                    // directly.
                    var request = new SpecBuildRequest(L.T("Report_Cx_DocTitle", "복잡도(난이도) 보고서"), _conn.Provider, _conn.ConnectionLabel,
                        Array.Empty<ObjectName>(), "MelraFen", "0.6", null);
                    var progress = new Progress<SpecBuildProgress>(p =>
                    {
                        // The same divide-by-zero guard applies as in the spec build: a Total of 0
                        // shows 0.
                        CxProgress.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total;
                        StatusText.Text = L.F("Report_Cx_Progress", "복잡도를 매기는 중 {0}/{1} · 지금: {2}", p.Done, p.Total, p.CurrentItem);
                    });
                    _document = await builder.BuildAsync(request, progress, ct);
                }
                // The complexity export name is refreshed on every successful build.
                CxExportNameBox.Text = ReportExportPaths.DefaultFileBase(_document.Entries.Select(x => x.Name).ToList(),
                    _document.GeneratedAt, L.T("Report_Export_MultiSchema", "여러스키마"));
                // The complexity document is rendered with the current spec HTML options, and
                // those options are stored for export.
                await ShowComplexityPreviewAsync(SpecHtmlRenderer.Render(_document, _previewOptions = CurrentHtmlOptions()));
            }
            catch (OperationCanceledException)
            {
                carry.Keep(L.T("Report_Cx_Cancelled", "만들기를 멈췄습니다 — 화면의 문서는 전부가 아닙니다."));
            }
            catch (Exception ex)
            {
                carry.Keep("⛔ " + ex.Message);
            }
            finally
            {
                CxProgress.Visibility = Visibility.Collapsed;
                cts.Dispose();
                // The field is cleared only if no newer build replaced it.
                if (ReferenceEquals(_building, cts)) _building = null;
                BtnBuildComplexity.IsEnabled = true;
                UpdateStatus();
                StatusText.Text = carry.After(StatusText.Text);
            }
        }

        /// <summary>
        /// Works like ShowPreviewAsync, but on the complexity WebView, with its own file and host.
        /// It never changes _previewReady, so printing still depends only on the spec preview.
        /// </summary>
        private async Task ShowComplexityPreviewAsync(string html)
        {
            var path = Path.Combine(ReportPdfFontCheck.WebRoot, "preview", "report_cx_preview.html");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.WriteAllTextAsync(path, html, Encoding.UTF8);
            try
            {
                var env = await WebView2Env.GetAsync();
                await CxPreview.EnsureCoreWebView2Async(env);
                ReportPdfFontCheck.MapFontsHost(CxPreview.CoreWebView2, CxPreviewHost);
                CxPreview.CoreWebView2.Navigate(ReportPdfFontCheck.PageUrl(CxPreviewHost, path));
                CxPreview.Visibility = Visibility.Visible;
                CxPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                CxPreview.Visibility = Visibility.Collapsed;
                CxPlaceholder.Visibility = Visibility.Visible;
                CxPlaceholderText.Text = L.F("Report_Cx_PreviewFailed", "미리보기를 띄우지 못했습니다 (WebView2). 문서 자체는 만들어졌습니다:\n{0}\n\n사유: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// A null result from the dialog leaves the box unchanged.
        /// </summary>
        private void CxBrowse_Click(object sender, RoutedEventArgs e)
        {
            var picked = ReportExportPaths.PickFolder(this, CxExportFolderBox.Text);
            if (picked != null) CxExportFolderBox.Text = picked;
        }

        /// <summary>
        /// Shares _lastExportFolder with the spec tab, so it opens whichever of the two exports ran
        /// last.
        /// </summary>
        private void CxOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = _lastExportFolder ?? CxExportFolderBox.Text;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                StatusText.Text = L.F("Report_Export_FolderMissing", "폴더가 없습니다: {0}", folder);
                return;
            }
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }

        /// <summary>
        /// Same flow as the spec export, with the complexity suffix. It adds no sanitising notice
        /// and no Excel section notice, and it records nothing in the recent-report store.
        /// </summary>
        private async void CxExport_Click(object sender, RoutedEventArgs e)
        {
            // Captured once so a rebuild during export cannot change which document is written.
            var doc = _document;
            if (doc is null)
            {
                StatusText.Text = L.T("Report_Cx_NothingToExport", "먼저 복잡도 보고서를 만드세요.");
                return;
            }

            bool wantExcel = ChkCxExcel.IsChecked == true;
            bool wantPdf = ChkCxPdf.IsChecked == true;
            if (!wantExcel && !wantPdf)
            {
                StatusText.Text = L.T("Report_Export_NoFormat", "내보낼 형식을 하나 이상 고르세요 (Excel · PDF).");
                return;
            }

            var folder = CxExportFolderBox.Text.Trim();
            if (folder.Length == 0) folder = ReportExportPaths.DefaultFolder();
            CxExportFolderBox.Text = folder;
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                StatusText.Text = L.F("Report_Export_FolderFailed", "저장 위치를 만들지 못했습니다: {0} · 사유: {1}", folder, ex.Message);
                return;
            }
            _lastExportFolder = folder;

            var baseNameInput = CxExportNameBox.Text.Trim();
            if (baseNameInput.Length == 0)
                baseNameInput = ReportExportPaths.DefaultFileBase(doc.Entries.Select(x => x.Name).ToList(), doc.GeneratedAt, L.T("Report_Export_MultiSchema", "여러스키마"));
            // The renamed flag is discarded, so a changed name is only visible in the box.
            var baseName = ReportExportPaths.Sanitize(baseNameInput, out _);
            CxExportNameBox.Text = baseName;
            var options = _previewOptions ?? CurrentHtmlOptions();
            var suffix = L.T("Report_Cx_ExportSuffix", "_복잡도");
            var jobs = new List<ISpecExporter>();
            if (wantExcel) jobs.Add(new SpecExcelExporter(options));
            if (wantPdf) jobs.Add(new SpecPdfExporter(this, options, BuildPdfLabels()));

            var lines = new List<string>();
            var notices = new List<string>();
            int made = 0, failed = 0;
            var cts = _exporting = new CancellationTokenSource();
            var ct = cts.Token;
            CxProgress.Visibility = Visibility.Visible;
            try
            {
                foreach (var exporter in jobs)
                {
                    // Cancellation is checked before each format. Files already written stay.
                    ct.ThrowIfCancellationRequested();
                    // UniquePath avoids overwriting. A changed name is reported as a notice.
                    var path = ReportExportPaths.UniquePath(folder, baseName + suffix + exporter.FileExtension, out var uniqued);
                    if (uniqued) notices.Add(L.F("Report_Export_Renamed", "같은 이름의 파일이 있어 「{0}」로 저장했습니다 (덮어쓰지 않았습니다).", Path.GetFileName(path)));
                    CxProgress.Value = 0;
                    var progress = new Progress<SpecExportProgress>(p =>
                        CxProgress.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total);
                    SpecExportResult result;
                    try
                    {
                        // UI-bound exporters run here, and others on the thread pool. Progress
                        // still reports on the UI thread.
                        if (exporter.RequiresUiThread)
                            result = await exporter.ExportAsync(doc, path, progress, ct);
                        else
                            result = await Task.Run(() => exporter.ExportAsync(doc, path, progress, ct), ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A thrown exception becomes a failed result so the remaining formats
                        // still run.
                        result = new SpecExportResult(false, 0, ex.Message, Array.Empty<SpecNote>());
                    }
                    // A non-null problem string marks the file as failed.
                    var problem = ReportExportPaths.VerifyWrittenFile(path, result);
                    if (problem == null)
                    {
                        made++;
                        lines.Add(L.F("Report_Export_LineOk", "✔ {0}  ({1})", path, SizeText(new FileInfo(path).Length)));
                    }
                    else
                    {
                        failed++;
                        lines.Add(L.F("Report_Export_LineFail", "✖ {0}: {1}", Path.GetFileName(path), problem));
                    }
                    foreach (var note in result.Omissions)
                        notices.Add($"{exporter.FileExtension} · {note.Item}: {note.Why}");
                }
            }
            catch (OperationCanceledException)
            {
                // Files already made are still listed and counted in the summary.
                lines.Add(L.T("Report_Export_Cancelled", "내보내기를 멈췄습니다. 이미 만든 파일은 그대로 남아 있습니다."));
            }
            finally
            {
                CxProgress.Visibility = Visibility.Collapsed;
                cts.Dispose();
                // The field is cleared only if this export still owns it.
                if (ReferenceEquals(_exporting, cts)) _exporting = null;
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
                foreach (var n in notices) sb.AppendLine("· " + n);
            }
            CxExportResultText.Text = sb.ToString().TrimEnd();
            CxExportResultPanel.Visibility = Visibility.Visible;
            // Refreshes the shared buttons before the summary replaces the status text.
            UpdateStatus();
            StatusText.Text = summary;
        }

        // ────────────────────────────── 탭 · 단추 ──────────────────────────────

        private void ReportTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The handler does nothing before the window has loaded.
            if (!IsLoaded) return;
            // SelectionChanged bubbles up from nested selectors such as combo boxes. Only the tab
            // control's own change is handled.
            if (!ReferenceEquals(e.OriginalSource, ReportTabs)) return;
            // The ERD and complexity tabs show a fixed notice instead of the spec status line.
            if (ReferenceEquals(ReportTabs.SelectedItem, TabErd))
            {
                StatusText.Text = L.T("Report_Erd_NoPaperNotice", "ERD 는 용지에 맞추지 않습니다 — 화면에서 크게 보고 파일로 내보냅니다.");
                return;
            }
            if (ReferenceEquals(ReportTabs.SelectedItem, TabComplexity))
            {
                StatusText.Text = L.T("Report_Cx_TabNotice", "복잡도(난이도) 보고서 — 선택한 프로시저·함수·패키지·뷰의 1~20 등급을 매깁니다. 인쇄는 명세서 탭에만 있습니다.");
                return;
            }
            // Returning to the spec tab restores its status text and button states.
            UpdateStatus();
        }

        /// <summary>
        /// Only raises the event; the owner decides how to connect.
        /// </summary>
        private void OpenConnection_Click(object sender, RoutedEventArgs e) =>
            ConnectionRequested?.Invoke(this, EventArgs.Empty);

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
