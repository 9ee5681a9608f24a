/*
 * Wraps the Win32 open and save file dialogs, returning the chosen file name or null when the user
 * cancels. Filter, title and default file name are set only when non-empty, so null or empty
 * arguments keep the dialog's own defaults.
 */
using MelraFen.UI.Ports;
using Microsoft.Win32;

namespace MelraFen.UI.Adapters;

public sealed class WpfFileDialogService : IFileDialogService
{
    public string? PickOpenPath(string? filter = null, string? title = null)
    {
        var dialog = new OpenFileDialog();
        if (!string.IsNullOrEmpty(filter))
        {
            dialog.Filter = filter;
        }

        if (!string.IsNullOrEmpty(title))
        {
            dialog.Title = title;
        }

        // ShowDialog returns a nullable bool, and only true means a file was chosen.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickSavePath(string? filter = null, string? title = null, string? defaultFileName = null)
    {
        var dialog = new SaveFileDialog();
        if (!string.IsNullOrEmpty(filter))
        {
            dialog.Filter = filter;
        }

        if (!string.IsNullOrEmpty(title))
        {
            dialog.Title = title;
        }

        if (!string.IsNullOrEmpty(defaultFileName))
        {
            dialog.FileName = defaultFileName;
        }

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
