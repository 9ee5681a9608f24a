namespace MelraFen.Core.Report.Picker
{
    /// <summary>필터 적용을 거절한 이유.</summary>
    public enum PickerFilterRejectReason
    {
        None = 0,
        /// <summary>
        /// Filters are rejected for reasons such as removing the last kind, targeting a
        /// non-category node, or leaving nothing selected.
        /// </summary>
        LastKind,
        NotACategory,
        EmptySet,
    }
}
