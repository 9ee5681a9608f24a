/*
 * Compares two Oracle schemas picked from saved connection profiles. Compare opens one session per
 * profile, gets the differences from the compare service, and stores them in _allDiffs. It then
 * refreshes the grid through the kind checkboxes and rebuilds the combined ALTER script. Selecting
 * a grid row replaces the script box with that item's script alone. Copy and Save act on whatever
 * the box shows at that moment. DiffRow wraps each difference for grid binding, adding a display
 * label for its kind.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Compare;
using MelraFen.Core.Models;
using MelraFen.Providers.Oracle;

namespace MelraFen.UI.Views;

/// <summary>스키마 드리프트 리포트 창 — 두 DB 스키마를 비교하고 ALTER 스크립트를 생성합니다.</summary>
[SupportedOSPlatform("windows")]
public partial class SchemaDriftWindow : Window
{
    private readonly ISchemaCompareService _svc;
    /// <summary>
    /// Starts empty so ApplyFilter works before any comparison. Compare replaces it as a whole.
    /// </summary>
    private IReadOnlyList<SchemaDiffItem> _allDiffs = Array.Empty<SchemaDiffItem>();
    private readonly ConnectionProfileRepository _repo = new();

    public SchemaDriftWindow() : this(new SchemaCompareService()) { }

    public SchemaDriftWindow(ISchemaCompareService svc)
    {
        InitializeComponent();
        _svc = svc;
        LoadConnections();
    }

    private void LoadConnections()
    {
        var list = _repo.Load();
        SourceCombo.ItemsSource = list;
        TargetCombo.ItemsSource = list;
        // The first profile becomes the default source and the second the default target. With
        // only one profile the target stays unselected, and Compare asks for a selection.
        if (list.Count > 0) SourceCombo.SelectedIndex = 0;
        if (list.Count > 1) TargetCombo.SelectedIndex = 1;
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        // Both combos must hold a profile. The same profile may be chosen for both.
        if (SourceCombo.SelectedItem is not ConnectionProfile srcProfile ||
            TargetCombo.SelectedItem is not ConnectionProfile tgtProfile)
        {
            StatusText.Text = "소스와 타겟 연결을 선택하세요.";
            return;
        }

        StatusText.Text = "비교 중...";
        // Clears the old grid and script first, so a failed comparison shows no stale results
        // there.
        DiffGrid.ItemsSource = null;
        ScriptBox.Clear();

        try
        {
            var srcInfo = srcProfile.ToConnectionInfo();
            var tgtInfo = tgtProfile.ToConnectionInfo();

            // Connects the source first, so a source failure means the target is never opened. The
            // using declarations dispose both sessions when the try block ends.
            using var srcSession = new OracleSession(srcInfo);
            await srcSession.ConnectAsync();
            using var tgtSession = new OracleSession(tgtInfo);
            await tgtSession.ConnectAsync();

            var diffs = await _svc.CompareAsync(srcSession, tgtSession);
            _allDiffs = diffs;

            ApplyFilter();
            BuildFullScript();
            StatusText.Text = $"비교 완료 — 총 {_allDiffs.Count}개 차이 발견";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"오류: {ex.Message}";
        }
    }

    private void ApplyFilter()
    {
        // IsChecked is bool?, so == true treats an indeterminate box as unchecked. Kinds other
        // than the three listed never reach the grid.
        var filtered = _allDiffs.Where(d =>
            (d.Kind == DiffKind.Added    && ShowAdded.IsChecked == true) ||
            (d.Kind == DiffKind.Removed  && ShowRemoved.IsChecked == true) ||
            (d.Kind == DiffKind.Modified && ShowModified.IsChecked == true))
            .Select(d => new DiffRow(d))
            .ToList();

        DiffGrid.ItemsSource = filtered;
        // Counts all of _allDiffs, whatever the checkboxes show.
        SummaryText.Text = $"추가 {_allDiffs.Count(d => d.Kind == DiffKind.Added)}  " +
                           $"삭제 {_allDiffs.Count(d => d.Kind == DiffKind.Removed)}  " +
                           $"변경 {_allDiffs.Count(d => d.Kind == DiffKind.Modified)}";
    }

    private void BuildFullScript()
    {
        // Each diff with a non-empty script becomes a block. For ObjectType "TABLE", ObjectName
        // "EMP" and Kind Added, the header is "-- TABLE: EMP (Added)", followed by the script on
        // the next line.
        var sb = new List<string>();
        foreach (var d in _allDiffs)
        {
            if (string.IsNullOrEmpty(d.AlterScript)) continue;
            sb.Add($"-- {d.ObjectType}: {d.ObjectName} ({d.Kind})\n{d.AlterScript}");
        }
        // Blocks are joined with a blank line between them, using \n line endings.
        ScriptBox.Text = string.Join("\n\n", sb);
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

    private void DiffGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A row without a script leaves the box unchanged. Once a row is shown, the combined
        // script comes back only after another Compare.
        if (DiffGrid.SelectedItem is not DiffRow row) return;
        var alter = row.Item.AlterScript;
        if (!string.IsNullOrEmpty(alter))
            ScriptBox.Text = $"-- {row.Item.ObjectType}: {row.Item.ObjectName}\n{alter}";
    }

    private void CopyScript_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(ScriptBox.Text))
            System.Windows.Clipboard.SetText(ScriptBox.Text);
    }

    private void SaveScript_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "SQL 파일 (*.sql)|*.sql|모든 파일|*.*",
            FileName = "schema_drift.sql",
        };
        if (dlg.ShowDialog() == true)
            File.WriteAllText(dlg.FileName, ScriptBox.Text, Encoding.UTF8);
    }
}

/// <summary>DataGrid용 표시 행.</summary>
public class DiffRow
{
    public DiffRow(SchemaDiffItem item)
    {
        Item = item;
        ObjectType = item.ObjectType;
        ObjectName = item.ObjectName;
        Kind = item.Kind;
        // Any kind value other than the three listed gets the fallback label.
        KindLabel = item.Kind switch
        {
            DiffKind.Added    => "추가됨",
            DiffKind.Removed  => "삭제됨",
            DiffKind.Modified => "변경됨",
            _                 => "동일",
        };
    }

    public SchemaDiffItem Item { get; }
    public string ObjectType { get; }
    public string ObjectName { get; }
    public DiffKind Kind { get; }
    public string KindLabel { get; }
}
