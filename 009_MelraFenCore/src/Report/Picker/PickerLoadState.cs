namespace MelraFen.Core.Report.Picker
{
    /// <summary>
    /// 스키마 노드의 적재 상태.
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

    /// <summary>적재 상태 판정 도우미.</summary>
    public static class PickerLoadStateExtensions
    {
        /// <summary>
        /// 목록을 끝까지 받아 알고 있는 상태인지 — <c>Loaded</c> 와 0건으로 끝난 <c>Empty</c> 만 그렇다.
        /// 받는 중·실패·중지·미조회는 모른다.
        /// </summary>
        public static bool IsKnown(this PickerLoadState state) =>
            state is PickerLoadState.Loaded or PickerLoadState.Empty;
    }
}
