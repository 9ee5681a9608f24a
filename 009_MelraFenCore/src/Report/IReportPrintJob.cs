using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Core.Report
{
    /// <summary>인쇄 본체 호출 자리. 구현체는 UI가 소유하므로 이 포트는 UI의 형을 참조하지 않는다.</summary>
    public interface IReportPrintJob
    {
        /// <summary>
        /// The job takes the choice made in the dialog. It runs after Ask, not on its own.
        /// </summary>
        Task<ReportPrintResult> PrintAsync(ReportPrintChoice choice, CancellationToken ct);
    }
}
