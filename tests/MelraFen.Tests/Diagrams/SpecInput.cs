/*
 * Builds a spec document for the three catalog tables in DiagramsInput and writes one-page PDFs
 * for report assembly tests. Document maps each table through Table, which turns the catalog rows
 * into column, key and foreign-key sections and marks the sections it does not collect. PartPdf
 * needs the font resolver installed before any font is created.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Report;
using MelraFen.Diagrams.Report;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace MelraFen.Tests.Diagrams;

/// <summary>A spec document of the three tables, and part PDFs standing in for the pages the UI bakes from HTML.</summary>
internal static class SpecInput
{
    public static SpecDocument Document()
    {
        // One entry per table in the key dictionary, with no figures and no notes.
        var entries = DiagramsInput.PrimaryKeys.Keys.Select(Table).ToList<SpecEntry>();
        return new SpecDocument("HR 명세서", DbProviderId.Oracle, "hr@test", new DateTime(2026, 1, 1), "MelraFen", "1.0",
            entries, Array.Empty<SpecFigure>(), Array.Empty<SpecNote>());
    }

    private static TableSpec Table(string table)
    {
        var name = new ObjectName("HR", table);
        var pk = DiagramsInput.PrimaryKeys[table];
        var fks = DiagramsInput.ForeignKeyRows();
        // A column is flagged primary key at key position 1, and flagged foreign key when any key
        // leaving this table uses it.
        var columns = DiagramsInput.DbColumns(table)
            .Select(c => new ColumnSpec(c, string.Empty, c.ColumnName == pk, c.ColumnName == pk ? 1 : null,
                fks.Any(f => f.FromTable == name && f.Columns.Any(p => p.FromColumn == c.ColumnName))))
            .ToList();
        const string source = "test rows";
        return new TableSpec(name,
            SpecSection<string>.Ok(new[] { table + " table" }, source),
            SpecSection<ColumnSpec>.Ok(columns, source),
            SpecSection<IndexSpec>.Empty(source),
            SpecSection<ForeignKeyInfo>.Ok(fks.Where(f => f.FromTable == name).ToList(), source),
            SpecSection<ForeignKeyInfo>.Ok(fks.Where(f => f.ToTable == name).ToList(), source),
            SpecSection<string>.Ok(new[] { pk }, source),
            SpecSection<TriggerSpec>.Empty(source),
            SpecSection<ConstraintSpec>.Empty(source),
            SpecSection<PartitionSpec>.NotCollected("not asked"),
            SpecSection<StorageSpec>.NotCollected("not asked"),
            SpecSection<StatisticsSpec>.NotCollected("not asked"),
            SpecSection<string>.NotCollected("not asked"));
    }

    /// <summary>A one-page PDF holding <paramref name="text"/>.</summary>
    public static string PartPdf(string path, string text)
    {
        // Installs the font resolver before the first XFont is created.
        PdfFontResolver.EnsureInstalled();
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        using (var gfx = XGraphics.FromPdfPage(page))
            gfx.DrawString(text, new XFont("Malgun Gothic", 12), XBrushes.Black, new XPoint(60, 80));
        // Returns the path it was given, so the caller can pass it straight on.
        doc.Save(path);
        return path;
    }
}
