/*
 * Four chart shapes: bar, line, pie and scatter plot.
 */
namespace MelraFen.Core.Services
{
    public enum ChartKind { Bar, Line, Pie, Scatter }
}
