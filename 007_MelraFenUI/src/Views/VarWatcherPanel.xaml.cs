/*
 * Shows a variable snapshot in a grid and raises CodeInjected with the names typed by the user.
 * Initialize must be called first; until then the button does nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>VarWatcher — PL/SQL 변수 감시 패널</summary>
public partial class VarWatcherPanel : UserControl
{
    private IVarWatcherService? _svc;

    /// <summary>감시할 변수 이름 목록(쉼표 구분) 전달 이벤트</summary>
    public event Action<string>? CodeInjected;

    public VarWatcherPanel()
    {
        InitializeComponent();
    }

    public void Initialize(IVarWatcherService svc)
    {
        _svc = svc;
    }

    public void UpdateSnapshot(VarSnapshot snapshot)
    {
        VarGrid.ItemsSource = snapshot.Variables;
    }

    private void Inject_Click(object sender, RoutedEventArgs e)
    {
        if (_svc is null) return;
        // " a, ,b " splits, trims and drops blanks, and then joins to "a,b".
        var varNames = VarNamesBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Trim())
            .Where(v => !string.IsNullOrEmpty(v))
            .ToList();
        CodeInjected?.Invoke(string.Join(",", varNames));
    }
}
