// Stand-in for the ExcelDataReader.DataSet package (not served by NuGet here), not the real one.
// Holds the options AsDataSet reads: how each sheet's DataTable is to be built.

namespace ExcelDataReader;

/// <summary>Options for <see cref="ExcelDataReaderExtensions.AsDataSet"/>.</summary>
public class ExcelDataSetConfiguration
{
    /// <summary>
    /// Called once per sheet, with the reader positioned on that sheet, to get that sheet's table options.
    /// When null, every sheet uses the defaults of <see cref="ExcelDataTableConfiguration"/>.
    /// </summary>
    public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
}

/// <summary>Options for one sheet's DataTable.</summary>
public class ExcelDataTableConfiguration
{
    /// <summary>When true, the sheet's first row gives the column names and is not added as data.</summary>
    public bool UseHeaderRow { get; set; }
}
