using ClosedXML.Excel;
using MelraFen.Abstractions;
using MelraFen.Core.Report;
using MelraFen.Diagrams;
using MelraFen.Diagrams.DependencyGraph;
using MelraFen.Diagrams.Erd;
using MelraFen.Diagrams.Export;
using MelraFen.Diagrams.MiniSpec;
using MelraFen.Diagrams.Report;
using UglyToad.PdfPig;

namespace MelraFen.Tests.Diagrams;

/// <summary>Each job of the Diagrams part, from the entry the UI calls, on the package and tables of <see cref="DiagramsInput"/>.</summary>
public sealed class DiagramJobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh instance for each test and disposes it, so each test writes into its
    /// own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("melrafen-diagrams-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static DiagramSourceBuilder Builder() => new(DiagramsInput.Package(), DiagramsInput.PackageSource, null,
        DiagramsInput.KeyInfos(), DiagramsInput.ColumnInfos());

    private static DiagramView Build(DiagramKind kind) => Builder().Build(kind, new DiagramBuildOptions());

    [Fact]
    public async Task Erd_model_from_catalog_rows_holds_three_tables_and_their_foreign_keys()
    {
        var rows = new CatalogRows();
        var progress = new List<ErdLoadProgress>();
        var model = await new ErdSourceLoader(rows, rows, new NoErrors(), "Oracle")
            .LoadAsync(ErdScope.Recommended(new[] { new ObjectName("HR", "EMP") }), "HR", new SyncProgress<ErdLoadProgress>(progress.Add));

        Assert.Equal(new[] { "DEPT", "EMP", "PAYROLL" }, model.Entities.Select(e => e.Name));
        var emp = model.Entities.Single(e => e.Name == "EMP");
        Assert.Equal(ErdEntityRole.Selected, emp.Role);
        Assert.Equal(new[] { "EMP_ID", "DEPT_ID", "SALARY" }, emp.Attributes.Select(a => a.Name));
        Assert.True(emp.Attributes[0].IsPrimaryKey);
        Assert.True(emp.Attributes[1].IsForeignKey);
        Assert.Equal("EMP key", emp.Attributes[0].Comment);
        var toDept = model.Relations.Single(r => r.To.Table == "DEPT");
        // The relation runs from the child EMP, and the parent side is exactly one.
        Assert.Equal(("EMP", ErdSide.ExactlyOne), (toDept.From.Table, toDept.Cardinality.ParentSide));
        Assert.Equal(2, model.Relations.Count);
        // The last report shows all three tables done.
        Assert.Contains(progress, p => p.Total == 3 && p.Done == 3);
    }

    [Fact]
    public void Erd_is_emitted_as_mermaid_and_the_tables_with_their_keys_as_plantuml()
    {
        var erd = Build(DiagramKind.Erd);
        Assert.True(erd.Available, erd.Reason);
        Assert.StartsWith("erDiagram", erd.MermaidSource);
        // The label on each relation is the foreign-key column.
        Assert.Contains("DEPT ||--o{ EMP : \"DEPT_ID\"", erd.MermaidSource);
        Assert.Contains("EMP ||--o{ PAYROLL : \"EMP_ID\"", erd.MermaidSource);
        Assert.Contains("NUMBER EMP_ID PK", erd.MermaidSource);

        var tables = Build(DiagramKind.TableIo);
        Assert.StartsWith("@startuml", tables.PlantUmlSource);
        Assert.Contains("database \"EMP", tables.PlantUmlSource);
        Assert.Contains("FK: DEPT_ID→DEPT", tables.PlantUmlSource);
        Assert.Contains("@enduml", tables.PlantUmlSource);
    }

    [Fact]
    public void Activity_diagram_of_a_routine_shows_its_decisions_loop_and_transaction()
    {
        var view = Build(DiagramKind.Activity);
        Assert.True(view.Available, view.Reason);
        Assert.StartsWith("flowchart", view.MermaidSource);
        Assert.Contains("RAISE_SALARY", view.StatusNote);
        Assert.Contains("◇", view.MermaidSource);
        Assert.Contains("◆", view.MermaidSource);
    }

    [Fact]
    public void Dependency_call_and_component_graphs()
    {
        // The spec shares its name with the body from DiagramsInput, and the two must become one
        // node.
        var other = new MelraFen.Core.ObjectParser.PlSqlObject { Name = "AUDIT_PKG", Type = MelraFen.Core.ObjectParser.PlSqlObjectType.Package };
        var spec = new MelraFen.Core.ObjectParser.PlSqlObject { Name = "PKG_PAY", Type = MelraFen.Core.ObjectParser.PlSqlObjectType.Package };
        var dependency = new DependencyGraphGenerator().Generate(new[] { spec, DiagramsInput.Package(), other }, "deps");
        Assert.Single(dependency.Nodes, n => n.Id == "PKG_PAY");
        var options = PlantUmlOptions.Readable(dark: false);
        var mermaid = new MermaidEmitter().Emit(dependency, options);
        var plantUml = new PlantUmlEmitter().Emit(dependency, options);
        // Dependency edges are drawn dotted in both syntaxes.
        Assert.Contains("-.->", mermaid.Source);
        Assert.Contains("PKG_PAY ..> AUDIT_PKG", plantUml.Source);

        var calls = Build(DiagramKind.CallGraph);
        Assert.True(calls.Available, calls.Reason);
        // Member nodes carry the "mem_" prefix on their ids.
        Assert.Contains(calls.Graph.Edges, e => e.Source == "mem_RAISE_SALARY" && e.Target == "mem_LOG_RUN");

        var component = Build(DiagramKind.Component);
        Assert.Contains(component.Graph.Nodes, n => n.Label == "AUDIT_PKG" && n.Type == "package");
        Assert.Contains("HR.PKG_PAY", component.PlantUmlSource);
    }

    [Fact]
    public void Data_flow_diagrams_show_stores_and_externals_and_balance()
    {
        var builder = Builder();
        var context = builder.Build(DiagramKind.DfdContext, new DiagramBuildOptions());
        var level1 = builder.Build(DiagramKind.DfdLevel1, new DiagramBuildOptions());
        Assert.True(context.Available, context.Reason);
        Assert.Contains(context.Graph.Nodes, n => n.Type == "store" && n.Label == "PAYROLL");
        Assert.Contains(context.Graph.Nodes, n => n.Type == "external" && n.Label == "AUDIT_PKG");
        Assert.Contains("▤3", context.StatusNote);
        Assert.Contains(level1.Graph.Nodes, n => n.Label == "LOG_RUN (PROCEDURE)");
        // The mismatches are joined into the failure message.
        Assert.True(builder.Balance.Balanced, string.Join("; ", builder.Balance.Mismatches));
    }

    [Fact]
    public void Column_in_out_and_table_in_out()
    {
        var columns = Build(DiagramKind.ColumnIo);
        Assert.True(columns.Available, columns.Reason);
        Assert.Contains(columns.Graph.Nodes, n => n.Label.Contains("PAYROLL"));

        var tables = Build(DiagramKind.TableIo);
        // Ids separate read tables ("tbl_in_") from written ones ("tbl_out_").
        Assert.Contains(tables.Graph.Nodes, n => n.Id == "tbl_in_DEPT");
        Assert.Contains(tables.Graph.Nodes, n => n.Id == "tbl_out_PAYROLL");
        Assert.Contains(tables.Graph.Edges, e => e.Source == "tbl_in_EMP");
    }

    [Fact]
    public void MiniSpec_html_document_carries_the_object_its_figures_and_statements()
    {
        var builder = Builder();
        var options = new DiagramBuildOptions();
        var views = new[] { DiagramKind.TableIo, DiagramKind.CallGraph }.Select(k => builder.Build(k, options)).ToList();
        var input = new MiniSpecDocumentInput
        {
            Object = DiagramsInput.Package(),
            KeyInfos = DiagramsInput.KeyInfos(),
            ColumnInfos = DiagramsInput.ColumnInfos(),
            Figures = views.Select(v => new MiniSpecFigure { Kind = v.Kind, Title = v.Title, MermaidSource = v.MermaidSource, Legend = v.Legend }).ToList(),
            Statements = builder.AllStatements(),
            AppendixSources = views.Select(v => (v.Title, v.MermaidSource)).ToList(),
            ColumnIo = builder.ColumnIoTable,
        };

        var html = new MiniSpecDocumentBuilder().Build(input, MiniSpecRenderMode.Export);

        Assert.StartsWith("<!DOCTYPE html>", html.TrimStart(), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("PKG_PAY", html);
        Assert.Contains("<pre class=\"mermaid\">flowchart", html);
        Assert.Contains("UPDATE EMP SET SALARY", html);
        Assert.Contains("ms-shared-classdef", html);
    }

    [Fact]
    public async Task Spec_export_to_excel_reads_back_with_tables_columns_and_foreign_keys()
    {
        var path = Path.Combine(_dir, "spec.xlsx");
        var result = await new SpecExcelExporter().ExportAsync(SpecInput.Document(), path);

        Assert.True(result.Ok, result.Reason);
        using var book = new XLWorkbook(path);
        Assert.Equal("표지", book.Worksheets.First().Name);
        var cells = book.Worksheets.SelectMany(s => s.CellsUsed()).Select(c => c.GetString()).ToList();
        Assert.Contains("HR.PAYROLL", cells);
        Assert.Contains("SALARY", cells);
        Assert.Contains("PAYROLL_EMP_FK", cells);
    }

    [Fact]
    public void Spec_export_to_pdf_joins_the_parts_behind_a_contents_page()
    {
        var parts = new[] { "HR.DEPT", "HR.EMP", "HR.PAYROLL" }
            .Select((title, i) => new SpecPdfPart(title, SpecInput.PartPdf(Path.Combine(_dir, $"part{i}.pdf"), title + " 컬럼 명세")))
            .ToList();
        var path = Path.Combine(_dir, "spec.pdf");

        // One contents page comes first, so the three parts start on pages 2, 3 and 4.
        var assembly = SpecPdfAssembler.Assemble(new SpecPdfRequest("HR 명세서", new[] { "만든 시각: 2026-01-01" }, parts), path);

        Assert.Equal(1, assembly.TocPageCount);
        Assert.Equal(new[] { 2, 3, 4 }, assembly.Toc.Select(t => t.StartPage));
        using var pdf = PdfDocument.Open(path);
        Assert.Equal(4, pdf.NumberOfPages);
        var contents = string.Concat(pdf.GetPage(1).Letters.Select(l => l.Value));
        Assert.Contains("목차", contents);
        Assert.Contains("HR.PAYROLL", contents);
        // Page 3 is the first page of the second part.
        Assert.Contains("HR.EMP 컬럼 명세", string.Concat(pdf.GetPage(3).Letters.Select(l => l.Value)));
    }

    [Fact]
    public void Table_in_out_pdf_names_the_tables_read_and_written()
    {
        var path = Path.Combine(_dir, "tableio.pdf");
        new PdfExporter().ExportTableInOut(DiagramsInput.Package(), path);

        using var pdf = PdfDocument.Open(path);
        var text = string.Concat(pdf.GetPage(1).Letters.Select(l => l.Value));
        Assert.Contains("PKG_PAY — TABLE IN/OUT 명세", text);
        Assert.Contains("PAYROLL", text);
        Assert.Contains("UPDATE", text);

        var many = new MelraFen.Core.ObjectParser.PlSqlObject { Name = "PKG_MANY", Type = MelraFen.Core.ObjectParser.PlSqlObjectType.PackageBody };
        // Ninety table uses do not fit on one page, so the export must page them.
        many.TableAccesses.AddRange(Enumerable.Range(1, 90).Select(i => new MelraFen.Core.ObjectParser.TableAccess { TableName = $"TAB_{i:000}", LineNumber = i,
            AccessType = i % 2 == 0 ? MelraFen.Core.ObjectParser.TableAccessType.Select : MelraFen.Core.ObjectParser.TableAccessType.Insert }));
        var manyPath = Path.Combine(_dir, "tableio-many.pdf");
        new PdfExporter().ExportTableInOut(many, manyPath);
        using var paged = PdfDocument.Open(manyPath);
        // Letters at or below the bottom edge are not shown, so every name must land inside a
        // page.
        var shown = string.Concat(paged.GetPages().SelectMany(p => p.Letters).Where(l => l.GlyphRectangle.Bottom > 0).Select(l => l.Value));
        Assert.All(Enumerable.Range(1, 90), i => Assert.Contains($"TAB_{i:000}", shown));
    }

    [Fact]
    public async Task PlantUml_render_is_refused_without_the_licence_acknowledgement_and_names_a_missing_tool()
    {
        var jar = Path.Combine(_dir, "plantuml.jar");
        File.WriteAllText(jar, "not a jar");
        var source = Build(DiagramKind.TableIo).PlantUmlSource;
        // The file check throws, so any attempt to render fails the test; both refusals below must
        // stop before it.
        var renderer = new PlantUmlRenderer(fileExists: _ => throw new InvalidOperationException("the renderer must not run"));

        // The jar file exists, but without the licence acknowledgement nothing is run.
        var refused = await new LocalJarTarget(renderer, new ExternalToolResolver(plantUmlJarPath: jar))
            .PrepareAsync(source, dark: false, new DiagramLabels());
        Assert.Equal(DiagramRenderReason.LicenseNotAcknowledged, refused.Reason);
        Assert.Null(refused.Html);

        // Once acknowledged, a missing jar is reported with its path in Detail.
        var missing = await new LocalJarTarget(renderer, new ExternalToolResolver(plantUmlJarPath: Path.Combine(_dir, "gone.jar")), licenseAcknowledged: true)
            .PrepareAsync(source, dark: false, new DiagramLabels());
        Assert.Equal(DiagramRenderReason.ExternalToolMissing, missing.Reason);
        Assert.EndsWith("gone.jar", missing.Detail);

        // A jar that does not exist leaves only text output and no SVG.
        var noJar = await new PlantUmlRenderer(_ => false, _ => null).RenderAsync(source);
        Assert.Equal((PlantUmlRenderReason.JarNotFound, PlantUmlRenderLevel.TextOnly), (noJar.Reason, noJar.Level));
        Assert.Null(noJar.Svg);
    }
}

/// <summary>Reports synchronously, so the test reads every report once the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// The value is passed on at once, on the reporting thread.
    /// </summary>
    public void Report(T value) => report(value);
}
