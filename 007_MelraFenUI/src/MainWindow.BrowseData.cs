/*
 * Opens a table's rows in a new editor tab from the object tree. The handler checks the selected
 * node and the session, then asks TableBrowseLimitPolicy for a row-limit decision based on the
 * configured mode and GetRowLimit. If the policy says so, it asks the user to confirm. It then
 * builds a SELECT * query, sets the tab's row limit, records the query in history and runs it.
 */
using System;
using System.Windows;
using MelraFen.Core.SqlAnalysis;
using MelraFen.UI.Settings;
using MelraFen.UI.Themes;
using MelraFen.UI.ViewModels;

namespace MelraFen.UI;

public partial class MainWindow
{
    private record ColInfo(string PkFlag, string ColumnName, string DataType, string Length, string Nullable, string DefaultValue, string Comments);

    private record IdxInfo(string IndexName, string Uniqueness, string Columns);

    private record MetaInfo(string Key, string Value);

    /// <summary>오브젝트 트리에서 선택한 테이블의 데이터를 새 탭에서 조회</summary>
    private async void BrowseTableData_Click(object sender, RoutedEventArgs e)
    {
        // Only object nodes can be browsed, and a session is needed to run the query; anything
        // else ends with a status hint.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode node || node.Type != NodeType.Object || VM.CurrentSession == null)
        {
            VM.StatusBar = L.T("Status_SelectTableInTree", "테이블을 오브젝트 트리에서 선택하세요.");
            return;
        }

        var decision = TableBrowseLimitPolicy.Resolve(
            TableBrowseLimitPolicy.ParseMode(AppSettings.Instance.TableBrowseLimitMode, out bool modeKnown),
            GetRowLimit());
        // modeKnown is false when the stored mode string could not be parsed; the decision is
        // still used, and the status bar reports the stored value.
        if (!modeKnown)
            VM.StatusBar = L.F("Status_TableBrowse_ModeUnknown", "테이블 보기 방식 설정값 「{0}」을 몰라서 「보호막」으로 맞췄어요.", AppSettings.Instance.TableBrowseLimitMode);

        if (decision.NeedsConfirm &&
            MessageBox.Show(this,
                L.T("Res_TableBrowse_All_Confirm", "「최대」가 「전체」예요. 이 테이블의 모든 행을 가져오면 아주 오래 걸릴 수 있어요. 계속할까요?"),
                L.T("Res_TableBrowse_All_Title", "테이블 데이터 보기"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            VM.StatusBar = L.T("Status_TableBrowse_Canceled", "테이블 데이터 보기를 취소했어요.");
            return;
        }

        var sql = "SELECT * FROM " + OwnerPrefix(node.OracleObj);
        var tab = _editor.NewTab(sql, node.OracleObj.Name);
        // When NewTab returns null, nothing is added to history or executed.
        if (tab == null) return;

        // The limit is set before ExecuteSqlAsync so the query runs under the policy's decision;
        // Capped only adds a status note.
        tab.RowLimit = decision.EffectiveLimit;
        if (decision.Capped)
            VM.StatusBar = L.F("Status_TableBrowse_Guarded", "테이블 데이터 보기는 {0:N0}행까지만 가져와요. 더 보려면 SQL 을 직접 실행하세요.", decision.EffectiveLimit);

        AddToHistory(sql);
        await tab.ExecuteSqlAsync(sql);
    }
}
