/*
 * Compares two DataTables row by row, matching rows on a composite key built from the given key
 * columns, or from the first left column when none are given. Each table is first indexed into a
 * dictionary from key string to row. Left entries are then classified as modified, identical or
 * only-left, and right entries with no left match are added as only-right. Cell values are
 * compared as strings over the left table's column list.
 */
using System.Data;
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

public class ResultDiffService : IResultDiffService
{
    /// <summary>
    /// Caps the rows indexed per table, so rows after the first 5000 in either table are neither
    /// compared nor counted.
    /// </summary>
    private const int MaxRows = 5000;

    public ResultDiffResult Diff(DataTable left, DataTable right, IReadOnlyList<string> keyColumns)
    {
        IReadOnlyList<string> keys;
        if (keyColumns.Count > 0)
        {
            keys = keyColumns;
        }
        else
        {
            // An empty key list falls back to the first left column, which needs the left table to
            // have at least one column.
            if (left.Columns.Count == 0)
            {
                throw new ArgumentException("left DataTable에 컬럼이 없습니다.");
            }

            keys = new[] { left.Columns[0].ColumnName };
        }

        // Every key column must exist in both tables, otherwise an ArgumentException is thrown
        // before any row is read.
        foreach (var k in keys)
        {
            if (!left.Columns.Contains(k))
            {
                throw new ArgumentException($"left DataTable에 키 컬럼 '{k}'이(가) 존재하지 않습니다.");
            }

            if (!right.Columns.Contains(k))
            {
                throw new ArgumentException($"right DataTable에 키 컬럼 '{k}'이(가) 존재하지 않습니다.");
            }
        }

        // The column list comes only from the left table, so columns that exist only on the right
        // never appear in the result.
        var columns = new List<string>(left.Columns.Count);
        foreach (DataColumn col in left.Columns)
        {
            columns.Add(col.ColumnName);
        }

        var leftDict = BuildDictionary(left, keys, MaxRows);
        var rightDict = BuildDictionary(right, keys, MaxRows);

        var rows = new List<ResultDiffRow>();
        int onlyLeft = 0, onlyRight = 0, modified = 0, identical = 0;

        // Output order is all left-keyed rows in dictionary enumeration order, followed by the
        // right-only rows from the second pass.
        foreach (var (key, leftRow) in leftDict)
        {
            if (rightDict.TryGetValue(key, out var rightRow))
            {
                var leftValues = ExtractValues(leftRow, columns, left.Columns);
                var rightValues = ExtractValues(rightRow, columns, right.Columns);

                bool changed = false;
                // Cells compare ordinally, so "abc" against "ABC" marks the row Modified even
                // though keys match case-insensitively; two nulls count as equal.
                for (int i = 0; i < columns.Count; i++)
                {
                    if (!string.Equals(leftValues[i], rightValues[i], StringComparison.Ordinal))
                    {
                        changed = true;
                        break;
                    }
                }

                if (changed)
                {
                    rows.Add(new ResultDiffRow(ResultDiffSide.Modified, leftValues, rightValues));
                    modified++;
                }
                else
                {
                    rows.Add(new ResultDiffRow(ResultDiffSide.Identical, leftValues, rightValues));
                    identical++;
                }
            }
            else
            {
                var leftValues = ExtractValues(leftRow, columns, left.Columns);
                // The missing side is padded with nulls of the same length so both value lists
                // stay aligned with the column list.
                var rightValues = NullList(columns.Count);
                rows.Add(new ResultDiffRow(ResultDiffSide.OnlyLeft, leftValues, rightValues));
                onlyLeft++;
            }
        }

        foreach (var (key, rightRow) in rightDict)
        {
            if (!leftDict.ContainsKey(key))
            {
                var leftValues = NullList(columns.Count);
                var rightValues = ExtractValues(rightRow, columns, right.Columns);
                rows.Add(new ResultDiffRow(ResultDiffSide.OnlyRight, leftValues, rightValues));
                onlyRight++;
            }
        }

        return new ResultDiffResult(rows, columns, onlyLeft, onlyRight, modified, identical);
    }

    /// <summary>
    /// Key parts are joined with "|" and null cells become "(NULL)", e.g. Id 7 and Region DBNull
    /// give "7|(NULL)". The comparer ignores case, and a later row with an equal key replaces the
    /// earlier one but still counts toward maxRows.
    /// </summary>
    private static Dictionary<string, DataRow> BuildDictionary(DataTable table, IReadOnlyList<string> keyColumns, int maxRows)
    {
        var dict = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
        int count = 0;

        foreach (DataRow row in table.Rows)
        {
            if (count >= maxRows) break;

            var keyParts = new string[keyColumns.Count];
            for (int i = 0; i < keyColumns.Count; i++)
            {
                var val = row[keyColumns[i]];
                keyParts[i] = val == DBNull.Value || val == null ? "(NULL)" : val.ToString() ?? "(NULL)";
            }

            var composite = string.Join("|", keyParts);
            dict[composite] = row;
            count++;
        }

        return dict;
    }

    /// <summary>
    /// Columns absent from this row's table yield null, as do DBNull cells, so both yield the same
    /// value when compared.
    /// </summary>
    private static IReadOnlyList<string> ExtractValues(DataRow row, List<string> columns, DataColumnCollection tableColumns)
    {
        var values = new string[columns.Count];
        for (int i = 0; i < columns.Count; i++)
        {
            if (!tableColumns.Contains(columns[i]))
            {
                values[i] = null;
                continue;
            }
            var val = row[columns[i]];
            values[i] = val == DBNull.Value || val == null ? null : val.ToString();
        }
        return values;
    }

    private static IReadOnlyList<string> NullList(int count)
    {
        var list = new string[count]; // all null
        return list;
    }
}
