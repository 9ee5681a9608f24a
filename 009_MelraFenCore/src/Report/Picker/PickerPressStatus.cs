namespace MelraFen.Core.Report.Picker
{
    /// <summary>
    /// 아래로/위로의 판정. Unknown·NotCheckable는 상태 변경 유추 금지.
    /// </summary>
    public enum PickerPressStatus
    {
        /// <summary>
        /// Unknown is 0. Nothing may be assumed about state changes from an unset status.
        /// </summary>
        Unknown = 0,
        /// <summary>상태를 실제로 바꿨다.</summary>
        Changed,
        /// <summary>바꿀 점이 없다.</summary>
        NoChange,
        /// <summary>이용자 확인이 남아 있다(아래로 이동 범위 확인).</summary>
        NeedsConfirmation,
        /// <summary>비교 불가 항목은 누르기 대상이 아니다.</summary>
        NotCheckable,
    }
}
