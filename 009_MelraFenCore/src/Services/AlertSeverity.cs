/*
 * Alert levels ascending from OK to Critical; OK is the default.
 */
namespace MelraFen.Core.Services
{
    public enum AlertSeverity
    {
        OK,
        Warning,
        Critical
    }
}
