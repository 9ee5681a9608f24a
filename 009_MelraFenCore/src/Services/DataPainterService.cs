/*
 * Reads a DataTable's column names, lists those with numeric CLR types, and copies two chosen
 * columns into label and value arrays for a chart.
 */
using System.Data;

namespace MelraFen.Core.Services;

public class DataPainterService : IDataPainterService
{
    public IReadOnlyList<string> GetAllColumns(DataTable table) =>
        [.. table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)];

    /// <summary>
    /// Only the seven listed CLR types count as numeric; a column of any other type, such as a
    /// numeric value held as string, is left out.
    /// </summary>
    public IReadOnlyList<string> GetNumericColumns(DataTable table) =>
        [.. table.Columns.Cast<DataColumn>()
            .Where(c => c.DataType == typeof(int) || c.DataType == typeof(long)
                     || c.DataType == typeof(float) || c.DataType == typeof(double)
                     || c.DataType == typeof(decimal) || c.DataType == typeof(byte)
                     || c.DataType == typeof(short))
            .Select(c => c.ColumnName)];

    public ChartData BuildChartData(DataTable table, string xCol, string yCol, ChartKind kind)
    {
        // A null or empty table yields an empty chart rather than an exception, with null column
        // names replaced by "".
        if (table == null || table.Rows.Count == 0)
            return new ChartData(kind, Array.Empty<string>(), Array.Empty<double>(), xCol ?? "", yCol ?? "");

        if (!table.Columns.Contains(xCol)) throw new ArgumentException("컬럼을 찾을 수 없습니다: " + xCol);
        if (!table.Columns.Contains(yCol)) throw new ArgumentException("컬럼을 찾을 수 없습니다: " + yCol);

        // A table of 2,500 rows is charted from its first 1,000 rows only.
        int n = Math.Min(table.Rows.Count, 1000); // 최대 1000포인트
        var labels = new string[n];
        var values = new double[n];

        for (int i = 0; i < n; i++)
        {
            var row = table.Rows[i];
            labels[i] = row[xCol]?.ToString() ?? "";
            var valStr = row[yCol]?.ToString() ?? "";
            // Values are parsed with the current culture; DBNull turns into "" and so into 0, as
            // does any text that does not parse.
            values[i] = double.TryParse(valStr, out double d) ? d : 0;
        }

        return new ChartData(kind, labels, values, xCol, yCol);
    }
}
