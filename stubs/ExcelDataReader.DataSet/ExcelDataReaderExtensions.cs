// Stand-in for the ExcelDataReader.DataSet package (not served by NuGet here), not the real one.
// AsDataSet reads every sheet of a real ExcelDataReader reader into a System.Data.DataSet:
// one DataTable per sheet, named after the sheet, with object-typed columns.

using System.Data;

namespace ExcelDataReader;

public static class ExcelDataReaderExtensions
{
    /// <summary>
    /// Reads all sheets from the start into a new DataSet. With <see cref="ExcelDataTableConfiguration.UseHeaderRow"/>
    /// the first row of a sheet names its columns (blank names become "Column{n}", repeated ones get a "_{k}" suffix);
    /// otherwise the columns are "Column1", "Column2", … and every row is data. Empty cells become DBNull.
    /// </summary>
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        configuration ??= new ExcelDataSetConfiguration();

        reader.Reset();
        var dataSet = new DataSet();
        do
        {
            var tableConfig = configuration.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
            dataSet.Tables.Add(ReadSheet(reader, tableConfig, dataSet));
        }
        while (reader.NextResult());

        return dataSet;
    }

    private static DataTable ReadSheet(IExcelDataReader reader, ExcelDataTableConfiguration config, DataSet owner)
    {
        var table = new DataTable(UniqueTableName(owner, reader.Name));
        var headerPending = config.UseHeaderRow;

        while (reader.Read())
        {
            var fieldCount = reader.FieldCount;
            if (headerPending)
            {
                headerPending = false;
                for (var i = 0; i < fieldCount; i++)
                {
                    var name = Convert.ToString(reader.GetValue(i))?.Trim();
                    AddColumn(table, string.IsNullOrEmpty(name) ? "Column" + (i + 1) : name);
                }
                continue;
            }

            // A row wider than the columns seen so far gets extra generated columns.
            while (table.Columns.Count < fieldCount)
                AddColumn(table, "Column" + (table.Columns.Count + 1));

            var row = table.NewRow();
            for (var i = 0; i < fieldCount; i++)
                row[i] = reader.GetValue(i) ?? DBNull.Value;
            table.Rows.Add(row);
        }

        return table;
    }

    private static void AddColumn(DataTable table, string name)
    {
        var unique = name;
        for (var k = 2; table.Columns.Contains(unique); k++)
            unique = name + "_" + k;
        table.Columns.Add(unique, typeof(object));
    }

    private static string UniqueTableName(DataSet dataSet, string? sheetName)
    {
        var name = string.IsNullOrEmpty(sheetName) ? "Sheet" + (dataSet.Tables.Count + 1) : sheetName;
        var unique = name;
        for (var k = 2; dataSet.Tables.Contains(unique); k++)
            unique = name + "_" + k;
        return unique;
    }
}
