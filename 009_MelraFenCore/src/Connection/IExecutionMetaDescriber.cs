namespace MelraFen.Core.Connection {
    /// <summary>
    /// 직전 실행의 메타(ExecutionMeta).
    /// 결과 셸과 무관하게 갖춘 형태로 정의해 둔다.
    /// </summary>
    public interface IExecutionMetaDescriber
    {
        /// <summary>
        /// This holds the meta of the most recent execution only. Each new run replaces it.
        /// </summary>
        ExecutionMeta LastExecutionMeta { get; }
    }
}
