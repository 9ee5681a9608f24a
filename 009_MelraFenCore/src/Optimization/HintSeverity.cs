/*
 * Three ascending severity levels for optimization hints, Info being lowest.
 */
namespace MelraFen.Core.Optimization
{
    public enum HintSeverity
    {
        Info,
        Warning,
        Critical
    }
}
