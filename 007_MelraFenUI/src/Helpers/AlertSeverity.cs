/*
 * Alert levels with underlying values 0 Warning, 1 Error, 2 Fatal.
 */
namespace MelraFen.UI.Helpers;

public enum AlertSeverity
{
    Warning,
    Error,
    Fatal
}
