/*
 * Looks up one object by owner and name through the dependency service and shows its dependency
 * tree in two tree views: what it depends on and what uses it. The result is wrapped in a view
 * model that recursively copies both directions into observable collections for binding.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class DependTreeWindow : Window
{
    private readonly IDependTreeService _svc;
    private readonly IOracleSession _session;

    public DependTreeWindow(IDependTreeService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim();
        var name = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Owner와 Name을 입력하세요.";
            return;
        }
        StatusText.Text = "조회 중...";
        // Both trees are cleared before the query, so a failed lookup leaves them empty instead of
        // showing the previous result.
        DependsOnTree.ItemsSource = null;
        UsedByTree.ItemsSource = null;
        try
        {
            var root = await _svc.GetDependenciesAsync(owner, name, _session);
            var vm = new DependNodeViewModel(root);
            DependsOnTree.ItemsSource = vm.DependsOn;
            UsedByTree.ItemsSource = vm.UsedBy;
            // The counts cover only the root's direct children, not every node below them.
            StatusText.Text = $"DependsOn: {vm.DependsOn.Count}건 / UsedBy: {vm.UsedBy.Count}건";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }
}

/// <summary>TreeView 바인딩용 VM.</summary>
public class DependNodeViewModel
{
    public string Owner { get; }
    public string Name { get; }
    public string Type { get; }
    public string DisplayName => $"{Owner}.{Name} ({Type})";
    public ObservableCollection<DependNodeViewModel> DependsOn { get; }
    public ObservableCollection<DependNodeViewModel> UsedBy { get; }

    /// <summary>
    /// Each child is wrapped by this same constructor, so the whole tree below the node is copied,
    /// to the same depth as the source tree.
    /// </summary>
    public DependNodeViewModel(DependNode node)
    {
        Owner = node.Owner;
        Name = node.Name;
        Type = node.Type;
        DependsOn = new(node.DependsOn.Select(n => new DependNodeViewModel(n)));
        UsedBy = new(node.UsedBy.Select(n => new DependNodeViewModel(n)));
    }
}
