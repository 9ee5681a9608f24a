/*
 * Runs a three-step import of an Excel or CSV file into a table on the given Oracle session.
 * Picking a file reads a ten-row preview and rebuilds the shared _mappings collection, which the
 * mapping grid edits in place. Next checks that a file and table name are set and moves to the
 * mapping step. Pressing it again switches to step 3 and hands the mappings, file path and
 * upper-cased table name to the import service. _step holds the current page, and SetStep switches
 * the panels, header and button states to match it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Services;
using Microsoft.Win32;
namespace MelraFen.UI.Views;

public partial class DataBeamWizard : Window
{
    private readonly IDataBeamService _svc;
    private readonly IOracleSession   _session;
    private int    _step         = 1;
    private string _filePath     = "";
    /// <summary>
    /// Bound once to MappingGrid in the constructor, so it is cleared and refilled rather than
    /// replaced; assigning a new instance would leave the grid showing the old rows.
    /// </summary>
    private ObservableCollection<MappingRow> _mappings = new();

    public DataBeamWizard(IDataBeamService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
        MappingGrid.ItemsSource = _mappings;
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = MelraFen.UI.Themes.L.T("Win_DataBeam_FileFilter", "Excel/CSV|*.xlsx;*.xls;*.csv|모든 파일|*.*")
        };
        if (dlg.ShowDialog() != true) return;
        FilePathBox.Text = _filePath = dlg.FileName;
        await LoadPreviewAsync();
    }

    private async Task LoadPreviewAsync()
    {
        StatusText.Text = MelraFen.UI.Themes.L.T("Win_DataBeam_Reading", "파일 읽는 중...");
        try
        {
            // Asks the service for 10 sample rows and the source column names; any failure is
            // caught below and shown in the status line.
            var preview = await _svc.ReadPreviewAsync(_filePath, 10);
            PreviewGrid.ItemsSource = preview.SampleRows.DefaultView;
            _mappings.Clear();
            // Each detected source column starts mapped to a target of the same name and included,
            // so a file whose headers already match the table needs no edits.
            foreach (var col in preview.SourceColumns)
                _mappings.Add(new MappingRow { SourceColumn = col, TargetColumn = col, IsIncluded = true });
            StatusText.Text = MelraFen.UI.Themes.L.F("Win_DataBeam_ColumnsDetected", "{0}개 컬럼 감지", preview.SourceColumns.Count);
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 1)
        {
            if (string.IsNullOrEmpty(_filePath)) { StatusText.Text = MelraFen.UI.Themes.L.T("Win_DataBeam_NeedFile", "파일을 선택하세요."); return; }
            if (string.IsNullOrEmpty(TableNameBox.Text)) { StatusText.Text = MelraFen.UI.Themes.L.T("Win_DataBeam_NeedTable", "대상 테이블명을 입력하세요."); return; }
            SetStep(2);
        }
        else if (_step == 2)
        {
            // On step 2 the Next button is Run: it moves to the results page first, then awaits
            // the import with Back disabled, and the finally re-enables Back whatever the outcome.
            SetStep(3);
            BtnBack.IsEnabled = false;
            try { await RunImportAsync(); }
            finally { BtnBack.IsEnabled = true; }
        }
    }

    /// <summary>
    /// From step 3 this returns to the mapping page, where Next is enabled again, so the same
    /// mappings can be run a second time.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => SetStep(_step - 1);

    private void SetStep(int step)
    {
        _step = step;
        Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        StepHeader.Text      = step switch
        {
            1 => MelraFen.UI.Themes.L.T("Win_DataBeam_Step1", "1단계: 파일 선택"),
            2 => MelraFen.UI.Themes.L.T("Win_DataBeam_Step2", "2단계: 컬럼 매핑"),
            _ => MelraFen.UI.Themes.L.T("Win_DataBeam_Step3", "3단계: 임포트 실행")
        };
        BtnBack.IsEnabled    = step > 1;
        BtnNext.Content      = step == 2 ? MelraFen.UI.Themes.L.T("Win_DataBeam_Run", "실행 ▶") : MelraFen.UI.Themes.L.T("Win_DataBeam_Next", "다음 ▶");
        // Next is disabled on step 3 and Back is disabled while an import runs, so the import cannot be started twice from the button.
        BtnNext.IsEnabled    = step < 3;
    }

    private async Task RunImportAsync()
    {
        StatusText.Text = MelraFen.UI.Themes.L.T("Win_DataBeam_Importing", "임포트 중...");
        // Snapshots every grid row into a ColumnMapping, including rows whose IsIncluded is false;
        // the service receives the flag and the default value as set.
        var mappings = _mappings.Select(m => new ColumnMapping(
            m.SourceColumn, m.TargetColumn, m.IsIncluded, m.DefaultValue)).ToList();

        // Each report resets the bar maximum to the reported total, so a report of (250, 1000)
        // puts the bar at a quarter and the text shows both counts.
        var progress = new Progress<(int current, int total)>(p =>
            Dispatcher.Invoke(() =>
            {
                ImportProgress.Maximum = p.total;
                ImportProgress.Value   = p.current;
                ProgressText.Text      = MelraFen.UI.Themes.L.F("Win_DataBeam_Progress", "{0} / {1}행 처리 중...", p.current, p.total);
            }));

        try
        {
            var result = await _svc.ImportAsync(_filePath, TableNameBox.Text.ToUpper(), mappings, _session, progress);
            // Lists at most the first 20 error messages, while the inserted and skipped counts are
            // shown in full.
            ResultBox.Text =
                MelraFen.UI.Themes.L.F("Win_DataBeam_Result", "완료: {0}행 삽입, {1}행 스킵", result.InsertedRows, result.SkippedRows) + "\n" +
                (result.Errors.Any() ? "\n" + MelraFen.UI.Themes.L.T("Win_DataBeam_ErrorsLabel", "오류:") + "\n" + string.Join("\n", result.Errors.Take(20)) : MelraFen.UI.Themes.L.T("Win_DataBeam_NoErrors", "오류 없음"));
            StatusText.Text = result.IsSuccess ? MelraFen.UI.Themes.L.T("Win_DataBeam_ImportOk", "임포트 성공") : MelraFen.UI.Themes.L.T("Win_DataBeam_ImportPartial", "일부 오류 발생");
        }
        catch (Exception ex) { ResultBox.Text = "오류: " + ex.Message; StatusText.Text = MelraFen.UI.Themes.L.T("Win_DataBeam_Failed", "실패"); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // Simple observable row for mapping grid
    public class MappingRow : INotifyPropertyChanged
    {
        private bool _isIncluded = true;
        private string _targetColumn = "";
        private string _defaultValue;

        public string SourceColumn { get; set; } = "";
        public bool IsIncluded
        {
            get => _isIncluded;
            set { _isIncluded = value; OnChanged(); }
        }
        public string TargetColumn
        {
            get => _targetColumn;
            set { _targetColumn = value; OnChanged(); }
        }
        public string DefaultValue
        {
            get => _defaultValue;
            set { _defaultValue = value; OnChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter notifies only its
        /// own property; setters raise the event even when the value is unchanged.
        /// </summary>
        private void OnChanged([CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
