/*
 * Export targets: CSV text, INSERT statements, or an Excel workbook.
 */
namespace MelraFen.Core.Services
{
    public enum ExportFormat
    {
        Csv,
        InsertSql,
        Excel
    }
}
