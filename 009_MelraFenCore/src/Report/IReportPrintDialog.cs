namespace MelraFen.Core.Report
{
    /// <summary>인쇄 대화상자 호출 자리. 구현체는 UI가 소유하므로 이 포트는 UI의 형을 참조하지 않는다.</summary>
    public interface IReportPrintDialog
    {
        /// <summary>
        /// The choice carries what the user picked, including a cancel.
        /// </summary>
        ReportPrintChoice Ask();
    }
}
