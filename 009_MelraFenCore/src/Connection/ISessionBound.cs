namespace MelraFen.Core.Connection {
    /// <summary>세션 결합 소비자 표식(FR42).</summary>
    public interface ISessionBound
    {
        /// <summary>현재 묶인 세션 id.</summary>
        System.Guid BoundSessionId { get; }
        /// <summary>새 세션으로 재묶기(생성/적재/재결합의 공통 절차).</summary>
        void RebindSession(IOracleSession session);
    }
}
