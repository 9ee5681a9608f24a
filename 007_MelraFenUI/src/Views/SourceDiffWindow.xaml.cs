/*
 * Compares the source of one named database object between two schemas. The result is shown line
 * by line in a grid, with the added and removed line counts in the status bar.
 */
using System;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

public partial class SourceDiffWindow : Window
{
    private readonly ISourceDiffService _svc;
    private readonly IOracleSession _session;

    public SourceDiffWindow(ISourceDiffService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        // Name and owners are upper-cased, matching how Oracle stores unquoted identifiers.
        var name = ObjectNameBox.Text.Trim().ToUpper();
        // With no type picked, or an item without content, the comparison uses PACKAGE.
        var type = (TypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "PACKAGE";
        var srcOwner = SrcOwnerBox.Text.Trim().ToUpper();
        var tgtOwner = TgtOwnerBox.Text.Trim().ToUpper();

        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(srcOwner) || string.IsNullOrEmpty(tgtOwner))
        {
            StatusText.Text = "모든 필드를 입력하세요."; return;
        }

        StatusText.Text = "비교 중...";
        try
        {
            var result = await _svc.CompareObjectAsync(name, type, srcOwner, tgtOwner, _session);
            DiffGrid.ItemsSource = result.Lines;
            // For example, 3 added and 1 removed line read as +3 -1.
            StatusText.Text = result.HasDifferences
                ? $"차이 발견: +{result.AddedLines} -{result.RemovedLines}"
                : "동일합니다.";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }
}
