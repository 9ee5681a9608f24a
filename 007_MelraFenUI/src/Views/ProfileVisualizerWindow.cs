/*
 * Holds two UI-only view-models for profiler output. RunItem labels a profiling run for selection
 * lists, and ProfileLineVm carries one source line's counts, time totals, minima, maxima and a
 * hot-line flag.
 */
using System;
using System.Windows;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;
using Task = System.Threading.Tasks.Task;

namespace MelraFen.UI.Views;

/// <summary>
/// UI 전용 view-model.
/// </summary>
internal sealed class RunItem
{
    public long RunId { get; init; }
    public DateTime StartedAt { get; init; }
    /// <summary>
    /// Joins the run id and a 24-hour start timestamp.
    /// </summary>
    public string Display => $"{RunId} — {StartedAt:yyyy-MM-dd HH:mm:ss}";
}

internal sealed class ProfileLineVm
{
    public int LineNo { get; init; }
    public long TotalOccur { get; init; }
    public long TotalTimeMicros { get; init; }
    public long MinTimeMicros { get; init; }
    public long MaxTimeMicros { get; init; }
    public bool IsHot { get; init; }
}
