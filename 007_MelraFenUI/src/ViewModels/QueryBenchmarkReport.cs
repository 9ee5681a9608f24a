/*
 * Turns a benchmark comparison of an original and an improved SQL run into a plain-text report
 * with fixed-width columns. FormatComparison writes the header, the run, time and row rows, and
 * paired statistic deltas, then hands each run to AppendWaits and AppendPlan. Every value cell
 * passes through String so that the columns line up. All labels come from L.T or L.F with a Korean
 * fallback text.
 */
using System.Linq;
using System.Text;
using MelraFen.Core.Optimization;

namespace MelraFen.UI.ViewModels
{
    /// <summary>벤치 비교(SqlBenchmarkComparison)를 글로 푼다.</summary>
    internal static class QueryBenchmarkReport
    {
        /// <summary>
        /// The label column is padded to 22 characters and each value cell to 18, so each row reads
        /// as metric, original, improved.
        /// </summary>
        internal static string FormatComparison(SqlBenchmarkComparison c)
        {
            StringBuilder sb = new StringBuilder();
            string unknown = MelraFen.UI.Themes.L.T("Win_Query_Bench_Unknown", "모름");
            sb.AppendLine(MelraFen.UI.Themes.L.T("Win_Query_Bench_Col_Metric", "지표").PadRight(22)
                + String(MelraFen.UI.Themes.L.T("Win_Query_Bench_Col_Original", "원본")) + String(MelraFen.UI.Themes.L.T("Win_Query_Bench_Col_Improved", "개선")));
            sb.AppendLine(new string('─', 58));
            sb.AppendLine(MelraFen.UI.Themes.L.T("Win_Query_Bench_Row_Run", "실행").PadRight(22) + String(RunState(c.Original)) + String(RunState(c.Improved)));
            // A run that was not executed shows a dash instead of its elapsed time or row count,
            // since those numbers carry no meaning without a run.
            sb.AppendLine(MelraFen.UI.Themes.L.T("Win_Query_Bench_Row_ElapsedMs", "실행시간(ms)").PadRight(22) + String(c.Original.Executed ? (object)c.Original.ElapsedMs : "—") + String(c.Improved.Executed ? (object)c.Improved.ElapsedMs : "—"));
            sb.AppendLine(MelraFen.UI.Themes.L.T("Win_Query_Bench_Row_RowCount", "행 수").PadRight(22) + String(c.Original.Executed ? (object)c.Original.RowCount : "—") + String(c.Improved.Executed ? (object)c.Improved.RowCount : "—"));
            // 같은 이름의 통계끼리 Δ를 쌍으로.
            foreach (string name in c.Original.Stats.Select(s => s.Name).Union(c.Improved.Stats.Select(s => s.Name)).Distinct())
            {
                // A statistic that exists in only one run has a null delta on the other side, so
                // that cell prints the unknown text.
                long? o = c.Original.Stats.FirstOrDefault(s => s.Name == name)?.Delta;
                long? n = c.Improved.Stats.FirstOrDefault(s => s.Name == name)?.Delta;
                sb.AppendLine(("Δ " + name).PadRight(22) + String(o?.ToString() ?? unknown) + String(n?.ToString() ?? unknown));
            }
            if (c.Original.StatsNote != null) sb.AppendLine(MelraFen.UI.Themes.L.F("Win_Query_Bench_StatsNoteOriginal", "· 원본 통계: {0}", c.Original.StatsNote));
            if (c.Improved.StatsNote != null) sb.AppendLine(MelraFen.UI.Themes.L.F("Win_Query_Bench_StatsNoteImproved", "· 개선 통계: {0}", c.Improved.StatsNote));

            AppendWaits(sb, MelraFen.UI.Themes.L.T("Win_Query_Bench_WaitsOriginal", "원본 대기/경합"), c.Original);
            AppendWaits(sb, MelraFen.UI.Themes.L.T("Win_Query_Bench_WaitsImproved", "개선 대기/경합"), c.Improved);

            // The delta is original minus improved, so 120 ms against 80 ms gives 40, which is
            // reported as faster.
            if (c.ElapsedDelta is long d)
                sb.AppendLine("\n" + MelraFen.UI.Themes.L.F("Win_Query_Bench_ElapsedDelta", "실행시간 개선분(원본-개선): {0} ms  ({1})", d, d > 0 ? MelraFen.UI.Themes.L.T("Win_Query_Bench_Verdict_Faster", "개선이 더 빠름") : d < 0 ? MelraFen.UI.Themes.L.T("Win_Query_Bench_Verdict_Slower", "개선이 더 느림") : MelraFen.UI.Themes.L.T("Win_Query_Bench_Verdict_Same", "동일")));
            sb.AppendLine("\n" + MelraFen.UI.Themes.L.T("Win_Query_Bench_Caveat", "※ 1회 측정이라 캐시 영향이 있을 수 있어요. 대기/경합은 이 순간의 상대 비교예요."));
            AppendPlan(sb, MelraFen.UI.Themes.L.T("Win_Query_Bench_PlanOriginal", "원본 실행계획"), c.Original.PlanText);
            AppendPlan(sb, MelraFen.UI.Themes.L.T("Win_Query_Bench_PlanImproved", "개선 실행계획"), c.Improved.PlanText);
            return sb.ToString();
        }

