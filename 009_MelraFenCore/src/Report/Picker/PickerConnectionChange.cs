namespace MelraFen.Core.Report.Picker
{
    /// <summary>
    /// 접속 변경 통지.
    /// </summary>
    public enum PickerConnectionChange
    {
        /// <summary>
        /// Unknown is 0, so a notice that was never set is not read as a real change.
        /// </summary>
        Unknown = 0,
        SameConnection,
        DifferentConnection,
        Disconnected,
    }
}
