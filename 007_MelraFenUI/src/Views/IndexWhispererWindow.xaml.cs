/*
 * Lets a user pick an Oracle schema and table, shows its indexes and the service's recommendations
 * in two grids, and turns on usage monitoring for a chosen index. Both actions pass the same
 * injected session to the service. Results and errors go to the status text, and a modal warning
 * appears whenever any recommendation is of the DropIfConfirmed kind.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class IndexWhispererWindow : Window
{
    private readonly IIndexWhispererService _svc;
    private readonly IOracleSession         _session;

    public IndexWhispererWindow(IIndexWhispererService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        // Names are trimmed and upper-cased because Oracle stores unquoted identifiers in upper
        // case. A box that is empty after trimming stops the analysis before any service call.
        var owner = OwnerBox.Text.Trim().ToUpper();
        var table = TableBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table))
        { StatusText.Text = "스키마와 테이블명을 입력하세요."; return; }

        StatusText.Text = "분석 중...";
        try
        {
            // The indexes are bound before the analysis runs, so the index grid stays filled even
            // if AnalyzeAsync throws.
            var indexes = await _svc.GetIndexesAsync(table, owner, _session);
            IndexGrid.ItemsSource = indexes;

            var recs = await _svc.AnalyzeAsync(table, owner, _session);
            RecGrid.ItemsSource = recs;

            // Example: 5 indexes and 3 recommendations, one of them DropIfConfirmed, give the
            // status '5개 인덱스, 3개 권장사항 ⚠ DROP 1건' plus the warning box.
            var dropCount = recs.Count(r => r.Kind == RecommendationKind.DropIfConfirmed);
            if (dropCount > 0)
            {
                StatusText.Text = $"{indexes.Count}개 인덱스, {recs.Count}개 권장사항 ⚠ DROP {dropCount}건";
                System.Windows.MessageBox.Show(this,
                    MelraFen.UI.Themes.L.F("Win_IndexWhisperer_DropWarning_Message",
                        "⚠ {0}개의 DROP 권장사항이 있습니다.\n\n" +
                        "• PK·Unique·FK 지원 인덱스는 절대 DROP하지 마세요.\n" +
                        "• 스테이징 환경 검증 후 운영에 반영하세요.\n" +
                        "• 충분한 운영 기간(월말 배치 포함) 데이터 기반으로 판단하세요.", dropCount),
                    MelraFen.UI.Themes.L.T("Win_IndexWhisperer_DropWarning_Title", "DROP 권장 경고"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                StatusText.Text = $"{indexes.Count}개 인덱스, {recs.Count}개 권장사항";
            }
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Monitor_Click(object sender, RoutedEventArgs e)
    {
        var selected = IndexGrid.SelectedItem;
        if (selected is not IndexInfo row)
        {
            StatusText.Text = "인덱스를 선택하세요.";
            return;
        }
        // The owner is read from the box again at click time.
        var owner = OwnerBox.Text.Trim().ToUpper();
        try
        {
            await _svc.EnableMonitoringAsync(row.IndexName, owner, _session);
            StatusText.Text = $"{row.IndexName} 모니터링 활성화";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }
}
