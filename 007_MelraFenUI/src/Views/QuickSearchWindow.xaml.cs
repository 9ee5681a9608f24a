using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelraFen.Core.Models;

namespace MelraFen.UI.Views;

/// <summary>빠른 검색 목록의 한 줄 — 오브젝트 트리의 오브젝트 노드 하나.</summary>
public class QuickObject
{
    public string Name { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    /// <summary>Segoe MDL2 Assets 글리프 (트리 노드와 같은 아이콘).</summary>
    public string Icon { get; set; } = string.Empty;
    public OracleObjectType ObjectType { get; set; }
    public string Owner { get; set; } = string.Empty;
}

/// <summary>빠른 오브젝트 검색 DLG (MODAL) — 이름으로 걸러 하나를 고르면 SelectedObject 로 돌려준다.</summary>
public partial class QuickSearchWindow : Window
{
    private readonly IReadOnlyList<QuickObject> _all;

    /// <summary>Set only when the dialog closes with true.</summary>
    public QuickObject? SelectedObject { get; private set; }

    public QuickSearchWindow(IReadOnlyList<QuickObject> items)
    {
        InitializeComponent();
        _all = items;
        Loaded += (_, _) =>
        {
            ApplyFilter();
            SearchBox.Focus();
        };
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => ApplyFilter();

    /// <summary>
    /// Names are matched case-insensitively anywhere in the name; names that start with the text
    /// come first.
    /// </summary>
    private void ApplyFilter()
    {
        var kw = SearchBox.Text.Trim();
        var list = string.IsNullOrEmpty(kw)
            ? _all.ToList()
            : _all.Where(o => o.Name.Contains(kw, StringComparison.OrdinalIgnoreCase))
                  .OrderBy(o => o.Name.StartsWith(kw, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                  .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                  .ToList();
        ResultList.ItemsSource = list;
        // Preselecting the first match lets Enter pick it straight from the search box.
        if (list.Count > 0) ResultList.SelectedIndex = 0;
        StatusText.Text = $"{list.Count}개 / 전체 {_all.Count}개";
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            ResultList.Focus();
            if (ResultList.Items.Count > 0) ResultList.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            AcceptSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void ResultList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AcceptSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => AcceptSelected();

    /// <summary>With nothing selected the dialog stays open.</summary>
    private void AcceptSelected()
    {
        if (ResultList.SelectedItem is not QuickObject obj) return;
        SelectedObject = obj;
        DialogResult = true;
    }
}
