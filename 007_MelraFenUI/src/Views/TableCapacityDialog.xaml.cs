/*
 * Shows capacity statistics and growth projections for one Oracle table, and exports the same
 * figures to CSV or Excel. When the window loads, LoadAsync asks TableCapacityService for a
 * report, fills the statistics labels, turns the projections into display rows and stores both the
 * report and the rows. The export handlers build a single CapacityExportModel from those stored
 * values, so the file matches the screen instead of being recalculated. Refresh runs DBMS_STATS on
 * the table and then reloads. Every successful export records its path, so the status link can
 * open the file in Explorer.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Grid;
using MelraFen.Core.Models;
using MelraFen.UI.Helpers;
using MelraFen.UI.Services;
using MelraFen.UI.Themes;
using Microsoft.Win32;

namespace MelraFen.UI.Views;

/// <summary>
/// 단일 테이블 용량 산정 대화상자.
/// 현재 통계 정보 + 기간별 예측 크기를 위험도 색상과 함께 표시한다.
/// 표 내용은 <c>「표 내보내기」</c>(CSV / Excel) 로 내보낼 수 있으며, 두 형식은
/// <c>ResultExportService</c> 를 그대로 재사용한다.
/// </summary>
public partial class TableCapacityDialog : Window
{
    private readonly IOracleSession _session;
    private readonly TableCapacityService _svc = new();
    private readonly string _owner;
    private readonly string _tableName;

    // 마지막으로 조회된 보고서 — 내보내기가 같은 시각의 같은 데이터를 쓰도록 보관한다.
    private TableCapacityService.CapacityReport? _lastReport;
    /// <summary>
    /// Always assigned together with _lastReport in LoadAsync. The export model reads both fields,
    /// and both are cleared at the start of each load.
    /// </summary>
    private List<CapacityRow>? _lastRows;
    /// <summary>
    /// Time of the last successful load. It goes into the default export file name, so the name
    /// reflects when the data was read, not when it was saved.
    /// </summary>
    private DateTime _lastLoadedAt;
    /// <summary>
    /// Path of the last successful export, used by the status link. It is cleared whenever a
    /// failure or refresh hides the status.
    /// </summary>
    private string? _exportedFilePath;

    private readonly ResultExportService _export = new();

    public TableCapacityDialog(IOracleSession session, string owner, string tableName)
    {
        InitializeComponent();
        _session   = session;
        _owner     = owner;
        _tableName = tableName;
        Title      = L.F("Win_TableCapacity_TitleWith", "테이블 용량 산정 — {0}.{1}", owner, tableName);
        TitleText.Text = $"{owner}.{tableName}";

        // Loading starts only after the window has loaded, so the named controls exist before
        // LoadAsync writes to them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatRows.Text      = L.T("Win_TableCapacity_Loading", "조회 중...");
        // A chained assignment that clears four labels at once, so values from an earlier load
        // never sit next to the "loading" text.
        StatRowLen.Text    = StatCurSize.Text = StatLastAna.Text = StatSizeSource.Text = "";
        StatSizeSource.ToolTip = null;
        CapacityGrid.ItemsSource = null;
        // The stored report and rows are dropped before the query. If the load fails, the export
        // buttons stay disabled instead of offering stale data.
        _lastReport = null;
        _lastRows   = null;
        UpdateExportEnabled();

        try
        {
            var report = await _svc.AnalyzeAsync(_session, _owner, _tableName);
            // A null report means the service could not read statistics. Only the failure message
            // is shown, and the export buttons stay disabled.
            if (report is null)
            {
                StatRows.Text = L.T("Win_TableCapacity_StatsFailed", "통계 조회 실패 — 권한 또는 연결을 확인하세요");
                UpdateExportEnabled();
                return;
            }

            var stats = report.Stats;

            // ── 크기 출처: 이 크기가 어디서 왔는지 사람 말로 적는다 ──
            ShowSizeSource(stats);

            // 통계가 아예 없으면 숫자 대신 한 줄로만 말한다 — 예측도 못 내니 표도 없다.
            if (!stats.HasStats)
            {
                StatRows.Text   = L.T("Win_TableCapacity_NoStats", "통계 미수집 — '통계 새로고침' 버튼을 클릭하세요");
                StatRowLen.Text = "";
                StatCurSize.Text = "";
                StatLastAna.Text = L.T("Win_TableCapacity_NoAnalyze", "분석 기록 없음");
                CapacityGrid.ItemsSource = null;
                UpdateExportEnabled();
                return;
            }

            // NumRows is nullable. A missing value shows the shared "unknown" text rather than 0.
            // A row length of zero or less is also treated as unknown.
            StatRows.Text    = stats.NumRows is long r
                ? L.F("Win_TableCapacity_Rows", "{0:N0} 행", r)
                : L.T("Common_Unknown", "알 수 없음");
            StatRowLen.Text  = stats.AvgRowLen is long l && l > 0
                ? L.F("Win_TableCapacity_RowLen", "{0:N0} bytes/행", l)
                : L.T("Common_Unknown", "알 수 없음");
            StatCurSize.Text = stats.CurrentBytes > 0
                ? TableCapacityService.FormatBytes(stats.CurrentBytes)
                : L.T("Common_Unknown", "알 수 없음");
            StatLastAna.Text = stats.LastAnalyzedStr;

            // 행 수가 없어도 예측은 낼 수 있다(현재 크기 + 성장률만 있으면 된다).
            _lastRows   = BuildRows(report);
            // The report is stored only after BuildRows has succeeded, so the export path never
            // sees a report without matching rows.
            _lastReport = report;
            _lastLoadedAt = DateTime.Now;
            CapacityGrid.ItemsSource = _lastRows;
            UpdateExportEnabled();
        }
        catch (Exception ex)
        {
            // Any exception from the service appears in the row-count label. The export state is
            // recomputed with _lastReport still null.
            StatRows.Text = "오류: " + ex.Message;
            UpdateExportEnabled();
        }
    }

    // ─── 내보내기 ────────────────────────────────────────────────────────────

    private void UpdateExportEnabled()
    {
        // The projection count is 0 when no report is held. Both buttons share this one decision,
        // so they are always enabled or disabled together.
        bool can = CapacityExportBuilder.CanExport(_lastReport?.Projections.Count ?? 0);
        BtnExportCsv.IsEnabled = BtnExportXls.IsEnabled = can;

        // 비활성 이유를 버튼에도 말해 준다 — 왜 내보낼 게 없는지 화면의 다른 곳으로
        // 옮기지 않고 버튼 위 툴팁에서 바로 알 수 있어야 한다.
        string? disabledReason = can ? null : L.T("Win_TableCapacity_Export_NoProjection",
            "크기를 몰라서 예측을 못 냈어요. 내보낼 표가 없어요. 「크기 출처」를 확인해 보세요.");
        // When export is unavailable, the tooltip explains why instead of describing the export.
        BtnExportCsv.ToolTip = can
            ? L.T("Win_TableCapacity_ExportCsvTip", "화면에 보이는 표 그대로 CSV 파일로 저장해요 (UTF-8)")
            : disabledReason;
        BtnExportXls.ToolTip = can
            ? L.T("Win_TableCapacity_ExportExcelTip", "화면 표와 계산용 원시값을 각각 시트로 저장해요")
            : disabledReason;
    }

    /// <summary>
    /// 화면 표와 동일한 데이터로 내보내기 모델을 만든다. 화면과 CSV/엑셀이 같은 숫자를
    /// 쓰도록, 표는 화면에서 만든 그대로(<c>_lastRows</c>) 를 쓴다 — 다시 계산하지 않는다.
    /// </summary>
    private CapacityExportModel BuildExportModel()
    {
        // Assumes a report and rows are stored. Both click handlers check CanExport on the same
        // report before they get here.
        var report = _lastReport!;
        var s = report.Stats;

        string rows = s.NumRows is long r
            ? L.F("Win_TableCapacity_Rows", "{0:N0} 행", r)
            : L.T("Common_Unknown", "알 수 없음");
        string rowLen = s.AvgRowLen is long l && l > 0
            ? L.F("Win_TableCapacity_RowLen", "{0:N0} bytes/행", l)
            : L.T("Common_Unknown", "알 수 없음");
        string curSize = s.CurrentBytes > 0
            ? TableCapacityService.FormatBytes(s.CurrentBytes)
            : L.T("Common_Unknown", "알 수 없음");

        // 항목 이름은 화면 레이블에서 끝의 콜론만 떼어 쓴다.
        var meta = new List<CapacityExportMeta>
        {
            new(L.T("Win_TableCapacity_LblRows", "현재 행 수:").TrimEnd(':', '：'),       rows),
            new(L.T("Win_TableCapacity_LblRowLen", "평균 행 길이:").TrimEnd(':', '：'),      rowLen),
            new(L.T("Win_TableCapacity_LblCurSize", "현재 크기:").TrimEnd(':', '：'),       curSize),
            new(L.T("Win_TableCapacity_LblLastAna", "마지막 통계:").TrimEnd(':', '：'),       s.LastAnalyzedStr),
            new(L.T("Win_TableCapacity_LblSizeSource", "크기 출처:").TrimEnd(':', '：'),      s.SizeSourceLabel),
        };

        // 출처별 사유(스냅샷 마지막 수집 시각, 정적 추정 등)가 있으면 같이 싣는다 —
        // 같은 "크기" 숫자라도 출처에 따라 다르게 읽혀야 하기 때문이다.
        if (!string.IsNullOrWhiteSpace(s.SizeSourceNote))
            meta.Add(new CapacityExportMeta(L.T("Win_TableCapacity_Export_LblReason", "크기 출처 사유"), s.SizeSourceNote!));

        // The export time is taken when the file is built, separate from the load time used in the
        // file name.
        meta.Add(new CapacityExportMeta(
            L.T("Win_TableCapacity_Export_LblExportedAt", "내보낸 시각"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));

        // 4개 시나리오 × (크기, 예상 행 수) = 8개 열. 성장률은 열 머리글에도 넣어
        // 값(12.5% 같은)과 기준(5%/년 등)을 섞지 않는다.
        string join  = L.T("Export_ColJoin", " — ");   // 합쳐진 열 머리글은 엑셀·CSV 모두에서 "성장률 — 크기"처럼 보인다
        // The growth-rate labels here match the screen columns. They label sorted[0] through
        // sorted[3] in BuildRows, from the lowest rate to the highest.
        string lowN  = L.T("Win_TableCapacity_Col_Low",  "낮음 (5%/년)");
        string midN  = L.T("Win_TableCapacity_Col_Mid",  "보통 (20%/년)");
        string highN = L.T("Win_TableCapacity_Col_High", "높음 (50%/년)");
        string veryHighN = L.T("Win_TableCapacity_Col_VHigh","폭발 (100%/년)");

        string size = L.T("Win_TableCapacity_Export_SubSize", "크기");
        string rowsHeader = L.T("Win_TableCapacity_Export_SubRows", "예상 행 수");

        // Nine headers in total: the period, then a size and a row-count column for each of the
        // four scenarios, in the same order as the cells in gridRows.
        var columns = new[]
        {
            L.T("Win_TableCapacity_Col_Period", "기간"),
            $"{lowN}{join}{size}", $"{lowN}{join}{rowsHeader}",
            $"{midN}{join}{size}", $"{midN}{join}{rowsHeader}",
            $"{highN}{join}{size}", $"{highN}{join}{rowsHeader}",
            $"{veryHighN}{join}{size}", $"{veryHighN}{join}{rowsHeader}",
        };

        // CapacityRow 는 표시용 문자열로 채워지므로 그대로 셀이 된다.
        var gridRows = _lastRows!
            .Select(r => (IReadOnlyList<string>)new[]
            {
                r.Period,
                r.LowSize, r.LowRows,
                r.MidSize, r.MidRows,
                r.HighSize, r.HighRows,
                r.VHighSize, r.VHighRows,
            })
            .ToList();

        // 아래 원시값 시트가 비표준 표시 문자열("… bytes"·"알 수 없음"·"마지막 참조 대기 중")
        // 에서 숫자를 되찾지 않도록, 보고서의 원본 값을 그대로 다시 싣는다.
        var rawRows = report.Projections
            .Select(p => new CapacityRawRow(p.PeriodName, p.Days, p.AnnualGrowthRate,
                                            p.ProjectedBytes, p.ProjectedRows))
            .ToList();

        // The last positional argument holds five raw-sheet headers, one for each CapacityRawRow
        // field: period, days, growth rate, bytes and rows.
        return new CapacityExportModel(
            Title:           L.T("Win_TableCapacity_Title", "테이블 용량 산정"),
            Subject:         _owner + "." + _tableName,
            Meta:            meta,
            ColumnHeaders:   columns,
            Rows:            gridRows,
            RawRows:         rawRows,
            MetaLabelHeader: L.T("Win_TableCapacity_Export_MetaLabel", "항목"),
            MetaValueHeader: L.T("Win_TableCapacity_Export_MetaValue", "값"),
            // 원시값 시트는 한 테이블의 기간×성장률 시나리오다 — 행을 더해도 아무 뜻이
            // 없다. 「현재 크기」는 「용량산정」 시트에 있다.
            RawNote:         L.T("Win_TableCapacity_Export_RawNote",
                "이 시트는 한 테이블의 기간별·성장률별 시나리오예요. 행을 더하지 마세요. " +
                "현재 크기는 「용량산정」 시트에 있어요."),
            // 원시값 시트의 열 머리글 — 기간은 화면 열 머리글과, 행 수는 위 표와 같은 말을 쓴다.
            new[]
            {
                L.T("Win_TableCapacity_Col_Period", "기간"),
                L.T("Win_TableCapacity_Export_Col_Days", "일수"),
                L.T("Win_TableCapacity_Export_Col_Growth", "연 성장률"),
                L.T("Win_TableCapacity_Export_Col_RawBytes", "예상 바이트"),
                rowsHeader,
            });
    }

    /// <summary>
    /// Runs the same CanExport check that drives the button state, with a warning, before asking
    /// for a file name.
    /// </summary>
    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!CapacityExportBuilder.CanExport(_lastReport?.Projections.Count ?? 0))
        {
            ErrorAlert.Show(this, string.Empty,
                L.T("Win_TableCapacity_Export_DlgTitle", "용량 산정 내보내기"),
                L.T("Win_TableCapacity_Export_NoProjection",
                    "크기를 몰라서 예측을 못 냈어요. 내보낼 표가 없어요. 「크기 출처」를 확인해 보세요."),
                AlertSeverity.Warning);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title    = L.T("Win_TableCapacity_Export_DlgTitle", "용량 산정 내보내기"),
            Filter   = L.T("Export_Csv_Filter", "CSV 파일 (*.csv)|*.csv"),
            FileName = CapacityExportBuilder.SafeFileStem(_owner, _tableName, _lastLoadedAt) + ".csv",
        };
        // Cancelling the save dialog returns before any model is built or file is touched.
        if (dlg.ShowDialog() != true) return;

        var model = BuildExportModel();
        // The row count includes the "current (baseline)" row. For example, a baseline plus three
        // period rows reports 4.
        int rowCount = model.Rows.Count;

        // TryWrite runs the write action and sends any failure to ShowExportFailure. The success
        // status is shown only when it returns true.
        if (ExportFileWriter.TryWrite(dlg.FileName,
            () => _export.SaveText(CapacityExportBuilder.BuildCsv(model, ','), dlg.FileName),
            ShowExportFailure))
            ShowExportSuccess(rowCount, dlg.FileName);
    }

    private void BtnExportXls_Click(object sender, RoutedEventArgs e)
    {
        if (!CapacityExportBuilder.CanExport(_lastReport?.Projections.Count ?? 0))
        {
            ErrorAlert.Show(this, string.Empty,
                L.T("Win_TableCapacity_Export_DlgTitle", "용량 산정 내보내기"),
                L.T("Win_TableCapacity_Export_NoProjection",
                    "크기를 몰라서 예측을 못 냈어요. 내보낼 표가 없어요. 「크기 출처」를 확인해 보세요."),
                AlertSeverity.Warning);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title    = L.T("Win_TableCapacity_Export_DlgTitle", "용량 산정 내보내기"),
            Filter   = L.T("Export_Xls_Filter", "Excel 파일 (*.xlsx)|*.xlsx"),
            FileName = CapacityExportBuilder.SafeFileStem(_owner, _tableName, _lastLoadedAt) + ".xlsx",
        };
        if (dlg.ShowDialog() != true) return;

        var model = BuildExportModel();
        int rowCount = model.Rows.Count;

        // 시트 이름은 다른 내보내기와 같은 규칙(31자 제한 + :\/?*[] 제거)을 적용한다.
        string sheet1 = CapacityExportBuilder.SafeSheetName(L.T("Win_TableCapacity_Export_Sheet_View", "용량산정"));
        string sheet2 = CapacityExportBuilder.SafeSheetName(L.T("Win_TableCapacity_Export_Sheet_Raw", "원시값"));

        if (ExportFileWriter.TryWrite(dlg.FileName,
            () => _export.SaveExcelSheets(new (string Name, System.Data.DataTable Table)[]
            {
                (sheet1, CapacityExportBuilder.ToDisplayTable(model)),
                (sheet2, CapacityExportBuilder.ToRawTable(model)),
            }, dlg.FileName),
            ShowExportFailure))
            ShowExportSuccess(rowCount, dlg.FileName);
    }

    // 내보내기 실패 경고 — 시스템이 준 예외를 경고창에 그대로 넘긴다.
    private void ShowExportFailure(ExportFailure f)
    {
        // Hides any earlier success link first, so a failed export never leaves a link pointing at
        // an older file.
        ClearExportStatus();

        // Each failure kind picks a translation key and a Korean fallback. Unrecognised kinds fall
        // back to the generic write-failure message. The path fills {0} in every message.
        var (key, fallback) = f.Kind switch
        {
            ExportFailureKind.Locked       => ("Export_FileLocked",
                "지금은 이 파일에 저장할 수 없어요. 다른 프로그램이 이 파일을 쓰고 있을 수 있어요. 그 프로그램을 닫거나, 다른 이름으로 저장해 보세요.\n경로: {0}"),
            ExportFailureKind.Denied       => ("Export_FileDenied",
                "이 위치에는 저장할 수 없어요. 다른 폴더를 골라 보세요.\n경로: {0}"),
            ExportFailureKind.PathProblem  => ("Export_PathProblem",
                "이 경로에 저장할 수 없어요. 폴더가 있는지, 경로가 너무 길지 않은지 확인하고 다른 위치를 골라 보세요.\n경로: {0}"),
            _                              => ("Export_WriteFailed",
                "파일을 저장하지 못했어요.\n경로: {0}"),
        };

        ErrorAlert.Show(this, string.Empty,
            L.T("Win_TableCapacity_Export_DlgTitle", "용량 산정 내보내기"),
            L.F(key, fallback, f.Path),
            AlertSeverity.Warning, exception: f.Exception);
    }

    private void ClearExportStatus()
    {
        _exportedFilePath = null;
        ExportStatus.Visibility = Visibility.Collapsed;
    }

    private void ShowExportSuccess(int rowCount, string path)
    {
        _exportedFilePath = path;
        ExportStatusRun.Text = L.F("Win_TableCapacity_Export_Done", "내보내기 완료: {0:N0}행 → {1}", rowCount, path);
        ExportStatus.Visibility = Visibility.Visible;
    }

    private void ExportStatus_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_exportedFilePath)) return;
        // The file may have been moved or deleted after export, so its existence is checked before
        // Explorer is started.
        if (!System.IO.File.Exists(_exportedFilePath))
        {
            ErrorAlert.Show(this, string.Empty,
                L.T("Win_TableCapacity_Export_DlgTitle", "용량 산정 내보내기"),
                L.T("Export_FileGone", "그 파일을 못 찾았어요. 옮겼거나 지운 것 같아요."),
                AlertSeverity.Warning);
            return;
        }
        // /select, 인자: 파일 탐색기에서 해당 파일이 선택된 상태로 열린다.
        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_exportedFilePath}\"");
    }

    /// <summary>
    /// The source label stays short, and the longer note goes into a tooltip. A blank note clears
    /// the tooltip rather than showing an empty one.
    /// </summary>
    private void ShowSizeSource(TableCapacityService.TableStats stats)
    {
        StatSizeSource.Text = stats.SizeSourceLabel;

        // 왜 이렇게 됐는지는 한 줄이면 모자랄 수 있다(스냅샷 수집 시각, 정적 추정이라는
        // 설명 등). 출처 글자 자체는 짧게 두고 이유는 풍선으로 돌린다.
        StatSizeSource.ToolTip = string.IsNullOrWhiteSpace(stats.SizeSourceNote) ? null : stats.SizeSourceNote;
    }

    /// <summary>
    /// Builds one baseline row, then one row for each projection period. Periods are ordered by the
    /// Days value of their first projection, and each period's projections are sorted by annual
    /// growth rate, lowest first.
    /// </summary>
    private static List<CapacityRow> BuildRows(TableCapacityService.CapacityReport report)
    {
        var rows = new List<CapacityRow>();

        // 현재 행
        string currentSize = report.Stats.CurrentBytes > 0
            ? TableCapacityService.FormatBytes(report.Stats.CurrentBytes)
            : L.T("Common_Unknown", "알 수 없음");

        // The baseline row repeats the current size in all four size columns. It shows a row count
        // only in the low column, and only when it is above zero. Its backgrounds are fully
        // transparent.
        rows.Add(new CapacityRow
        {
            Period     = L.T("Win_TableCapacity_CurrentBaseline", "현재 (기준)"),
            LowSize    = currentSize,
            LowRows    = report.Stats.NumRows is long r && r > 0
                         ? L.F("Win_TableCapacity_Rows", "{0:N0} 행", r) : "",
            MidSize    = currentSize,
            HighSize   = currentSize,
            VHighSize  = currentSize,
            LowBg      = "#00000000",
            MidBg      = "#00000000",
            HighBg     = "#00000000",
            VHighBg    = "#00000000",
        });

        // Grouping uses the period name, so projections with the same name form one table row
        // whatever their day counts.
        var byPeriod = report.Projections
            .GroupBy(p => p.PeriodName)
            .OrderBy(g => g.First().Days);

        foreach (var grp in byPeriod)
        {
            var sorted = grp.OrderBy(p => p.AnnualGrowthRate).ToList();
            // A period needs at least four projections to fill the four scenario columns. A group
            // with fewer is dropped. In a larger group, only the four lowest rates are shown.
            if (sorted.Count < 4) continue;
            // For example, rates of 5%, 20%, 50% and 100% land in Low, Mid, High and VHigh
            // respectively.
            rows.Add(new CapacityRow
            {
                Period    = grp.Key,
                LowSize   = sorted[0].FormattedSize,
                LowRows   = ApproxRows(sorted[0].ProjectedRows),
                LowBg     = RiskBg(sorted[0].RiskColor),
                MidSize   = sorted[1].FormattedSize,
                MidRows   = ApproxRows(sorted[1].ProjectedRows),
                MidBg     = RiskBg(sorted[1].RiskColor),
                HighSize  = sorted[2].FormattedSize,
                HighRows  = ApproxRows(sorted[2].ProjectedRows),
                HighBg    = RiskBg(sorted[2].RiskColor),
                VHighSize = sorted[3].FormattedSize,
                VHighRows = ApproxRows(sorted[3].ProjectedRows),
                VHighBg   = RiskBg(sorted[3].RiskColor),
            });
        }

        return rows;
    }

    /// <summary>"≈1,234 행" 또는 행이 0 이면 빈 문자열 (평균 행 길이가 없을 때).</summary>
    private static string ApproxRows(long rows)
        => rows > 0 ? L.F("Win_TableCapacity_RowsApprox", "≈{0:N0} 행", rows) : "";

    /// <summary>
    /// Turns the service's risk colour names into ARGB background strings. "Green" and any unknown
    /// name map to fully transparent, so only the higher-risk cells are tinted.
    /// </summary>
    private static string RiskBg(string riskColor) => riskColor switch
    {
        "Green"      => "#00000000",
        "YellowGreen"=> "#20B5EAD7",
        "Orange"     => "#30F5A623",
        "OrangeRed"  => "#30FF6B35",
        "Red"        => "#30E05252",
        _            => "#00000000",
    };

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Hides the previous export link, because the data is about to change.
        ClearExportStatus();

        // The button stays disabled and relabelled until the finally block, which stops
        // overlapping refreshes.
        BtnRefresh.IsEnabled = false;
        BtnRefresh.Content   = L.T("Win_TableCapacity_Refreshing", "갱신 중...");
        // Declared outside the try block so the catch block can pass the SQL text to the error
        // alert.
        string? gatherSql = null;
        try
        {
            // Oracle에서 통계 갱신 (CBO 통계)
            gatherSql =
                $"BEGIN DBMS_STATS.GATHER_TABLE_STATS(" +
                $"'{_owner.ToUpperInvariant().Replace("'", "''")}', '{_tableName.ToUpperInvariant().Replace("'", "''")}', " +
                $"DEGREE => DBMS_STATS.AUTO_DEGREE); END;";
            // Owner and table names are upper-cased, and single quotes are doubled inside the
            // PL/SQL string literals. AUTO_DEGREE lets Oracle choose the parallel degree.
            var r = await _session.ExecuteAsync(gatherSql);
            // A result that reports failure is turned into an exception, so it reaches the same
            // alert as a thrown error.
            if (!r.IsSuccess) throw new InvalidOperationException(r.ErrorMessage ?? "DBMS_STATS 실행 실패");
            // The reload runs only after the statistics call succeeds. LoadAsync shows its own
            // errors in the statistics label.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorAlert.Show(this, "Win_TableCapacity_ErrorCaption", "용량 산정",
                "통계 갱신 실패:\n" + ex.Message, AlertSeverity.Warning,
                gatherSql, ex);
        }
        finally
        {
            // Runs on both success and failure, so the button is always enabled and relabelled
            // again.
            BtnRefresh.IsEnabled = true;
            BtnRefresh.Content   = L.T("Win_TableCapacity_Refresh", "통계 새로고침");
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
