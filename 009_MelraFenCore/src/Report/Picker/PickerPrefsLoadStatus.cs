namespace MelraFen.Core.Report.Picker
{
    /// <summary>환경설정 불러오기 판정.</summary>
    public enum PickerPrefsLoadStatus
    {
        /// <summary>
        /// Unknown is 0. A status that was never set is neither loaded nor missing.
        /// </summary>
        Unknown = 0,
        /// <summary>불러왔다.</summary>
        Loaded,
        /// <summary>보관 파일이 없다(정상 — 오류로 세지 않는다).</summary>
        NoFile,
        /// <summary>보관이 손상됐다 — 구축 성공을 과장하지 않고, 다른 환경설정·기본값을 흔들지도 않는다.</summary>
        Corrupt,
    }
}
