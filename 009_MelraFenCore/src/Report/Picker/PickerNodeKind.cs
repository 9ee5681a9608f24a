/*
 * Picker tree node kinds; AllRow has value zero, so an uninitialized kind reads as AllRow.
 */
namespace MelraFen.Core.Report.Picker
{
    /// <summary>
    /// 노드 종류.
    /// </summary>
    public enum PickerNodeKind
    {
        AllRow = 0,
        Schema,
        PublicSchema,
        SystemGroup,
        InvisibleGroup,
        InvisibleSchema,
        Category,
        Object,
    }
}
