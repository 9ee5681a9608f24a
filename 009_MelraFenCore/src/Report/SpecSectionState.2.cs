namespace MelraFen.Core.Report
{
    /// <summary>
    /// 명세서 절의 상태. 잃은 자료·조회 권한 없음·기능 없음을 서로 구분한다.
    /// </summary>
    public enum SpecSectionState
    {
        /// <summary>
        /// NotCollected is the state before anything runs. NotPermitted, NotSupported and
        /// NotImplemented explain why a section has no data, while Empty means the query worked and
        /// found nothing.
        /// </summary>
        NotCollected,
        Ok,
        Empty,
        NotPermitted,
        NotSupported,
        NotImplemented,
        Failed,
        Unknown
    }
}
