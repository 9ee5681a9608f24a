namespace MelraFen.Core.Report.Picker
{
    /// <summary>검색 시작 판정.</summary>
    public enum PickerSearchStatus
    {
        /// <summary>
        /// Unknown is 0, so a search that was never started is never read as Applied.
        /// </summary>
        Unknown = 0,
        Applied,
        /// <summary>한 글자 이하 — 조회로 보내지 않음.</summary>
        TooShort,
        /// <summary>
        /// Failed means the query errored. That is different from being stopped or superseded.
        /// </summary>
        Failed,
        /// <summary>작업 시간 한도 초과·중지 신호.</summary>
        Stopped,
        /// <summary>새 검색이 기존 조회를 대체함 — 부분 결과를 내지 않고 조용히 포기.</summary>
        Superseded,
    }
}
