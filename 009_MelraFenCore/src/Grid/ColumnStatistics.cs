/*
 * Computes summary statistics for each column of a DataTable and returns one ColumnStat per
 * column, in column order. For each column it gathers the row values, separates null and DBNull,
 * and counts distinct non-null values by comparing their text form ordinally. It then picks one
 * branch from the column's declared type: integers are aggregated as decimal, fractional types as
 * double, DateTime gets only a date range, and everything else is measured by text length with a
 * unit suffix. Numbers use current-culture N2 formatting and dates use invariant yyyy-MM-dd.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace MelraFen.Core.Grid;

/// <summary>
/// Client-side column statistics (Null/DISTINCT/Min/Max/Avg) on a DataTable.
///
/// Integer and fractional (decimal/double/float) columns get numeric Min/Max/Avg,
/// DateTime columns get date Min/Max, and all other columns get string-length
/// Min/Max/Avg in the given character unit.
/// </summary>
public static class ColumnStatistics
{
    /// <summary>
    /// Default character unit appended to string-length Min / Max / Avg values.
    /// </summary>
    public const string DefaultCharUnit = "자";

    public static List<ColumnStat> Compute(DataTable table, string? charUnit = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        // A null or empty charUnit falls back to DefaultCharUnit.
        var unit = string.IsNullOrEmpty(charUnit) ? DefaultCharUnit : charUnit;
        var stats = new List<ColumnStat>();
        foreach (DataColumn col in table.Columns)
        {
            var values = table.Rows.Cast<DataRow>().Select(r => r[col]).ToList();
            // Both null and DBNull.Value count as null, and NullCount is TotalCount minus the size
            // of this list.
            var notNull = values.Where(v => v != null && v != DBNull.Value).ToList();
            // Distinct values are counted on this text form with ordinal comparison, so "a" and
            // "A" count as two.
            var notNullStrs = notNull.Select(v => v.ToString()!).ToList();

            var st = new ColumnStat
            {
                ColumnName = col.ColumnName,
                DataType = col.DataType.Name,
                TotalCount = values.Count,
                NullCount = values.Count - notNull.Count,
                DistinctCount = notNullStrs.Distinct(StringComparer.Ordinal).Count()
            };

            // Integer types are aggregated as decimal; decimal/double/float as double.
            var isInteger = col.DataType == typeof(byte) || col.DataType == typeof(sbyte) ||
                            col.DataType == typeof(short) || col.DataType == typeof(ushort) ||
                            col.DataType == typeof(int) || col.DataType == typeof(uint) ||
                            col.DataType == typeof(long) || col.DataType == typeof(ulong);
            var isFractional = col.DataType == typeof(decimal) || col.DataType == typeof(double) ||
                               col.DataType == typeof(float);

            // If a column has no non-null values, no branch matches and Min, Max and Avg stay
            // empty strings.
            if (isInteger && notNull.Count > 0)
            {
                // Converting to decimal keeps long and ulong values exact. For example, 1, 2 and 4
                // give Min 1.00, Max 4.00 and Avg 2.33 under N2.
                var nums = notNull.Select(v => Convert.ToDecimal(v)).ToList();
                st.Min = nums.Min().ToString("N2", CultureInfo.CurrentCulture);
                st.Max = nums.Max().ToString("N2", CultureInfo.CurrentCulture);
                st.Avg = nums.Average().ToString("N2", CultureInfo.CurrentCulture);
            }
            else if (isFractional && notNull.Count > 0)
            {
                var nums = notNull.Select(v => Convert.ToDouble(v)).ToList();
                st.Min = nums.Min().ToString("N2", CultureInfo.CurrentCulture);
                st.Max = nums.Max().ToString("N2", CultureInfo.CurrentCulture);
                st.Avg = nums.Average().ToString("N2", CultureInfo.CurrentCulture);
            }
            else if (col.DataType == typeof(DateTime) && notNull.Count > 0)
            {
                // OfType drops any value that is not a DateTime, and if none remain the fields
                // stay empty.
                var ds = notNull.OfType<DateTime>().ToList();
                if (ds.Count > 0)
                {
                    st.Min = ds.Min().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    st.Max = ds.Max().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // No average is computed for dates.
                    st.Avg = "";
                }
            }
            else if (notNullStrs.Count > 0)
            {
                // String length in characters of the value's text form.
                var lens = notNullStrs.Select(v => v.Length).ToList();
                // Lengths are taken from the text form. For example, "ab" and "abcd" give Min "2",
                // Max "4" and Avg "3.0" plus the unit, with Avg at one decimal place (N1).
                st.Min = $"{lens.Min()} {unit}";
                st.Max = $"{lens.Max()} {unit}";
                st.Avg = $"{lens.Average().ToString("N1", CultureInfo.CurrentCulture)} {unit}";
            }

            stats.Add(st);
        }
        return stats;
    }
}
