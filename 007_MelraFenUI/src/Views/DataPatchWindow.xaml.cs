/*
 * Generates a data patch once, from a diff and a target table, and shows its apply SQL, rollback
 * SQL and INSERT/UPDATE/DELETE counts. Apply asks for confirmation, then runs the stored patch
 * through the service on the session. It reports success or partial failure and lists any errors.
 * The copy buttons put the shown script text on the clipboard.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

public partial class DataPatchWindow : Window
{
    private readonly IDataPatchService _svc;
    private readonly IOracleSession _session;
    private readonly PatchScript _patch;

    public DataPatchWindow(IDataPatchService svc, IOracleSession session,
                           DataDiffResult diff, string targetTable)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
        // Apply runs this stored object rather than the text in ApplyBox, so the boxes only
        // display and copy the script.
        _patch   = svc.GeneratePatch(diff, targetTable);

        ApplyBox.Text    = string.Join("\n", _patch.ApplySqls);
        RollbackBox.Text = string.Join("\n", _patch.RollbackSqls);
        StatusText.Text  = $"INSERT:{_patch.InsertCount} UPDATE:{_patch.UpdateCount} DELETE:{_patch.DeleteCount}";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            L.T("Win_DataPatch_ApplyConfirm_Message", "패치를 적용하시겠습니까? 이 작업은 되돌리려면 롤백 스크립트가 필요합니다."),
            L.T("Win_DataPatch_ApplyConfirm_Title", "패치 적용 확인"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        // Any result other than Yes returns before anything reaches the database.
        if (confirm != MessageBoxResult.Yes) return;

        StatusText.Text = "패치 적용 중...";
        // The result is a success flag, the number of statements applied and an error list; on
        // failure the count is reported as the successful statements.
        var (success, count, errors) = await _svc.ApplyPatchAsync(_patch, _session);
        StatusText.Text = success
            ? $"완료: {count}개 SQL 적용"
            : $"일부 실패: {count}개 성공, {errors.Count}개 오류";
        // The error dialog appears only when the list has entries, whatever the success flag says.
        if (errors.Any())
            ErrorAlert.Show(this, "Win_DataPatch_ErrorCaption", "패치 오류", string.Join("\n", errors));
    }

    private void CopyApply_Click(object sender, RoutedEventArgs e)   => Clipboard.SetText(ApplyBox.Text);
    private void CopyRollback_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(RollbackBox.Text);
}
