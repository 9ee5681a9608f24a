namespace MelraFen.Core.Report
{
    /// <summary>인쇄 호출 판정. UI 없이 판정 함수를 시험할 수 있도록 코어에 둔다.</summary>
    public enum ReportPrintOutcome
    {
        /// <summary>
        /// Cancelled is kept apart from Failed, so backing out is not reported as an error.
        /// </summary>
        Cancelled,
        Succeeded,
        Failed
    }
}
