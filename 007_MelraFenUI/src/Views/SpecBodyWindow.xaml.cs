/*
 * Loads a package's spec and body source for one owner and lists the items the service finds in
 * them. Selecting an item scrolls both text boxes to that item's lines. The loaded pair is kept in
 * a field between the load and later selections.
 */
using System;
using System.Linq;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class SpecBodyWindow : Window
{
    private readonly ISpecBodyService _svc;
    private readonly IOracleSession _session;
    private SpecBodyPair? _pair;

    public SpecBodyWindow(ISpecBodyService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        var package = PackageBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(package))
        {
            StatusText.Text = "스키마와 패키지명을 입력하세요."; return;
        }
        StatusText.Text = "로드 중...";
        try
        {
            _pair = await _svc.LoadAsync(owner, package, _session);
            SpecBox.Text = _pair.SpecSource;
            BodyBox.Text = _pair.BodySource;
            ItemList.ItemsSource = _pair.Items;
            StatusText.Text = $"{_pair.Items.Count}개 항목";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void Item_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ItemList.SelectedItem is not SpecItem item) return;
        ScrollToLine(SpecBox, item.SpecLine);
        // Items with no body line move only the spec box.
        if (item.BodyLine.HasValue) ScrollToLine(BodyBox, item.BodyLine.Value);
    }

    private static void ScrollToLine(System.Windows.Controls.TextBox box, int line)
    {
        // Lines are 1-based; zero or negative means no position.
        if (line <= 0) return;
        int pos = box.Text.Split('\n').Take(line - 1).Sum(l => l.Length + 1);
        box.CaretIndex = Math.Min(pos, box.Text.Length);
        box.ScrollToLine(line - 1);
    }
}
