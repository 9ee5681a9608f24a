/*
 * Command palette window: on load it lists every command from the hub service and focuses the
 * search box, and each keystroke replaces the list with search results and selects the first one.
 * Enter, double-click or Escape ends the session, and the chosen command's Id goes to the caller's
 * callback. The window also closes itself when it loses activation. A closing flag makes Close run
 * at most once, and it stops a command from running after closing has begun.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class CommandHubWindow : Window
{
    private readonly ICommandHubService _svc;
    private readonly Action<string> _onCommandSelected;
    private bool _closing;

    public CommandHubWindow(ICommandHubService svc, Action<string> onCommandSelected)
    {
        InitializeComponent();
        _svc = svc;
        _onCommandSelected = onCommandSelected;

        Loaded += (_, _) =>
        {
            CommandList.ItemsSource = _svc.GetCommands();
            SearchBox.Focus();
        };
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        CommandList.ItemsSource = _svc.Search(SearchBox.Text);
        // Preselecting the first match lets Enter run it straight from the search box without
        // moving focus.
        if (CommandList.Items.Count > 0) CommandList.SelectedIndex = 0;
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            CommandList.Focus();
            if (CommandList.Items.Count > 0) CommandList.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            ExecuteSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseOnce();
            e.Handled = true;
        }
    }

    private void CommandList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ExecuteSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseOnce();
            e.Handled = true;
        }
    }

    private void CommandList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => ExecuteSelected();

    /// <summary>팔레트가 비활성화되면 닫는다.
    /// (명령 실행은 선택으로만 — 포커스 변경으로 실행하지 않는다.)</summary>
    private void Window_Deactivated(object sender, EventArgs e) => CloseOnce();

    /// <summary>닫히는 도중 Deactivated 가 다시 발화해도 한 번만 닫히도록 가드한다.</summary>
    private void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    private void ExecuteSelected()
    {
        // Once closing has started, for example through Deactivated, a late Enter or double-click
        // runs nothing.
        if (_closing) return;
        if (CommandList.SelectedItem is AppCommand cmd)
            _onCommandSelected(cmd.Id);
        CloseOnce();
    }
}
