using System.Text;
using MelraFen.Core.Tuning;
using MelraFen.UI.Themes;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// SQL 토너먼트 결과 보고서 텍스트: 기준(Before)과 대안(After)의 지표 표와 런별 응답시간 표.
/// </summary>
internal static class SqlTournamentReport
{
    internal static string FormatTournament(SqlTournamentResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var sb = new StringBuilder();
        var metric = L.T("Report_SqlTournament_Col_Metric", "지표");
        var before = L.T("Report_SqlTournament_Col_Before", "기준(Before)");
        var after = L.T("Report_SqlTournament_Col_After", "대안(After)");

        // The label column is 22 wide and each value cell 18, so 22 + 18 + 18 = 58, the rule width
        // on the next line.
        sb.AppendLine($"{metric.PadRight(22)}{PadCell(before)}{PadCell(after)}");
        sb.AppendLine(new string('─', 58));
        // Verdict and improvement rows fill only the Before column; the appended empty string
        // leaves After blank.
        sb.AppendLine(
            $"{L.T("Report_SqlTournament_Row_Verdict", "검증 결과(Verdict)").PadRight(22)}{PadCell(r.Verification.Verdict)}{string.Empty}");
        sb.AppendLine(
            $"{L.T("Report_SqlTournament_Row_RowCount", "행 수").PadRight(22)}{PadCell(r.Verification.Baseline.RowCount)}{PadCell(r.Verification.Candidate.RowCount)}");
        // A dead candidate has no measured median, so a dash stands in for its number.
        sb.AppendLine(
            $"{L.T("Report_SqlTournament_Row_MedianMs", "응답시간 중앙값(ms)").PadRight(22)}{PadCell(r.BaselineMedianMs)}{PadCell(r.CandidateAlive ? r.CandidateMedianMs.ToString() : "—")}");
        var pct = r.ImprovementPct.HasValue
            ? $"{r.ImprovementPct.Value:F1}%"
            : L.T("Report_SqlTournament_Unknown", "모름");
        sb.AppendLine(
            $"{L.T("Report_SqlTournament_Row_ImprovementPct", "개선율").PadRight(22)}{PadCell(pct)}{string.Empty}");
        if (!r.CandidateAlive)
        {
            sb.AppendLine();
            sb.AppendLine(L.T("Report_SqlTournament_CandidateFailedNote", "※ 대안(after) SQL이 검증 단계에서 실패해 측정(계측)을 건너뛰었어요."));
            sb.AppendLine(L.F("Report_SqlTournament_ReasonLine", "   사유: {0}", r.CandidateFailureReason ?? L.T("Status_SqlTournament_NoReason", "사유 없음")));
        }

        // 런별 응답시간 (현재 언어)
        var timedOut = L.T("Status_SqlTournament_TimedOut", "시간초과");
        sb.AppendLine();
        sb.AppendLine(L.T("Report_SqlTournament_RoundsHeader", "── 런별 응답시간(ms) ──"));
        sb.AppendLine($"{L.T("Win_SqlTournament_Col_Round", "라운드").PadRight(10)}{PadCell(before)}{PadCell(after)}");
        // The two sides may have different round counts; the longer side sets the rows, and the
        // shorter side shows a dash where it has no round.
        var roundCount = Math.Max(r.BaselineRounds.Count, r.CandidateRounds.Count);
        for (var i = 0; i < roundCount; i++)
        {
            var b = i < r.BaselineRounds.Count ? r.BaselineRounds[i] : null;
            var c = i < r.CandidateRounds.Count ? r.CandidateRounds[i] : null;
            // A timed-out round prints the localized label instead of its elapsed value.
            var bMs = b is null ? "—" : b.TimedOut ? timedOut : b.ElapsedMs.ToString();
            var cMs = c is null ? "—" : c.TimedOut ? timedOut : c.ElapsedMs.ToString();
            sb.AppendLine($"{(i + 1).ToString().PadRight(10)}{PadCell(bMs)}{PadCell(cMs)}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null becomes a dash. PadRight never cuts text, so a value longer than 18 characters pushes
    /// the next column right.
    /// </summary>
    internal static string PadCell(object? v)
        => (v?.ToString() ?? "—").PadRight(18);
}
