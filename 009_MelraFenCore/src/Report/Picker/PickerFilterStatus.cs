/*
 * Result of a filter request; Unknown is the zero default.
 */
namespace MelraFen.Core.Report.Picker
{
    /// <summary>필터 적용 판정.</summary>
    public enum PickerFilterStatus
    {
        Unknown = 0,
        Applied,
        NoChange,
        Rejected,
    }
}
