/*
 * File open and save pickers that return a chosen path, or null when none is chosen.
 */
namespace MelraFen.UI.Ports;

/// <summary>File open/save dialogs.</summary>
public interface IFileDialogService
{
    string? PickOpenPath(string? filter = null, string? title = null);
    string? PickSavePath(string? filter = null, string? title = null, string? defaultFileName = null);
}
