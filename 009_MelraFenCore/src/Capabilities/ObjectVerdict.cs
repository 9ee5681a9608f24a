namespace MelraFen.Core.Capabilities
{
    /// <summary>대상 판정(설계 문서 §6.4.4). Indeterminate는 기능 부족 단정 금지.</summary>
    public enum ObjectVerdict
    {
        Present,
        Absent,
        /// <summary>
        /// Indeterminate means the check could not decide. It must not be reported as the object
        /// being absent.
        /// </summary>
        Indeterminate,
        Defect,
        NeedsProbe,
    }
}
