/*
 * Scans one owner's tables for sensitive columns through ISensitiveShieldService and shows the
 * findings in a grid, with live progress while the scan runs. Scan_Click stores the returned
 * columns in _results, and both the grid and ExportExcel_Click read that field, so an export
 * reflects the last successful scan. One token source is kept for the scan, and starting a new
 * scan or closing the window cancels it. Selecting a row allows opening DataMaskWindow on the same
 * session, and the tutorial overlay is shown again whenever the shared tutorial state changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Tutorial;

namespace MelraFen.UI.Views
{
    /// <summary>
    /// SensitiveShield GUI 창.
    /// 스캔 결과를 DataGrid에 표시. ProgressBar로 진행률 표시.
    /// DataMask 연동: 행 선택 후 DataMaskWindow 열기.
    /// Excel 내보내기.
    /// </summary>
    public partial class SensitiveShieldWindow : Window
    {
        private readonly ISensitiveShieldService _svc;
        private readonly IOracleSession _session;
        /// <summary>
        /// Token source for the current scan. It is null until the first scan and is replaced by
        /// each new one.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Starts empty rather than null so the Any() checks need no null guard. Only a successful
        /// scan replaces it.
        /// </summary>
        private IReadOnlyList<SensitiveColumn> _results = System.Array.Empty<SensitiveColumn>();

        public SensitiveShieldWindow(ISensitiveShieldService svc, IOracleSession session)
        {
            InitializeComponent();
            _svc     = svc;
            _session = session;
            // WPF can raise Loaded more than once, so the handler is removed before it is added
            // again, which keeps a single subscription.
            Loaded += (_, _) =>
            {
                TutorialController.Instance.Show(this, "sensitive-shield");
                TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
                TutorialState.Instance.OnChanged += TutorialState_OnChanged;
            };
        }

        private void TutorialState_OnChanged(object? sender, System.EventArgs e) =>
            TutorialController.Instance.Show(this, "sensitive-shield");

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            var owner = TxtOwner.Text.Trim();
            if (string.IsNullOrEmpty(owner)) { StatusText.Text = "소유자를 입력하세요."; return; }

            // Blank, non-numeric, zero or negative input falls back to 100 samples, so "abc" and
            // "-5" both give 100.
            if (!int.TryParse(TxtMaxSample.Text.Trim(), out int maxSample) || maxSample <= 0)
                maxSample = 100;

            // Cancels and disposes any earlier token source before creating a new one, so no older
            // token stays live.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new System.Threading.CancellationTokenSource();

            // The DataMask button is turned back on only in the success path. The finally block
            // re-enables just the Scan button, so a failed or cancelled scan leaves DataMask off.
            BtnScan.IsEnabled    = false;
            BtnDataMask.IsEnabled = false;
            ScanProgress.Visibility  = Visibility.Visible;
            ProgressLabel.Visibility = Visibility.Visible;
            ScanProgress.Value = 0;
            ProgressLabel.Text = string.Empty;
            StatusText.Text    = "스캔 중...";

            try
            {
                // Progress<T> captures the UI SynchronizationContext when it is built here, so the
                // callback can set controls directly.
                var progress = new System.Progress<(int done, int total, string tableName)>(p =>
                {
                    // Reports with a total of 0 are ignored, so Maximum is never set to zero.
                    if (p.total > 0)
                    {
                        ScanProgress.Maximum = p.total;
                        ScanProgress.Value   = p.done;
                        ProgressLabel.Text   = $"{p.done}/{p.total} {p.tableName}";
                    }
                });

                var result = await _svc.ScanAsync(owner, _session, maxSample,
                    progress, _cts.Token);

                _results             = result.Columns;
                ResultGrid.ItemsSource = _results;
                BtnDataMask.IsEnabled  = _results.Any();
                StatusText.Text        = $"{result.TablesScanned}개 테이블 / {_results.Count}개 민감 컬럼 탐지";
            }
            catch (System.OperationCanceledException) { StatusText.Text = "스캔이 취소되었습니다."; }
            catch (System.Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
            finally
            {
                BtnScan.IsEnabled          = true;
                ScanProgress.Visibility    = Visibility.Collapsed;
                ProgressLabel.Visibility   = Visibility.Collapsed;
            }
        }

        private void OpenDataMask_Click(object sender, RoutedEventArgs e)
        {
            // The type pattern also rejects a null selection, which happens when no row is chosen.
            if (ResultGrid.SelectedItem is not SensitiveColumn)
            {
                StatusText.Text = "DataMask 연동: 단일 행을 선택하세요.";
                return;
            }
            // Each opened window gets a new DataMaskService and shares only the session with this
            // view.
            var win = new DataMaskWindow(new DataMaskService(), _session);
            win.Owner = this;
            win.Show();
        }

        // ── Excel 내보내기 ────────────────────────────────────────────────────

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Export is refused until a scan has succeeded and found at least one column.
            if (!_results.Any()) { StatusText.Text = "내보낼 데이터가 없습니다."; return; }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter   = "Excel 파일 (*.xlsx)|*.xlsx",
                FileName = $"SensitiveShield_{System.DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            // ShowDialog returns false or null when the user cancels, and only an explicit true
            // continues.
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                using var wb = new ClosedXML.Excel.XLWorkbook();
                var ws = wb.Worksheets.Add("민감 컬럼");

                ws.Cell(1, 1).Value = "테이블";
                ws.Cell(1, 2).Value = "컬럼";
                ws.Cell(1, 3).Value = "타입";
                ws.Cell(1, 4).Value = "탐지 유형";
                ws.Cell(1, 5).Value = "신뢰도";
                ws.Cell(1, 6).Value = "샘플값";

                var headerRow = ws.Row(1);
                headerRow.Style.Font.Bold = true;
                headerRow.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#2D2D2D");
                headerRow.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;

                for (int i = 0; i < _results.Count; i++)
                {
                    var c = _results[i];
                    // Row 1 holds the headers, so result i goes on row i+2, and the first result
                    // lands on row 2.
                    int row = i + 2;
                    ws.Cell(row, 1).Value = c.TableName;
                    ws.Cell(row, 2).Value = c.ColumnName;
                    ws.Cell(row, 3).Value = c.DataType;
                    ws.Cell(row, 4).Value = c.Kind.ToString();
                    // P0 formats the value as a percentage with no decimals in the current
                    // culture, so 0.853 shows as about 85 percent.
                    ws.Cell(row, 5).Value = c.Confidence.ToString("P0");
                    ws.Cell(row, 6).Value = string.Join(", ", c.SampleValues);
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(dlg.FileName);
                StatusText.Text = $"Excel 저장 완료: {dlg.FileName}";
            }
            catch (System.Exception ex) { StatusText.Text = $"Excel 내보내기 오류: {ex.Message}"; }
        }

        /// <summary>
        /// Cancels any running scan and unsubscribes from the shared tutorial state, so that
        /// singleton stops calling into this closed window.
        /// </summary>
        private void Window_Closed(object sender, System.EventArgs e)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        }
    }
}