        /// <summary>
        /// Not executed maps to blocked, whatever the success flag says. An executed run maps to ok
        /// or error by Succeeded.
        /// </summary>
        private static string RunState(SqlBenchmarkRun r) =>
            r.Executed ? (r.Succeeded ? MelraFen.UI.Themes.L.T("Win_Query_Bench_State_Ok", "성공") : MelraFen.UI.Themes.L.T("Win_Query_Bench_State_Error", "오류")) : MelraFen.UI.Themes.L.T("Win_Query_Bench_State_Blocked", "차단됨");

        private static void AppendWaits(StringBuilder sb, string title, SqlBenchmarkRun r)
        {
            // A note replaces the wait list entirely. An empty list is reported as no change
            // rather than as a heading with no rows.
            if (r.WaitsNote != null) { sb.AppendLine($"· {title}: {r.WaitsNote}"); return; }
            if (r.Waits.Count == 0) { sb.AppendLine($"· {title}: " + MelraFen.UI.Themes.L.T("Win_Query_Bench_NoChange", "변화 없음")); return; }
            sb.AppendLine($"· {title}:");
            string unknown = MelraFen.UI.Themes.L.T("Win_Query_Bench_Unknown", "모름");
            // Only the six largest waits are listed. A null time delta sorts as 0, so those events
            // go after any positive ones.
            foreach (WaitDelta w in r.Waits.OrderByDescending(x => x.TimeWaitedDelta ?? 0).Take(6))
                sb.AppendLine("    " + MelraFen.UI.Themes.L.F("Win_Query_Bench_WaitRow", "{0}/{1}: 대기 {2}회, 시간 {3}", w.WaitClass, w.Event, w.WaitsDelta?.ToString() ?? unknown, w.TimeWaitedDelta?.ToString() ?? unknown));
        }

        private static void AppendPlan(StringBuilder sb, string title, string plan)
        {
            sb.AppendLine($"\n── {title} ──");
            // A null, empty or whitespace plan prints a placeholder, so each section is never
            // blank.
            sb.AppendLine(string.IsNullOrWhiteSpace(plan) ? MelraFen.UI.Themes.L.T("Win_Query_Bench_NoPlan", "(실행계획을 가져오지 못했어요)") : plan);
        }

        /// <summary>
        /// Null turns into the unknown text before padding, so a cell never collapses and shifts
        /// the columns after it.
        /// </summary>
        private static string String(object v) => (v?.ToString() ?? MelraFen.UI.Themes.L.T("Win_Query_Bench_Unknown", "모름")).PadRight(18);
    }
}
