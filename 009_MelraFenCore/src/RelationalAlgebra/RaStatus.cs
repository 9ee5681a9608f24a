namespace MelraFen.Core.RelationalAlgebra
{
    /// <summary>
    /// 재작성 결과. Unsupported의 근거는 구문 밖 표현을 만났다는 사실이지 원안의 의미 차이가 아니다.
    /// Failed는 깊이 상한 초과 등 판단을 끝까지 못한 경우다.
    /// </summary>
    public enum RaStatus
    {
        Minimized,
        AlreadyMinimal,
        /// <summary>
        /// Unsupported means some syntax lay outside the parser's coverage. It does not mean the
        /// rewrite changed the meaning.
        /// </summary>
        Unsupported,
        Failed
    }
}
