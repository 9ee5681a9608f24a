/*
 * Shows three Oracle monitoring tabs (user sessions, held locks and tablespace usage), each filled
 * by a query sent through the injected session's ExecuteAsync and bound to its grid as a DataView.
 * The session tab loads when the window loads, and each tab's query runs again when that tab is
 * selected or its refresh button is clicked. The tablespace tab can also export the displayed rows
 * to CSV or Excel. Its export buttons are enabled only while the grid has rows, and the last saved
 * path is remembered so a status link can reveal that file in Explorer. The session tab can kill
 * the selected session after a confirmation and then reloads the list.
 */
using System;
using System.Data;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Grid;
using MelraFen.UI.Helpers;
using MelraFen.UI.Services;
using MelraFen.UI.Themes;
using Microsoft.Win32;

namespace MelraFen.UI.Views;

public partial class MonitorWindow : Window
{
    /// <summary>
    /// Every refresh and the kill command use this session; each result is checked for IsSuccess
    /// and non-null Data before anything is bound.
    /// </summary>
    private readonly IOracleSession _session;

    // 条件付き CSV/Excel 出力(タブレイアウトは本ウィンドウに維持)
    private readonly ResultExportService _export = new();
    // 保存後フィードバック — 直前に保存したファイルのパス(未保存なら null)
    private string? _exportedTsFilePath;

    public MonitorWindow(IOracleSession session)
    {
        InitializeComponent();
        _session = session;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // 起動時のサイズを作業領域に収める(小さい画面でタイトルバーが隠れるのを防ぐ)
        MelraFen.UI.Helpers.WindowHelper.FitToScreen(this);
        // The task is discarded so the Loaded handler returns at once; RefreshSessionsAsync writes
        // its own progress and failure text into SessionStatus.
        _ = RefreshSessionsAsync();
    }

