namespace MelraFen.Core.Capabilities
{
    /// <summary>대상 판정. Indeterminate는 기능 부족 단정 금지.</summary>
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
        /// <summary>조회가 권한 때문에 거부됐다. 없음이 아니라 판정 불능으로 다룬다.</summary>
        Denied,
    }
}
