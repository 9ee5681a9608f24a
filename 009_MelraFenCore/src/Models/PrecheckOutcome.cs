namespace MelraFen.Core.Models
{
    /// <summary>
    /// 사전 점검 판정.
    /// Unknown은 Blocked가 아니고 확인된 것도 아니다. 점검 자체가 실패한 경우
    /// 실행할지는 이용자가 결정한다.
    /// </summary>
    public enum PrecheckOutcome
    {
        /// <summary>
        /// Unknown means the precheck itself failed. The user decides whether to go ahead.
        /// </summary>
        Clear,
        Blocked,
        Unknown
    }
}
