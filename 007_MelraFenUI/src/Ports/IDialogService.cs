/*
 * Modal dialog port with info and error messages and a yes/no confirmation returning a bool.
 */
namespace MelraFen.UI.Ports;

/// <summary>
/// MessageBox-based modal dialog.
/// </summary>
public interface IDialogService
{
    void ShowInfo(string message, string? caption = null);
    void ShowError(string message, string? caption = null);
    bool Confirm(string message, string? caption = null);
}
