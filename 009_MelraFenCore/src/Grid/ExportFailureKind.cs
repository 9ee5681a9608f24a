namespace MelraFen.Core.Grid
{
    /// <summary>내보내기 실패 종류.</summary>
    public enum ExportFailureKind
    {
        /// <summary>권한 없음.</summary>
        Denied,
        /// <summary>디스크가 가득 참·IO 오류.</summary>
        PathProblem,
        /// <summary>출력 파일 사용 중.</summary>
        Locked,
        /// <summary>
        /// Unknown covers failures that do not match Denied, PathProblem or Locked.
        /// </summary>
        Unknown,
    }
}
