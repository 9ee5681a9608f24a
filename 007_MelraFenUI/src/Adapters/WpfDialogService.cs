/*
 * Shows WPF message boxes for info, errors and yes/no confirmation. When an owner window was
 * given, each box is parented to it; otherwise it is shown without an owner. A null caption
 * becomes an empty string.
 */
using MelraFen.UI.Ports;

using System.Windows;

namespace MelraFen.UI.Adapters;

/// <summary>
/// MessageBox via Window.
/// </summary>
public sealed class WpfDialogService : IDialogService
{
    private readonly Window? _owner;

    public WpfDialogService(Window? owner = null)
    {
        _owner = owner;
    }

    public void ShowInfo(string message, string? caption = null) =>
        Show(message, caption, MessageBoxImage.Information);

    public void ShowError(string message, string? caption = null) =>
        Show(message, caption, MessageBoxImage.Error);

    public bool Confirm(string message, string? caption = null)
    {
        var result = _owner is null
            ? MessageBox.Show(message, caption ?? string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(_owner, message, caption ?? string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any result other than Yes returns false.
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Shared by ShowInfo and ShowError, which differ only in the icon passed; the box offers a
    /// single OK button.
    /// </summary>
    private void Show(string message, string? caption, MessageBoxImage icon)
    {
        if (_owner is null)
        {
            MessageBox.Show(message, caption ?? string.Empty, MessageBoxButton.OK, icon);
            return;
        }

        MessageBox.Show(_owner, message, caption ?? string.Empty, MessageBoxButton.OK, icon);
    }
}