    private void MonitorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that bubbles, so a selection change in a grid inside
        // a tab also arrives here; this check limits refreshes to real tab switches.
        if (!ReferenceEquals(e.OriginalSource, MonitorTabs)) return;
        // Index 0 is sessions, 1 is locks and 2 is tablespaces; any other index does nothing.
        switch (MonitorTabs.SelectedIndex)
        {
            case 0: _ = RefreshSessionsAsync(); break;
            case 1: _ = RefreshLocksAsync(); break;
            case 2: _ = RefreshTablespacesAsync(); break;
        }
    }

    // ===== 세션 =====
    private async void RefreshSessions_Click(object sender, RoutedEventArgs e)
    {
        await RefreshSessionsAsync();
    }

    private async System.Threading.Tasks.Task RefreshSessionsAsync()
    {
        SessionStatus.Text = "조회 중...";
        // LAST_CALL_ET is in seconds, so 150 becomes 2.5 minutes; PROGRAM is cut to 30 characters,
        // and only USER sessions are listed, ordered by status and then user name.
        var r = await _session.ExecuteAsync(@"
            SELECT SID, SERIAL#, USERNAME, STATUS, MACHINE,
                   SUBSTR(PROGRAM, 1, 30) AS PROGRAM,
                   ROUND(LAST_CALL_ET / 60, 1) AS ""경과(분)"",
                   TO_CHAR(LOGON_TIME, 'MM-DD HH24:MI') AS ""로그인""
            FROM V$SESSION
            WHERE TYPE = 'USER'
            ORDER BY STATUS, USERNAME");
        // Data is bound only on success, so on failure the grid keeps the rows from the previous
        // query and only the status text changes.
        if (r.IsSuccess && r.Data != null)
        {
            SessionGrid.ItemsSource = r.Data.DefaultView;
            SessionStatus.Text = $"{r.Data.Rows.Count}개 세션";
        }
        else
        {
            SessionStatus.Text = "오류: " + r.ErrorMessage;
        }
    }

    // ===== Lock =====
    private async void RefreshLocks_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLocksAsync();
    }

    private async System.Threading.Tasks.Task RefreshLocksAsync()
    {
        LockStatus.Text = "조회 중...";
        // DECODE turns lock modes 0 to 6 into names. LMODE > 0 keeps only locks that are actually
        // held, and the LEFT JOIN keeps locks whose ID1 matches no object, showing an empty object
        // name.
        var r = await _session.ExecuteAsync(@"
            SELECT s.SID, s.SERIAL#, s.USERNAME,
                   l.TYPE AS ""Lock타입"",
                   DECODE(l.LMODE,0,'None',1,'Null',2,'Row-S',3,'Row-X',
                                  4,'Share',5,'S/Row-X',6,'Exclusive') AS ""보유모드"",
                   DECODE(l.REQUEST,0,'None',1,'Null',2,'Row-S',3,'Row-X',
                                    4,'Share',5,'S/Row-X',6,'Exclusive') AS ""요청모드"",
                   o.OBJECT_NAME AS ""오브젝트""
            FROM V$LOCK l
            JOIN V$SESSION s ON l.SID = s.SID
            LEFT JOIN ALL_OBJECTS o ON l.ID1 = o.OBJECT_ID
            WHERE s.TYPE = 'USER' AND l.LMODE > 0
            ORDER BY s.USERNAME, l.TYPE");
        if (r.IsSuccess && r.Data != null)
        {
            LockGrid.ItemsSource = r.Data.DefaultView;
            LockStatus.Text = $"{r.Data.Rows.Count}개 Lock";
        }
        else
        {
            LockStatus.Text = "오류: " + r.ErrorMessage;
        }
    }

    // ===== 테이블스페이스 =====
    private async void RefreshTablespaces_Click(object sender, RoutedEventArgs e)
    {
        await RefreshTablespacesAsync();
    }

    private async System.Threading.Tasks.Task RefreshTablespacesAsync()
    {
        // 再読込時は保存済み案内も消す(最大1件保持=古い案内を残さない)
        ClearTsExportStatus();
        TsStatus.Text = "조회 중...";
        // 使用量は DBA_DATA_FILES の合計 − DBA_FREE_SPACE の合計。行の順序は使用率の降順
        var r = await _session.ExecuteAsync(@"
            SELECT d.TABLESPACE_NAME   AS ""테이블스페이스"",
                   d.STATUS            AS ""상태"",
                   ROUND(d.TOTAL_MB,0) AS ""전체(MB)"",
                   ROUND(d.TOTAL_MB - NVL(f.FREE_MB,0),0) AS ""사용(MB)"",
                   ROUND(NVL(f.FREE_MB,0),0) AS ""여유(MB)"",
                   ROUND((d.TOTAL_MB - NVL(f.FREE_MB,0)) / NULLIF(d.TOTAL_MB,0) * 100, 1) AS ""사용률(%)""
            FROM (SELECT TABLESPACE_NAME, STATUS, SUM(BYTES)/1048576 AS TOTAL_MB
                  FROM DBA_DATA_FILES GROUP BY TABLESPACE_NAME, STATUS) d
            LEFT JOIN (SELECT TABLESPACE_NAME, SUM(BYTES)/1048576 AS FREE_MB
                       FROM DBA_FREE_SPACE GROUP BY TABLESPACE_NAME) f
              ON d.TABLESPACE_NAME = f.TABLESPACE_NAME
            ORDER BY 6 DESC NULLS LAST");
        if (r.IsSuccess && r.Data != null)
        {
            TsGrid.ItemsSource = r.Data.DefaultView;
            TsStatus.Text = $"{r.Data.Rows.Count}개 테이블스페이스";
        }
        else
        {
            // DBA 権限がなくても画面を欠けさせず案内だけ出す(他タブは従来通り ExecuteAsync の戻り値をそのまま使う)
            TsStatus.Text = "DBA 권한 필요 — " + r.ErrorMessage;
        }

        // This runs after both outcomes; after a failure the grid may still hold earlier rows, and
        // the buttons then stay enabled for them.
        UpdateTsExportEnabled();
    }

    // 표시 중인 결과를 CSV/Excel로 — 結果がある時だけ有効(UpdateTsExportEnabled)、
    // ゼロ件/未取得は案内のみ
    private void UpdateTsExportEnabled()
    {
        // ItemsSource is null before the first successful query, so both buttons start disabled.
        var hasRows = TsGrid.ItemsSource is DataView v && v.Count > 0;
        BtnTsExportCsv.IsEnabled = hasRows;
        BtnTsExportXls.IsEnabled = hasRows;
        // A null tooltip removes the hint while the buttons are enabled.
        var tip = hasRows ? null : L.T("Win_Monitor_Ts_Export_NoData", "아직 조회한 표가 없어요. 「새로고침」을 먼저 눌러 주세요.");
        BtnTsExportCsv.ToolTip = tip;
        BtnTsExportXls.ToolTip = tip;
    }

    // 保存後フィードバック — 古い案内は先に消す(再読込・失敗で旧案内を残さない)。
    // 最大1件保持 — 直前の案内で参照していたパスも ClearTsExportStatus で消す
    private void ClearTsExportStatus()
    {
        _exportedTsFilePath = null;
        TsExportStatus.Visibility = Visibility.Collapsed;
    }

    private void ShowTsExportSuccess(int rowCount, string path)
    {
        // The path is kept so that TsExportStatus_Click can open the folder of this file.
        _exportedTsFilePath = path;
        // With N0, the row count gets group separators, so 1234 shows as 1,234 in cultures that
        // use a comma.
        TsExportStatusRun.Text = L.F("Win_TableCapacity_Export_Done", "내보내기 완료: {0:N0}행 → {1}", rowCount, path);
        TsExportStatus.Visibility = Visibility.Visible;
    }

    // 保存後フィードバック(MonitorWindow) — 失敗分類に応じた安全文(パス露出あり)
    private void ShowTsExportFailure(ExportFailure f)
    {
        // Clearing first means a failed save leaves no link to a file saved earlier.
        ClearTsExportStatus();
        // Locked, Denied and PathProblem each get their own message, and any other kind gets the
        // general write failure text; every message shows the path through {0}.
        var (key, fallback) = f.Kind switch
        {
            ExportFailureKind.Locked => ("Export_FileLocked", "지금은 이 파일에 저장할 수 없어요. 다른 프로그램이 이 파일을 쓰고 있을 수 있어요. 그 프로그램을 닫거나, 다른 이름으로 저장해 보세요.\n경로: {0}"),
            ExportFailureKind.Denied => ("Export_FileDenied", "이 위치에는 저장할 수 없어요. 다른 폴더를 골라 보세요.\n경로: {0}"),
            ExportFailureKind.PathProblem => ("Export_PathProblem", "이 경로에 저장할 수 없어요. 폴더가 있는지, 경로가 너무 길지 않은지 확인하고 다른 위치를 골라 보세요.\n경로: {0}"),
            _ => ("Export_WriteFailed", "파일을 저장하지 못했어요.\n경로: {0}"),
        };
        ErrorAlert.Show(this, string.Empty,
            L.T("Win_Monitor_Ts_Export_DlgTitle", "테이블스페이스 사용량 내보내기"),
            L.F(key, fallback, f.Path),
            AlertSeverity.Warning, exception: f.Exception);
    }

    // 保存済み案内のリンク — 保存ファイルをフォルダで選択して表示(保存後フィードバック)
    private void TsExportStatus_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_exportedTsFilePath)) return;
        // The file may have been moved or deleted since it was saved, so a warning is shown
        // instead of starting Explorer.
        if (!System.IO.File.Exists(_exportedTsFilePath))
        {
            ErrorAlert.Show(this, string.Empty, L.T("Win_Monitor_Ts_Export_DlgTitle", "테이블스페이스 사용량 내보내기"),
                L.T("Export_FileGone", "그 파일을 못 찾았어요. 옮겼거나 지운 것 같아요."),
                AlertSeverity.Warning);
            return;
        }
        // The /select, switch opens the containing folder with the file highlighted, and the
        // quotes keep a path with spaces as one argument.
        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _exportedTsFilePath + "\"");
    }

    private void TsExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // This repeats the row check from UpdateTsExportEnabled and shows a warning, not a file
        // dialog, when there is nothing to export.
        if (!(TsGrid.ItemsSource is DataView view) || view.Count <= 0)
        {
            ErrorAlert.Show(this, string.Empty, L.T("Win_Monitor_Ts_Export_DlgTitle", "테이블스페이스 사용량 내보내기"),
                L.T("Win_Monitor_Ts_Export_NoData", "아직 조회한 표가 없어요. 「새로고침」을 먼저 눌러 주세요."), AlertSeverity.Warning);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = L.T("Win_Monitor_Ts_Export_DlgTitle", "테이블스페이스 사용량 내보내기"),
            Filter = L.T("Export_Csv_Filter", "CSV 파일 (*.csv)|*.csv"),
            FileName = $"tablespace_{System.DateTime.Now:yyyyMMdd_HHmmss}.csv",
        };
        if (dlg.ShowDialog() != true) return;
        // ToTable copies the rows as the view presents them, with its sort and filter applied, and
        // the reported row count comes from this copy.
        var dt = view.ToTable();
        int rows = dt.Rows.Count;
        // 保存後フィードバック 件数+リンク / 失敗は分類した安全文
        if (ExportFileWriter.TryWrite(dlg.FileName,
            () => _export.SaveText(MelraFen.Core.Grid.DelimitedTextBuilder.Build(dt, ',', true), dlg.FileName),
            f => ShowTsExportFailure(f)))
        {
            ShowTsExportSuccess(rows, dlg.FileName);
        }
    }

    private void TsExportXls_Click(object sender, RoutedEventArgs e)
    {
        if (!(TsGrid.ItemsSource is DataView view) || view.Count <= 0)
        {
            ErrorAlert.Show(this, string.Empty, L.T("Win_Monitor_Ts_Export_DlgTitle", "테이블스페이스 사용량 내보내기"),
                L.T("Win_Monitor_Ts_Export_NoData", "아직 조회한 표가 없어요. 「새로고침」을 먼저 눌러 주세요."), AlertSeverity.Warning);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = L.T("Win_Monitor_Ts_Export_DlgTitle", "테이블스페이스 사용량 내보내기"),
            Filter = L.T("Export_Xls_Filter", "Excel 파일 (*.xlsx)|*.xlsx"),
            FileName = $"tablespace_{System.DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
        };
        if (dlg.ShowDialog() != true) return;
        var dt = view.ToTable();
        int rows = dt.Rows.Count;
        // 保存後フィードバック 件数+リンク / 失敗は分類した安全文
        var sheetName = CapacityExportBuilder.SafeSheetName(L.T("Win_Monitor_Ts_Export_Sheet", "테이블스페이스"));
        if (ExportFileWriter.TryWrite(dlg.FileName,
            () => _export.SaveExcel(dt, dlg.FileName, sheetName),
            f => ShowTsExportFailure(f)))
        {
            ShowTsExportSuccess(rows, dlg.FileName);
        }
    }

    // ===== 세션 종료 =====
    private async void KillSession_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no row is selected.
        if (SessionGrid.SelectedItem is not DataRowView row) return;
        var sid = row["SID"]?.ToString();
        var serial = row["SERIAL#"]?.ToString();
        if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(serial)) return;
        // Both values must parse as long, and only these parsed numbers are placed into the ALTER
        // SYSTEM statement.
        if (!long.TryParse(sid, out var sidValue) || !long.TryParse(serial, out var serialValue)) return;

        var ok = System.Windows.MessageBox.Show(this,
            L.F("Win_Monitor_KillConfirm_Message", "세션 SID={0}, SERIAL#={1}을 강제 종료할까요?\n(DBA 권한 필요)", sid, serial),
            L.T("Win_Monitor_KillConfirm_Title", "세션 종료 확인"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ok != MessageBoxResult.Yes) return;

        // The statement targets the session by its SID and serial number and uses the IMMEDIATE
        // option.
        var r = await _session.ExecuteAsync($"ALTER SYSTEM KILL SESSION '{sidValue},{serialValue}' IMMEDIATE");
        if (r.IsSuccess)
        {
            System.Windows.MessageBox.Show(this, L.F("Win_Monitor_KillDone_Message", "세션 {0},{1} 종료 완료", sid, serial),
                L.T("Win_Monitor_KillDone_Title", "완료"), MessageBoxButton.OK, MessageBoxImage.Information);
            // The list is reloaded so the grid reflects the kill.
            await RefreshSessionsAsync();
        }
        else
        {
            // On failure the error message from ExecuteAsync is shown as an error alert, and the
            // list is not reloaded.
            ErrorAlert.Show(this, "Win_Monitor_KillFailCaption", "실패", r.ErrorMessage, AlertSeverity.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
