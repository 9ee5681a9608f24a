/*
 * Builds ChartData from a DataTable's chosen x and y columns and a ChartKind. It also lists the
 * table's column names, either all of them or only the numeric ones.
 */
using System.Data;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDataPainterService
{
    ChartData BuildChartData(DataTable table, string xCol, string yCol, ChartKind kind);
    IReadOnlyList<string> GetNumericColumns(DataTable table);
    IReadOnlyList<string> GetAllColumns(DataTable table);
}
