/*
 * Connects the main window's result grids, PL/SQL diagrams, tuning analysis and report window to
 * the current session. Each result card gets a ResultGridController, and grid context-menu
 * handlers trace the clicked menu back to its grid to find a controller, table or SQL text. The
 * diagram handlers fetch DDL or source, parse it and open the single shared diagram window. Tuning
 * runs for one target with full diagrams, or runs a batch that fills a progress window row by row.
 * Once a tuning run has started, _lastTuningTarget holds that target so a later reanalyze request
 * can repeat it. The report window is handed a fresh connection snapshot each time it is opened or
 * a connection is made from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using MelraFen.Core.Connection;
using MelraFen.Abstractions;
using MelraFen.Core.Models;
using MelraFen.UI.ViewModels;
using MelraFen.UI.Services;
using MelraFen.UI.Views;
using MelraFen.UI.Themes;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.Optimization;
using MelraFen.Core.Optimization.PlSql;
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Providers;
using MelraFen.Core.Report;
using MelraFen.Providers.Oracle;
using MelraFen.Diagrams;
using MelraFen.Diagrams.DependencyGraph;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using MelraFen.UI.Controllers;
using ExcelDataReader;

namespace MelraFen.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// The data getter reads grid.DataContext on every call rather than once, so the controller
    /// follows whatever MultiSqlResult is bound to the card later.
    /// </summary>
    private ResultGridController CreateCardGridController(DataGrid grid)
    {
        var created = new ResultGridController(
            grid,
            this,
            _exportService,
            () => (grid.DataContext as MultiSqlResult)?.Data,
            text => VM.StatusBar = text,
            InsertIntoEditor,
            CurrentDialect);

        // Only multi-cell selections update the status bar, so a single-cell click leaves the
        // previous message in place. For example, with 1200 rows loaded, 3 rows and 7 cells
        // selected, the total is formatted with N0 and passed in as "1,200" under an en-US
        // culture.
        grid.SelectedCellsChanged += (_, _) =>
        {
            var (rows, cells) = created.SelectionSummary();
            if (cells > 1)
            {
                // When the card has no bound result, total is null and GetValueOrDefault turns it
                // into 0, so the message still shows "0" instead of failing.
                int? total = (grid.DataContext as MultiSqlResult)?.Data?.Rows.Count;
                VM.StatusBar = L.F("Status_SelectionInfo", "{0}행 중 {1}행 · 셀 {2}개 선택",
                    new object[] { total.GetValueOrDefault().ToString("N0"), rows, cells });
            }
        };
        return created;
    }

    private static DataGrid? GridFromMenu(object sender) => ResultGridRouter.GridFromMenu(sender);

    /// <summary>
    /// Returns null after setting a status hint when the sender cannot be traced to a grid with a
    /// controller, and every caller uses ?. so the click then does nothing.
    /// </summary>
    private ResultGridController? MenuTarget(object sender)
    {
        var controller = ControllerFor(GridFromMenu(sender));
        if (controller == null)
            VM.StatusBar = L.T("Status_Grid_NoTarget", "어느 표에서 눌렀는지 알 수 없어요 — 표 안에서 다시 눌러 보세요");
        return controller;
    }

    /// <summary>
    /// The source table depends on which grid raised the menu. The main grid uses the selected
    /// tab's ResultData, the transposed grid uses _viewMode.ExportTable(), and any other grid uses
    /// its bound MultiSqlResult.Data.
    /// </summary>
    private DataTable? MenuTable(object sender)
    {
        var grid = GridFromMenu(sender);
        if (grid == null)
        {
            VM.StatusBar = L.T("Status_Grid_NoTarget", "어느 표에서 눌렀는지 알 수 없어요 — 표 안에서 다시 눌러 보세요");
            return null;
        }
        if (grid == ResultDataGrid)
            return VM.SelectedSqlTab?.ResultData;
        if (grid == TransposedGrid)
            return _viewMode.ExportTable();
        return (grid.DataContext as MultiSqlResult)?.Data;
    }

    /// <summary>
    /// Prefers the SQL stored on the card's own result and falls back to the selected tab's text,
    /// so the value is never null, only possibly empty.
    /// </summary>
    private string MenuSql(object sender)
    {
        var result = GridFromMenu(sender)?.DataContext as MultiSqlResult;
        if (result != null && !string.IsNullOrWhiteSpace(result.Sql))
            return result.Sql;
        return VM.SelectedSqlTab?.SqlText ?? string.Empty;
    }

    /// <summary>
    /// The three copy handlers differ only in the two boolean flags passed to CopySelection:
    /// (false,false), (false,true) and (true,true).
    /// </summary>
    private void CopyCells_Click(object sender, RoutedEventArgs e) => MenuTarget(sender)?.CopySelection(false, false);

    private void CopyRows_Click(object sender, RoutedEventArgs e) => MenuTarget(sender)?.CopySelection(false, true);

    private void CopyWithHeader_Click(object sender, RoutedEventArgs e) => MenuTarget(sender)?.CopySelection(true, true);

    private void CopyColumnNames_Click(object sender, RoutedEventArgs e) => MenuTarget(sender)?.CopyColumnNames();

    private void BuildInClause_Click(object sender, RoutedEventArgs e)
    {
        // The truncation confirmation checks VM.SelectedSqlTab, whichever grid the menu came from.
        if (!ConfirmExportIfTruncated(VM.SelectedSqlTab))
            return;
        MenuTarget(sender)?.BuildInClause();
    }

    /// <summary>
    /// Runs as async void, so every failure after the type check must be caught here and shown in
    /// the status bar. Otherwise it would be rethrown on the dispatcher. Object types that cannot
    /// be mapped get a message box, and blank DDL stops the handler with a status message before
    /// parsing.
    /// </summary>
    private async void DiagramTableInOut_Click(object sender, RoutedEventArgs e)
    {
        var node = GetSelectedPlSqlNode();
        if (node == null)
            return;

        var plsqlType = MapPlSqlType(node.OracleObj.Type);
        if (!plsqlType.HasValue)
        {
            MessageBox.Show(this,
                L.T("Win_MainWindow_DiagramUnsupported_Message", "프로시저, 함수, 패키지, 트리거만 지원합니다."),
                L.T("Win_MainWindow_Diagram_Title", "다이어그램"));
            return;
        }

        VM.StatusBar = L.F("Status_DiagramBuilding", "{0} 다이어그램 생성 중...", new object[] { node.OracleObj.Name });
        try
        {
            // Passes CancellationToken.None, so the DDL fetch cannot be cancelled from here.
            string ddl = await VM.ObjectRepo.GetDdlAsync(node.OracleObj.Type, node.OracleObj.Name, node.OracleObj.Owner, CancellationToken.None);
            if (string.IsNullOrWhiteSpace(ddl))
            {
                VM.StatusBar = L.T("Status_DdlFetchFailed", "DDL 조회 실패");
                return;
            }

            var parsed = new PlSqlParser().Parse(node.OracleObj.Name, plsqlType.Value, ddl);
            var (graph, sql, context) = await BuildTableInOutAsync(parsed, ddl);
            await OpenInDiagramWindowAsync(graph, sql, context);
            VM.StatusBar = L.F("Status_TableInOutDone", "{0} TABLE IN/OUT — 완료", new object[] { node.OracleObj.Name });
        }
        catch (Exception ex)
        {
            VM.StatusBar = L.F("Status_DiagramError", "다이어그램 오류: {0}", new object[] { ex.Message });
        }
    }

    /// <summary>
    /// Loads DDL one object at a time, awaiting each fetch, so the run time grows with the number
    /// of supported objects in the tree. Objects whose DDL comes back blank are skipped without a
    /// message.
    /// </summary>
    private async void DiagramDependency_Click(object sender, RoutedEventArgs e)
    {
        if (VM.ObjectRepo == null)
        {
            MessageBox.Show(this, L.T("Win_MainWindow_NeedOracleConnect_Message", "먼저 Oracle에 연결하세요."));
            return;
        }

        VM.StatusBar = L.T("Status_DepGraphBuilding", "의존성 그래프 생성 중 (전체 PL/SQL DDL 로드)...");
        try
        {
            var parser = new PlSqlParser();
            var objects = new List<PlSqlObject>();
            var nodes = VM.EnumerateObjectNodes()
                .Where(n => MapPlSqlType(n.OracleObj.Type).HasValue)
                .ToList();

            foreach (var n in nodes)
            {
                // The null-forgiving operator relies on the Where above, which kept only nodes
                // whose type maps to a value.
                var type = MapPlSqlType(n.OracleObj.Type)!.Value;
                string ddl = await VM.ObjectRepo.GetDdlAsync(n.OracleObj.Type, n.OracleObj.Name, n.OracleObj.Owner, CancellationToken.None);
                if (!string.IsNullOrWhiteSpace(ddl))
                    objects.Add(parser.Parse(n.OracleObj.Name, type, ddl));
            }

            // If nothing could be parsed, no diagram window is opened.
            if (objects.Count == 0)
            {
                VM.StatusBar = L.T("Status_NoPlSqlObjects", "분석할 PL/SQL 오브젝트 없음");
                return;
            }

            var graph = new DependencyGraphGenerator().Generate(objects, L.T("Diagram_DependencyGraph", "의존성 그래프"));
            // No SQL or context goes with a dependency graph, unlike the table in/out diagram.
            await OpenInDiagramWindowAsync(graph, null, null);
            VM.StatusBar = L.F("Status_DepGraphDone", "의존성 그래프 완료 — {0}개 오브젝트", new object[] { objects.Count });
        }
        catch (Exception ex)
        {
            VM.StatusBar = L.F("Status_DiagramError", "다이어그램 오류: {0}", new object[] { ex.Message });
        }
    }

    private async void PlSqlTuningAdvisor_Click(object sender, RoutedEventArgs e)
    {
        await StartTuningAsync(null);
    }

    private static string TuningCaption => L.T("Menu_PlSqlTuningAdvisor", "PL/SQL 튜닝 추천");

    /// <summary>
    /// The resolver weighs an explicit target, the tree selection and the connection state. Not
    /// being connected shows a message box. Unsupported or missing targets fall through to the
    /// picker, and every other status runs the resolved target.
    /// </summary>
    private async Task StartTuningAsync(PlSqlTuningTarget? explicitTarget)
    {
        bool connected = VM.CurrentSession != null && VM.ObjectRepo != null;
        var resolution = PlSqlTuningTargetResolver.Resolve(explicitTarget, ObjectTreeView.SelectedItem as ObjectTreeNode, connected);
        switch (resolution.Status)
        {
            case PlSqlTuningTargetStatus.NotConnected:
                MessageBox.Show(this,
                    L.T("Tuning_NeedConnect", "먼저 Oracle 에 접속하세요. 접속해야 분석할 오브젝트 목록을 읽어올 수 있습니다."),
                    TuningCaption);
                return;
            case PlSqlTuningTargetStatus.Unsupported:
                VM.StatusBar = L.T("Tuning_Unsupported", "— 미지원 (테이블·뷰는 대상이 아닙니다)");
                await OpenTuningPickerAsync(false);
                return;
            case PlSqlTuningTargetStatus.TargetMissing:
                await OpenTuningPickerAsync(false);
                return;
            default:
                await RunTuningForTargetAsync(resolution.Target);
                return;
        }
    }

    /// <summary>
    /// The picker's default owner is taken in order from the selected node's object owner, then the
    /// node's schema name, then a non-blank VM.SelectedSchema, and otherwise null. Cancelling sets
    /// a status message, and an empty selection returns silently. Exactly one target gets the
    /// detailed single run, and more than one opens the batch window.
    /// </summary>
    private async Task OpenTuningPickerAsync(bool wholeSchema = false)
    {
        if (VM.ObjectRepo == null)
        {
            MessageBox.Show(this,
                L.T("Tuning_NeedConnect", "먼저 Oracle 에 접속하세요. 접속해야 분석할 오브젝트 목록을 읽어올 수 있습니다."),
                TuningCaption);
            return;
        }

        var selected = ObjectTreeView.SelectedItem as ObjectTreeNode;
        string? owner = selected?.OracleObj?.Owner
            ?? selected?.SchemaName
            ?? (string.IsNullOrWhiteSpace(VM.SelectedSchema) ? null : VM.SelectedSchema);

        var dialog = new PlSqlObjectPickerDialog(VM.ObjectRepo, VM.AvailableSchemas.ToList(), owner)
        {
            Owner = this,
            PreselectWholeSchema = wholeSchema
        };
        if (dialog.ShowDialog() != true)
        {
            VM.StatusBar = L.T("Tuning_Pick_Cancelled", "오브젝트 고르기를 취소했습니다");
            return;
        }

        var targets = dialog.SelectedTargets;
        if (targets.Count == 0)
            return;

        if (targets.Count == 1)
            await RunTuningForTargetAsync(targets[0]);
        else
            await RunTuningBatchAsync(targets);
    }

    /// <summary>
    /// _lastTuningTarget is only set by RunTuningForTargetAsync, so before any single run this
    /// opens the picker instead.
    /// </summary>
    private async Task ReanalyzeLastTuningAsync()
    {
        if (_lastTuningTarget != null)
            await RunTuningForTargetAsync(_lastTuningTarget);
        else
            await OpenTuningPickerAsync(false);
    }

    /// <summary>
    /// The DDL fallback and the compile-error lookup swallow their own exceptions, but a failure in
    /// GetSourceAsync propagates. Both callers wrap this method in try/catch.
    /// </summary>
    private async Task<(string? SourceText, string? SourceError, int CompileErrors)> LoadPlSqlSourceAsync(PlSqlTuningTarget t)
    {
        var session = VM.CurrentSession;
        var repo = VM.ObjectRepo;
        if (session == null || repo == null)
            return (null, L.T("Tuning_NeedConnect", "먼저 Oracle 에 접속하세요."), 0);

        string sourceType = PlSqlSourceService.SourceTypeFor(t.Type.ToString().ToUpperInvariant());
        var source = await new PlSqlSourceService().GetSourceAsync(session, t.Owner, t.Name, sourceType, CancellationToken.None);
        string? sourceError = source.Error;
        string? sourceText = source.Text;

        // DDL is fetched only when the source service returned blank text. Because of ??=, an
        // error from the source service is kept in preference to the DDL error.
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            try
            {
                sourceText = await repo.GetDdlAsync(t.Type, t.Name, t.Owner, CancellationToken.None);
            }
            catch (Exception ex)
            {
                sourceError ??= ex.Message;
            }
        }

        // The count stays 0 when the lookup fails, so 0 can mean either no errors or unknown.
        int compileErrors = 0;
        try
        {
            var errors = await repo.GetCompileErrorsAsync(t.Name, t.Type, t.Owner, CancellationToken.None);
            compileErrors = errors.Rows.Count;
        }
        catch
        {
            // 컴파일 오류 수는 곁들이는 정보라 못 읽어도 분석은 이어 간다
        }

        return (sourceText, sourceError, compileErrors);
    }

    /// <summary>
    /// Loads the source, runs the optimizer, builds the table in/out and call graphs, and shows all
    /// of them in one diagram window. A type the resolver cannot map sends the user back to the
    /// picker instead.
    /// </summary>
    private async Task RunTuningForTargetAsync(PlSqlTuningTarget target)
    {
        var plsqlType = PlSqlTuningTargetResolver.MapPlSqlType(target.Type);
        if (!plsqlType.HasValue)
        {
            VM.StatusBar = L.T("Tuning_Unsupported", "— 미지원 (테이블·뷰는 대상이 아닙니다)");
            await OpenTuningPickerAsync(false);
            return;
        }

        string name = target.Name;
        string owner = target.Owner;
        VM.StatusBar = L.F("Status_TuningAnalyzing", "{0} 튜닝 분석 중...", new object[] { name });
        try
        {
            var (sourceText, sourceError, compileErrors) = await LoadPlSqlSourceAsync(target);
            var tuning = new PlSqlOptimizer().Analyze(name, target.Type.ToString(), owner, sourceText);

            // The parser gets an empty string when the source is null, while the optimizer and the
            // graph builders receive the possibly null text as it is.
            var parsed = new PlSqlParser().Parse(name, plsqlType.Value, sourceText ?? string.Empty);
            var (tableGraph, sql, context) = await BuildTableInOutAsync(parsed, sourceText);
            var callGraph = BuildCallGraph(name, sourceText);
            string title = L.F("Win_Diagram_TuningObject", "{0} · {1} · 소유자 {2}",
                new object[] { name, target.Type, string.IsNullOrWhiteSpace(owner) ? "-" : owner });

            // Set before the diagram is shown, so a reanalyze request repeats this target even if
            // ShowDiagramAsync later throws.
            _lastTuningTarget = target;
            await EnsureDiagramWindow().ShowDiagramAsync(tableGraph, sql, callGraph, tuning, title, compileErrors, sourceError, context);
            // A clean result reports 0 recommendations, whatever TotalFound holds.
            VM.StatusBar = L.F("Status_TuningDone", "{0} 튜닝 분석 완료 — 추천 {1}건",
                new object[] { name, tuning.IsClean ? 0 : tuning.TotalFound });
        }
        catch (Exception ex)
        {
            VM.StatusBar = L.F("Status_TuningFailed", "튜닝 분석 실패: {0}", new object[] { ex.Message });
        }
    }

    /// <summary>
    /// Targets are analyzed one after another. The stop flag is checked only between targets, so a
    /// target already in progress finishes and is added before the loop ends. Finish runs whether
    /// the loop completed or stopped. The window's detail request runs the full single-target
    /// analysis for that row.
    /// </summary>
    private async Task RunTuningBatchAsync(IReadOnlyList<PlSqlTuningTarget> targets)
    {
        var win = new PlSqlTuningBatchWindow { Owner = this };
        win.OpenDetailRequested += async t => await RunTuningForTargetAsync(t);
        win.Show();
        win.Begin(targets.Count);

        foreach (var target in targets)
        {
            if (win.IsStopRequested)
                break;
            VM.StatusBar = L.F("Status_TuningAnalyzing", "{0} 튜닝 분석 중...", new object[] { target.Name });
            var row = await AnalyzeForBatchAsync(target);
            win.AddRow(row);
        }

        win.Finish();
        VM.StatusBar = L.F("Status_TuningBatchDone", "일괄 튜닝 분석 완료 — 대상 {0}개", new object[] { targets.Count });
    }

    /// <summary>
    /// Never throws. Every target becomes exactly one row that is marked Unsupported, Unreadable
    /// with a reason, or Analyzed with counts.
    /// </summary>
    private async Task<PlSqlTuningBatchRow> AnalyzeForBatchAsync(PlSqlTuningTarget t)
    {
        if (!PlSqlTuningTargetResolver.IsSupported(t.Type))
            return new PlSqlTuningBatchRow { Target = t, Unsupported = true };

        try
        {
            var (sourceText, sourceError, compileErrors) = await LoadPlSqlSourceAsync(t);
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                return new PlSqlTuningBatchRow
                {
                    Target = t,
                    Unreadable = true,
                    Reason = sourceError ?? L.T("Tuning_SourceEmpty", "소스가 비어 있습니다")
                };
            }

            var result = new PlSqlOptimizer().Analyze(t.Name, t.Type.ToString(), t.Owner, sourceText);
            // Severity counts leave out synthetic hints while Total uses TotalFound. For example,
            // with TotalFound 5 and one synthetic recommendation, High, Mid and Low add up to at
            // most 4.
            var real = result.IsClean
                ? Array.Empty<PlSqlRecommendation>()
                : result.Recommendations.Where(r => !r.Hint.IsSynthetic).ToArray();

            return new PlSqlTuningBatchRow
            {
                Target = t,
                Analyzed = true,
                Total = result.IsClean ? 0 : result.TotalFound,
                High = real.Count(r => r.Hint.Severity == HintSeverity.Critical),
                Mid = real.Count(r => r.Hint.Severity == HintSeverity.Warning),
                Low = real.Count(r => r.Hint.Severity == HintSeverity.Info),
                Truncated = result.Truncated,
                HasCompileError = compileErrors > 0
            };
        }
        catch (Exception ex)
        {
            return new PlSqlTuningBatchRow { Target = t, Unreadable = true, Reason = ex.Message };
        }
    }

    /// <summary>
    /// The source is read into statements, split into units under the upper-cased object name, and
    /// turned into a call graph whose title is the name plus the call-graph caption.
    /// </summary>
    private static DiagramGraph BuildCallGraph(string name, string? sourceText)
    {
        var units = PlSqlSourceSplitter.Split(PlSqlStatementReader.Read(sourceText), name.ToUpperInvariant());
        return new CallGraphDiagramGenerator().Generate(
            PlSqlCallGraph.Build(units),
            name + " — " + L.T("Win_Diagram_ViewCallGraph", "호출 관계"));
    }

    private DiagramWindow EnsureDiagramWindow()
    {
        // The setup callback wires the window's navigate, pick, whole-schema and reanalyze
        // requests back into the handlers here, and whatever window OpenSingle returns is kept in
        // _diagramWindow.
        _diagramWindow = _tools.OpenSingle(
            () => new DiagramWindow(),
            win =>
            {
                win.NavigateRequested += OnDiagramNavigateRequested;
                win.PickObjectsRequested += async () => await OpenTuningPickerAsync(false);
                win.WholeSchemaRequested += async () => await OpenTuningPickerAsync(true);
                win.ReanalyzeRequested += async () => await ReanalyzeLastTuningAsync();
            });
        return _diagramWindow;
    }

    /// <summary>
    /// The current connection is re-applied on every open, so a reused report window reflects the
    /// session at that moment.
    /// </summary>
    private async Task OpenReportWindowAsync(ReportTab tab)
    {
        _reportWindow = _tools.OpenSingle(
            () => new ReportWindow(),
            win =>
            {
                win.ConnectionRequested += async (_, _) => await OpenConnectionFromReportAsync();
            });
        _reportWindow.SelectTab(tab);
        await ApplyReportConnectionAsync();
    }

    /// <summary>
    /// Without a session or repository the window gets a null connection. A non-Oracle provider
    /// gets null plus an explanatory message. For Oracle, a failure to build the foreign-key reader
    /// only sets the status bar, and the connection is still applied with fkReader left null.
    /// </summary>
    private async Task ApplyReportConnectionAsync()
    {
        if (_reportWindow == null)
            return;

        var session = VM.CurrentSession;
        var repo = VM.ObjectRepo;
        if (session?.Info == null || repo == null)
        {
            await _reportWindow.ApplyConnectionAsync(null, null);
            return;
        }

        var providerId = session.Info.Provider;
        if (providerId != DbProviderId.Oracle)
        {
            await _reportWindow.ApplyConnectionAsync(null,
                L.F("Report_ProviderNotWired",
                    "이 판의 명세서는 Oracle 만 이어 두었습니다 — 지금 접속은 {0} 입니다. 없는 기능이 아니라 아직 안 이은 것입니다.",
                    new object[] { providerId.ToString() }));
            return;
        }

        var classifier = new OracleErrorClassifier();
        IForeignKeyReader? fkReader = null;
        try
        {
            var provider = DbProviderRegistry.CreateDefault().Get(providerId);
            fkReader = new OracleForeignKeyReader(new DbSessionAdapter(session, provider.Dialect, provider.Capabilities, classifier, false));
        }
        catch (Exception ex)
        {
            VM.StatusBar = L.F("Report_FkReaderFailed", "외래키 조회를 준비하지 못했습니다 — {0}", new object[] { ex.Message });
        }

        // Capturing session.Info here means the scope opener later opens its dedicated session
        // from this snapshot. Each dedicated session gets its own foreign-key reader built from a
        // freshly created provider registry.
        ConnectionInfo buildInfo = session.Info;
        await _reportWindow.ApplyConnectionAsync(
            new ReportConnection(
                repo,
                fkReader,
                classifier,
                providerId,
                providerId.ToString(),
                ReportConnectionLabel.For(session.Info),
                ReportConnectionIdentity.From(session.Info, (string?)null).Key,
                VM.AvailableSchemas.ToList(),
                string.IsNullOrWhiteSpace(VM.SelectedSchema) ? null : VM.SelectedSchema,
                ct => ReportBuildScopeOpener.OpenAsync(
                    buildInfo,
                    RegistrySessionFactory.FromDefaultRegistrations(),
                    dedicated =>
                    {
                        var provider = DbProviderRegistry.CreateDefault().Get(providerId);
                        return new OracleForeignKeyReader(new DbSessionAdapter(dedicated, provider.Dialect, provider.Capabilities, classifier, false));
                    },
                    ct)),
            null);
    }

    private async Task OpenConnectionFromReportAsync()
    {
        // The connection dialog handler is called synchronously, so whatever session is current
        // when it returns is what gets applied to the report window.
        NewConnection_Click(this, new RoutedEventArgs());
        await ApplyReportConnectionAsync();
    }
}
