/*
 * Window that lists recent entries from the audit trail service in a grid and lets the user export
 * them to CSV or clear them. Rows are reloaded at construction, on refresh and after a clear.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

public partial class AuditTrailWindow : Window
{
    private readonly IAuditTrailService _audit;
    public AuditTrailWindow(IAuditTrailService audit) { InitializeComponent(); _audit = audit; Refresh_Click(this, new()); }

    /// <summary>
    /// Exposes an entry as flat properties for the grid; a 150-character SQL text shows its first
    /// 100 characters plus an ellipsis, and DurationMs converts the TimeSpan to milliseconds.
    /// </summary>
    private record AuditRow(MelraFen.Core.Services.AuditEntry E)
    {
        public DateTime ExecutedAt => E.ExecutedAt;
        public string ConnectionName => E.ConnectionName;
        public bool IsSuccess => E.IsSuccess;
        public long RowsAffected => E.RowsAffected;
        public double DurationMs => E.Duration.TotalMilliseconds;
        public string SqlText => E.SqlText.Length > 100 ? E.SqlText[..100] + "…" : E.SqlText;
        public string ErrorMessage => E.ErrorMessage;
    }
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var rows = _audit.GetRecent(200).Select(a => new AuditRow(a)).ToList();
        AuditGrid.ItemsSource = rows;
        StatusText.Text = $"{rows.Count}개 감사 항목";
    }
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name carries today's date in yyyyMMdd form; cancelling the dialog ends the
        // handler without exporting.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = $"audit_{DateTime.Now:yyyyMMdd}.csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            await _audit.ExportToCsvAsync(dlg.FileName);
            StatusText.Text = "CSV 저장: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            StatusText.Text = "CSV 저장 실패: " + ex.Message;
        }
    }
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Any answer but Yes leaves the log untouched; after clearing, the grid is reloaded so it
        // shows the emptied state.
        if (MessageBox.Show(L.T("Win_AuditTrail_ClearConfirm_Message","감사 로그를 모두 삭제하시겠습니까?"), L.T("Common_Confirm", "확인"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _audit.Clear(); Refresh_Click(this, new());
    }
}
