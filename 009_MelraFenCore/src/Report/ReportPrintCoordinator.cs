/*
 * Runs a print through a dialog and a job and turns each ending into a ReportPrintResult. RunAsync
 * asks the dialog for a choice, and a null choice means cancelled. Otherwise the job prints that
 * choice. A null job result becomes Failed, cancellation becomes Cancelled, and any other
 * exception becomes Failed with its message.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Core.Report;

public sealed record ReportPrintResult(ReportPrintOutcome Outcome, string? Reason)
{
    public static ReportPrintResult Cancelled { get; } =
        new(ReportPrintOutcome.Cancelled, null);

    public static ReportPrintResult Succeeded { get; } =
        new(ReportPrintOutcome.Succeeded, null);

    public static ReportPrintResult Failed(string reason) =>
        new(ReportPrintOutcome.Failed, reason);
}

/// <summary>PageRanges is null for all pages, else a range such as "2-5".</summary>
public sealed record ReportPrintChoice(string PrinterName, int Copies, string? PageRanges = null);

public static class ReportPrintCoordinator
{
    public static async Task<ReportPrintResult> RunAsync(
        IReportPrintDialog dialog,
        IReportPrintJob job,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(job);

        // Ask runs before the try block, so an exception from the dialog reaches the caller
        // instead of becoming Failed.
        var choice = dialog.Ask();
        if (choice is null)
            return ReportPrintResult.Cancelled;

        try
        {
            return await job.PrintAsync(choice, ct).ConfigureAwait(false)
                   ?? ReportPrintResult.Failed("인쇄 일이 결과를 돌려주지 않았습니다.");
        }
        catch (OperationCanceledException)
        {
            return ReportPrintResult.Cancelled;
        }
        catch (Exception ex)
        {
            return ReportPrintResult.Failed(ex.Message);
        }
    }
}
