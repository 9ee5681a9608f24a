namespace MelraFen.Core.Connection {
    /// <summary>
    /// 라이프사이클 닫기 결과.
    /// 정밀 분류가 아니라 '이미 없음'만 담는다.
    /// </summary>
    public enum CloseOutcome {
        Closed,
        /// <summary>
        /// NotFound means the session was already gone. The caller may treat this as a harmless
        /// close.
        /// </summary>
        NotFound,
    }
}
