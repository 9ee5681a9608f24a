namespace MelraFen.Core.Report.Picker
{
    /// <summary>
    /// 스키마 노드의 적재 상태(문서 10.15.4).
    /// NotLoaded·Loading은 상태 입력으로 가짐 — 단계 판정만으로 Empty를 유추하지 않는다.
    /// </summary>
    public enum PickerLoadState
    {
        /// <summary>
        /// NotLoaded is 0, so a new node starts as not loaded, never as Empty.
        /// </summary>
        NotLoaded = 0,
        Loading,
        Loaded,
        Empty,
        Failed,
        /// <summary>
        /// Stopped means the load was halted before it finished. It is different from Failed.
        /// </summary>
        Stopped,
    }
}
