/*
 * Handles the main window's report, diagram-navigation, table and index creation, row-limit and
 * help actions. The three report buttons all call OpenReportWindowAsync with a different starting
 * tab. The recent-reports menu and the folder button only read the recent-report store and reveal
 * saved files or folders through the shell. Diagram navigation finds the object in the tree,
 * fetches and parses its DDL, and enriches it in BuildTableInOutAsync with keys and columns from
 * the live session. The diagram window then receives the graph, mini-spec, tuning result, call
 * graph and compile-error count. Row-limit changes go to every open query tab and are saved to the
 * settings.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelraFen.Core.Connection;

using MelraFen.UI.Helpers;
using MelraFen.UI.Services;
using MelraFen.UI.Settings;
using MelraFen.UI.Themes;
using MelraFen.UI.Views;
using MelraFen.UI.ViewModels;
using MelraFen.UI.Controllers;

using MelraFen.Core.Models;
using ICSharpCode.AvalonEdit.Folding;
using MelraFen.Providers.Oracle;
using System.Collections.Generic;
using MelraFen.Diagrams;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.Optimization.PlSql;
using MelraFen.Core.Report;
using MelraFen.UI.Report;
using MelraFen.Diagrams.Erd;
using MelraFen.Diagrams.TableInOut;
using MelraFen.Diagrams.MiniSpec;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Data; // for DataTable
using Serilog;
using ColumnInfo = MelraFen.Core.SqlAnalysis.ColumnInfo;

#pragma warning disable WPF0041, CS7022, CA1416

namespace MelraFen.UI;

public partial class MainWindow : Window
{
    // ══════════════════════════════════════════════════════════════════
    // Report Spec / ERD / Complexity — open the report dialog.
    // All three reuse OpenReportWindowAsync; only the initial
    // tab differs.
    // ══════════════════════════════════════════════════════════════════
    private async void ReportSpec_Click(object sender, RoutedEventArgs e)
    {
        // The handler has to be async void to match the event signature; ConfigureAwait(true)
        // resumes on the UI thread, so code after the await may touch WPF objects.
        await OpenReportWindowAsync(ReportTab.Spec).ConfigureAwait(true);
    }

    private async void ReportErd_Click(object sender, RoutedEventArgs e)
    {
        await OpenReportWindowAsync(ReportTab.Erd).ConfigureAwait(true);
    }

    private async void ReportComplexity_Click(object sender, RoutedEventArgs e)
    {
        await OpenReportWindowAsync(ReportTab.Complexity).ConfigureAwait(true);
    }

    // ── 이전 보고서 — the top-bar 🕘 button → recently generated reports.
    // Each item reveals the SAVED report file or folder — no regeneration,
    // no DB session interaction. ──
    private void ReportRecent_Click(object sender, RoutedEventArgs e)
    {
        // Load also reports CorruptMovedToPath when the store could not be read and was moved
        // aside; the menu is still built from whatever Entries holds.
        var loaded = _recentStore.Load();
        if (loaded.CorruptMovedToPath is not null)
            VM.StatusBar = L.F("Report_Recent_Corrupt",
                "최근 보고서 파일을 읽지 못해 {0} 로 옮겼습니다.", loaded.CorruptMovedToPath);

        // A new ContextMenu is built on every click, so the list shows the store as it is at that
        // moment.
        var menu = new ContextMenu();
        // With no entries, one disabled item carries the empty message, so the menu still opens
        // instead of showing nothing.
        if (loaded.Entries.Count == 0)
        {
            menu.Items.Add(new MenuItem
            {
                Header = L.T("Report_Recent_Empty", "저장된 최근 보고서가 없습니다."),
                IsEnabled = false,
            });
        }
        else
        {
            // Entries carry the connection they were generated under.
            // Never hide them, but mark the ones of another connection;
            // a click only reveals files.
            var connId = VM.CurrentSession?.Info is { } connInfo
                ? ReportConnectionIdentity.From(connInfo).Key
                : null;
            // connId is null when no session is open; CanRestore decides for each entry whether it
            // gets the other-connection tooltip.
            foreach (var entry in loaded.Entries)
            {
                // The local creation time is formatted as year-month-day hour:minute, followed by
                // the kind and the connection label; targets are appended after a middle dot only
                // when at least one exists.
                var header = L.F("Report_Recent_Item", "{0}  [{1}]  {2}",
                    entry.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    entry.Kind, entry.ConnectionLabel);
                if (entry.Targets.Count > 0)
                    header += "  ·  " + string.Join(", ", entry.Targets);
                var item = new MenuItem { Header = header };
                var captured = entry;
                // Each menu item reveals only its own entry's saved files.
                item.Click += (_, _) => OpenRecentReportEntry(captured);
                // Entries from another connection stay clickable and are only marked with a
                // tooltip, because a click reveals files and never touches a session.
                if (!RecentReportStore.CanRestore(entry, connId))
                    item.ToolTip = L.T("Report_Recent_OtherConn",
                        "지금 접속과 다른 접속에서 만든 보고서입니다 — 파일과 폴더만 열 수 있습니다.");
                menu.Items.Add(item);
            }
        }
        // The menu is anchored to the clicked button, or to the window when the sender is not a
        // UIElement.
        menu.PlacementTarget = sender as UIElement ?? this;
        menu.IsOpen = true;
    }

    /// <summary>Reveal a recent report's saved file. Files only — safe in
    /// any connection state.</summary>
    private void OpenRecentReportEntry(RecentReportEntry entry)
    {
        try
        {
            // The first non-blank path that still exists on disk wins, so the order of Files
            // decides which file is selected.
            var file = entry.Files.FirstOrDefault(
                f => !string.IsNullOrWhiteSpace(f) && File.Exists(f));
            if (file is not null)
            {
                // Reveal the file in Explorer (works for .md/.html/.pdf/.xlsx).
                Process.Start("explorer.exe", $"/select,\"{file}\"");
                VM.StatusBar = L.F("Report_Recent_Opened", "열었습니다 — {0}", file);
                return;
            }
            // If none of the files remain, the report folder is opened instead, through shell
            // execute so the default file manager handles it.
            if (!string.IsNullOrWhiteSpace(entry.Folder) && Directory.Exists(entry.Folder))
            {
                Process.Start(new ProcessStartInfo(entry.Folder) { UseShellExecute = true });
                VM.StatusBar = L.F("Report_Recent_Opened", "열었습니다 — {0}", entry.Folder);
                return;
            }
            // Neither files nor folder exist any more: only a status message is shown and nothing
            // is opened.
            VM.StatusBar = L.T("Report_Recent_Gone",
                "이 보고서의 파일과 폴더가 디스크에 더 없습니다.");
        }
        catch (Exception ex)
        {
            // Failures from Process.Start end up in the status bar instead of escaping the click
            // handler.
            VM.StatusBar = L.F("Report_OpenFolder_Failed",
                "폴더를 열지 못했습니다 — {0}", ex.Message);
        }
    }

    private void ReportOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Takes the folder of the first recent entry, in store order, that is non-blank and still
        // exists.
        var recentFolder = _recentStore.Load().Entries
            .Select(x => x.Folder)
            .FirstOrDefault(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f));
        var createdNow = false;
        // Without a usable recent folder, the default export folder is used.
        var folder = recentFolder ?? ReportExportPaths.DefaultFolder();
        // The 📂 "보고서 폴더" button has to OPEN something even before the
        // first export, when no recent folder exists.
        if (recentFolder is null)
        {
            try
            {
                // createdNow is true only when this call created the directory, and it selects the
                // "created" status message below.
                if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); createdNow = true; }
            }
            catch (Exception ex)
            {
                VM.StatusBar = L.F("Report_OpenFolder_Failed",
                    "폴더를 열지 못했습니다 — {0}", ex.Message);
                // Stops here so the shell is never asked to open a folder that could not be
                // created.
                return;
            }
        }
        try
        {
            // Shell execute on a directory path opens it in the system file manager.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            VM.StatusBar = createdNow
                ? L.F("Report_OpenFolder_Created",
                    "내보내기 폴더가 없어 새로 만들어 열었습니다 — {0}", folder)
                : L.F("Report_OpenFolder_Opened", "내보내기 폴더를 열었습니다 — {0}", folder);
        }
        catch (Exception ex)
        {
            VM.StatusBar = L.F("Report_OpenFolder_Failed",
                "폴더를 열지 못했습니다 — {0}", ex.Message);
        }
    }

    private async Task OpenInDiagramWindowAsync(DiagramGraph graph, string? miniSpecHtml,
        DiagramAnalysisContext? context = null)
    {
        // This plain variant passes no call graph, tuning result or label, and zero compile
        // errors; only the graph, mini-spec and context are shown.
        var win = EnsureDiagramWindow();
        await win.ShowDiagramAsync(graph, miniSpecHtml, null, null, null, 0, null, context);
    }

    // ── Diagram Navigation (from within diagram window) ──
    private async void OnDiagramNavigateRequested(string objectName, string objectType)
    {
        // Without an object repository there is no way to fetch DDL, so the request is ignored
        // without a status update.
        if (VM.ObjectRepo == null) return;
        VM.StatusBar = L.F("Status_DiagramNavigating", "{0} 다이어그램 이동 중...", objectName);

        try
        {
            // Find the node in the tree to get owner info
            var node = VM.EnumerateObjectNodes()
                .FirstOrDefault(n => string.Equals(n.OracleObj.Name, objectName, StringComparison.OrdinalIgnoreCase)
                    && MatchesObjectType(n.OracleObj.Type, objectType));

            // The tree node is matched by case-insensitive name plus MatchesObjectType; the first
            // match in enumeration order wins.
            string ddl;
            PlSqlObjectType plsqlType;
            OracleObjectType navType;
            string navOwner;

            // Tree path: a node type that MapPlSqlType cannot map to a PL/SQL kind stops
            // navigation with a status message.
            if (node?.OracleObj != null)
            {
                var mapped = MapPlSqlType(node.OracleObj.Type);
                if (mapped == null)
                {
                    VM.StatusBar = L.F("Status_UnsupportedType", "{0}: 지원하지 않는 타입", objectName);
                    return;
                }
                plsqlType = mapped.Value;
                navType = node.OracleObj.Type;
                navOwner = node.OracleObj.Owner ?? string.Empty;
                // The node's owner is passed so the DDL is read from that object's schema.
                ddl = await VM.ObjectRepo.GetDdlAsync(node.OracleObj.Type, objectName, node.OracleObj.Owner);
            }
            else
            {
                // Fallback: use the objectType string directly
                plsqlType = objectType.ToLower() switch
                {
                    "function" => PlSqlObjectType.Function,
                    "package" => PlSqlObjectType.Package,
                    "packagebody" => PlSqlObjectType.PackageBody,
                    "trigger" => PlSqlObjectType.Trigger,
                    _ => PlSqlObjectType.Procedure
                };

                // Fallback path: the lowercased type string picks the PL/SQL kind, and unknown
                // strings become Procedure; PackageBody maps to OracleObjectType.Package, the
                // owner is left empty and GetDdlAsync is called without one.
                var oracleType = plsqlType switch
                {
                    PlSqlObjectType.Function => OracleObjectType.Function,
                    PlSqlObjectType.Package => OracleObjectType.Package,
                    PlSqlObjectType.PackageBody => OracleObjectType.Package,
                    PlSqlObjectType.Trigger => OracleObjectType.Trigger,
                    _ => OracleObjectType.Procedure
                };

                navType = oracleType;
                navOwner = string.Empty;
                ddl = await VM.ObjectRepo.GetDdlAsync(oracleType, objectName);
            }

            // Blank DDL ends navigation here, before parsing.
            if (string.IsNullOrWhiteSpace(ddl))
            {
                VM.StatusBar = L.F("Status_DdlFetchFailedFor", "{0} DDL 조회 실패", objectName);
                return;
            }

            // Parse
            var parser = new PlSqlParser();
            // Parsed with the kind resolved above, so a package body is parsed as a body even
            // though its Oracle type is Package.
            var plsqlObj = parser.Parse(objectName, plsqlType, ddl);

            // Generate diagrams
            var (graph, miniSpecHtml, context) = await BuildTableInOutAsync(plsqlObj, ddl);

            // Tuning context — same target the object-tree right-click
            // uses, so the 튜닝 tab works regardless of entry point.
            var navTarget = new PlSqlTuningTarget(navOwner, objectName, navType);
            // The optimizer gets the Oracle type as its enum name string and the same owner, which
            // may be empty, as the tuning target.
            var tuning = new PlSqlOptimizer().Analyze(objectName, navType.ToString(), navOwner, ddl);
            var callGraph = BuildCallGraph(objectName, ddl);
            var label = L.F("Win_Diagram_TuningObject", "{0} · {1} · 소유자 {2}",
                objectName, navType, string.IsNullOrWhiteSpace(navOwner) ? "-" : navOwner);
            // The compile-error count stays 0 when the lookup throws; it only feeds an advisory
            // banner, so failure must not block the diagram.
            var navCompileErrors = 0;
            try
            {
                var ce = await VM.ObjectRepo.GetCompileErrorsAsync(objectName, navType, navOwner);
                navCompileErrors = ce.Rows.Count;
            }
            catch { /* banner is advisory */ }

            // _lastTuningTarget is updated before the window is shown, so later tuning actions act
            // on the object navigated to.
            _lastTuningTarget = navTarget;
            // The null-forgiving operator relies on the diagram window already existing, as this
            // request comes from within it.
            await _diagramWindow!.ShowDiagramAsync(graph, miniSpecHtml, callGraph, tuning, label,
                navCompileErrors, null, context);

            VM.StatusBar = L.F("Status_DiagramNavigated", "{0} 다이어그램 이동 완료", objectName);
        }
        catch (Exception ex)
        {
            // Any failure from fetching, parsing or building ends up here as a status message.
            VM.StatusBar = L.F("Status_NavigateFailed", "이동 실패: {0}", ex.Message);
        }
    }

    private async Task<(DiagramGraph graph, string? miniSpecHtml, DiagramAnalysisContext context)>
        BuildTableInOutAsync(PlSqlObject obj, string? sourceText = null)
    {
        // 1) Try to enrich diagrams with PK and full column inventory, so the
        //    generated TABLE columns show 🔑 PK and all real columns (not just
        //    the ones referenced in the source).
        Dictionary<string, TableKeyInfo>? keyInfos = null;
        // keyInfos and columnInfos stay null when there is no session or the object accesses no
        // tables, and the generators then receive null.
        Dictionary<string, List<ColumnInfo>>? columnInfos = null;
        string? columnFailure = null;
        if (VM.CurrentSession is { } session)
        {
            // Table names are de-duplicated case-insensitively, so a table accessed several times
            // is queried only once.
            var tableNames = obj.TableAccesses.Select(t => t.TableName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (tableNames.Count > 0)
            {
                // Route delegated/synonym access to the owner's dictionary
                // queries too, so tables read through a synonym still get
                // their columns.
                var tableOwner = string.IsNullOrWhiteSpace(obj.Owner) ? null : obj.Owner;
                // A failed key lookup leaves keyInfos null; the graph then relies on what the
                // source alone shows.
                try
                {
                    var keySvc = new KeyInferenceService(session);
                    keyInfos = await keySvc.GetKeyInfosAsync(tableNames, tableOwner);
                }
                catch { /* fall through — keys will be heuristic from source */ }

                var colSvc = new TableColumnService(session);
                try
                {
                    columnInfos = await colSvc.GetColumnsForTablesAsync(tableNames, tableOwner);
                }
                catch (Exception ex)
                {
                    // One DDL read (synonym/DB-link) failed and the batch
                    // aborted — retry per table and KEEP every success
                    // instead of silently collapsing the panel to empty.
                    columnFailure = ex.Message;
                    // The retry dictionary is case-insensitive, like the name list, so lookups by
                    // table name ignore case.
                    var partial = new Dictionary<string, List<ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var tbl in tableNames)
                    {
                        try
                        {
                            var ci = await colSvc.GetColumnsAsync(tbl, tableOwner);
                            // Tables that return zero columns are left out, just like tables whose
                            // read throws.
                            if (ci.Count > 0) partial[tbl] = ci;
                        }
                        catch { /* that table's DDL is genuinely unreadable */ }
                    }
                    // If every per-table retry fails, columnInfos stays null, while columnFailure
                    // still carries the batch error message for the panel.
                    if (partial.Count > 0) columnInfos = partial;
                }
            }
        }

        // 2) TABLE IN/OUT diagram
        var diagGen = new TableInOutGenerator();
        // The graph uses only the key information; the mini-spec below uses both columns and keys.
        var graph = diagGen.Generate(obj, keyInfos);

        // 3) Mini-spec HTML
        var specGen = new MiniSpecHtmlGenerator();
        var miniSpecHtml = specGen.Generate(obj, columnInfos, keyInfos);

        // 4) Analysis context for the enrichment side panel, with the
        //    source text of the analysed object.
        var analysis = new DiagramAnalysisContext
        {
            Object = obj,
            SourceText = string.IsNullOrWhiteSpace(sourceText) ? obj.SourceCode : sourceText,
            KeyInfos = keyInfos,
            ColumnInfos = columnInfos,
            ColumnInfoFailure = columnFailure
        };

        // SourceText falls back to obj.SourceCode when the passed text is null or blank.
        return (graph, miniSpecHtml, analysis);
    }

    private static string AppVersion()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // InformationalVersion may carry a + metadata suffix; strip it.
        var info = System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(asm)
            ?.InformationalVersion;
        // Keeps only the text before the first '+'; a '+' at index 0 leaves the string unchanged,
        // because plus > 0 is required.
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            return plus > 0 ? info[..plus] : info;
        }
        // Without an informational version, the first three parts of the assembly version are
        // used, and "0.1.0" when that is missing too.
        return asm.GetName().Version?.ToString(3) ?? "0.1.0";
    }


    /// <summary>
    /// Returns null after showing a message when no object node is selected or no repository
    /// exists, so callers only need a null check.
    /// </summary>
    private ObjectTreeNode? GetSelectedPlSqlNode()
    {
        var node = ObjectTreeView.SelectedItem as ObjectTreeNode;
        if (node == null || node.Type != NodeType.Object)
        {
            System.Windows.MessageBox.Show(this,
                L.T("Win_MainWindow_SelectTreeItemFirst_Message", "오브젝트 트리에서 항목을 먼저 선택하세요."),
                L.T("Win_MainWindow_Diagram_Title", "다이어그램"));
            return null;
        }
        if (VM.ObjectRepo == null)
        {
            System.Windows.MessageBox.Show(this,
                L.T("Win_MainWindow_NeedOracleConnect_Message", "먼저 Oracle에 연결하세요."),
                L.T("Win_MainWindow_Diagram_Title", "다이어그램"));
            return null;
        }
        return node;
    }


    private static PlSqlObjectType? MapPlSqlType(OracleObjectType type) =>
        PlSqlTuningTargetResolver.MapPlSqlType(type);

    /// <summary>
    /// Any type name other than the four listed matches every object type, so the name alone
    /// decides the match.
    /// </summary>
    private static bool MatchesObjectType(OracleObjectType objType, string typeName) =>
        typeName.ToLowerInvariant() switch
        {
            "function" => objType == OracleObjectType.Function,
            "procedure" => objType == OracleObjectType.Procedure,
            "package" => objType == OracleObjectType.Package,
            "trigger" => objType == OracleObjectType.Trigger,
            _ => true,
        };


    /// <summary>
    /// Builds a small modal window in code and returns the text only when OK was clicked; closing
    /// the window any other way returns null.
    /// </summary>
    private string? ShowInputBox(string message, string title = "입력", string defaultValue = "")
    {
        var txt = new TextBox { Text = defaultValue, Height = 26, Margin = new Thickness(12, 6, 12, 6),
            Background = (Brush)FindResource("BackgroundMid"), Foreground = (Brush)FindResource("ForegroundBrush") };
        var okBtn = new Button { Content = L.T("Common_Ok", "확인"), Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 10), HorizontalAlignment = HorizontalAlignment.Right };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = message, Margin = new Thickness(12, 12, 12, 0), Foreground = (Brush)FindResource("ForegroundBrush"), TextWrapping = TextWrapping.Wrap });
        sp.Children.Add(txt);
        sp.Children.Add(okBtn);
        var win = new Window { Title = title, Content = sp, Width = 340, Height = 148, Owner = this, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("BackgroundDark") };
        var confirmed = false;
        // confirmed is set before Close, so its value is already true when ShowDialog returns;
        // IsDefault lets Enter trigger the same click.
        okBtn.Click += (_, _) => { confirmed = true; win.Close(); };
        win.ShowDialog();
        return confirmed ? txt.Text : null;
    }


    // ── Create Table (diagram-driven DDL builder) ──
    private async void CreateTable_Click(object sender, RoutedEventArgs e)
    {
        if (VM.CurrentSession == null)
        {
            System.Windows.MessageBox.Show(this,
                L.T("Win_MainWindow_NeedOracleConnect_Message", "먼저 Oracle에 연결하세요."),
                L.T("Win_CreateTable_Title", "테이블 만들기"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var builder = new CreateTableDialog { Owner = this };
        var dialogResult = builder.ShowDialog();
        // ShowDialog returns a nullable bool, and only an explicit true continues.
        if (dialogResult != true) return;

        var ddl = builder.GeneratedDdl;
        if (string.IsNullOrWhiteSpace(ddl)) return;

        // Show the DDL in a new SQL tab so the user can review it
        var targetTab = _editor.NewTab(ddl, "CREATE_" + builder.TableNameText);
        // When no tab could be opened, nothing is executed.
        if (targetTab == null) return;

        var confirm = System.Windows.MessageBox.Show(this,
            L.T("Win_MainWindow_RunDdlConfirm_Message", "DDL을 지금 실행하시겠습니까?"),
            L.T("Win_CreateTable_Title", "테이블 만들기"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm == MessageBoxResult.Yes)
        {
            // The DDL is added to history only when the user confirms, right before it runs in the
            // new tab.
            AddToHistory(ddl);
            await targetTab.ExecuteSqlAsync(ddl).ConfigureAwait(true);
        }
    }

    // ── Create Index ──
    private void CreateIndex_Click(object sender, RoutedEventArgs e)
    {
        // Try to get table name from selected tree node
        var node = ObjectTreeView.SelectedItem as ObjectTreeNode;
        // The template uses the selected object's name, or the MY_TABLE placeholder; it is only
        // opened in a tab and never executed.
        var tableName = node?.Type == NodeType.Object ? node.OracleObj?.Name ?? "MY_TABLE" : "MY_TABLE";
        var sql = $"CREATE INDEX IDX_{tableName}_COL1\n  ON {tableName} (COL1)\n  TABLESPACE USERS;";
        _editor.NewTab(sql, "CREATE INDEX");
    }

    private void TabHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click renames the tab; single clicks pass through untouched.
        if (e.ClickCount != 2) return;
        if (sender is FrameworkElement fe && fe.DataContext is QueryTabViewModel vm)
        {
            var newName = Helpers.InputDialog.Show(this,
                L.T("Dlg_RenameTab_Prompt", "새 이름:"),
                L.T("Dlg_RenameTab_Title", "탭 이름 변경"),
                vm.Title);
            // A blank or cancelled input keeps the current title.
            if (!string.IsNullOrWhiteSpace(newName))
                vm.Title = newName;
            // The event is marked handled only when the sender really was a tab header bound to a
            // query tab.
            e.Handled = true;
        }
    }

    /// <summary>
    /// RowLimitBox may be null, in which case a null index is passed to the policy.
    /// </summary>
    private int GetRowLimit() =>
        RowLimitPolicy.FromComboIndex(RowLimitBox?.SelectedIndex);

    private void RowLimit_Changed(object sender, SelectionChangedEventArgs e)
    {
        var limit = GetRowLimit();
        // Apply to all open tabs
        foreach (var tab in VM.QueryTabs.OfType<QueryTabViewModel>())
        {
            // The new limit is pushed to every open query tab, not only the active one.
            tab.RowLimit = limit;
        }
        // Persist the user's choice so later tab switches keep it.
        if (!_restoringRowLimit)
        {
            // The setting is saved only while _restoringRowLimit is false.
            AppSettings.Instance.ResultRowLimit = limit;
            AppSettings.Instance.Save();
        }
        // A manual choice overrides the 50K-normalize — mute the one-time hint
        // by keeping it hidden; the hint reappears on the next normalize.
        VM.IsRowLimitNormalized = false;
        // The unlimited value gets its own warning message; any other value is shown with
        // thousands separators.
        VM.StatusBar = limit == RowLimitPolicy.Unlimited
            ? L.T("Status_RowLimitAll", "행수 제한: 전체 — 큰 표는 오래 걸릴 수 있어요")
            : L.F("Status_RowLimitN", "행수 제한: {0:N0}행", limit);
    }

    /// <summary>Index of the combo item for a limit.</summary>
    private static int RowLimitIndexOf(int limit) => RowLimitPolicy.ToComboIndex(limit);

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // The version comes from AppVersion, so it matches the informational version without its
        // '+' suffix.
        System.Windows.MessageBox.Show(this,
            $"MelraFen v{AppVersion()}\n\n"
            + L.T("About_License_Freeware", "프리웨어 — 개인·업무용 무료") + "\n"
            + L.T("About_License_Hint", "도움말 메뉴에서 「라이선스 전문 보기」·「서드파티 고지 보기」로 여실 수 있습니다.") + "\n\n"
            + "WPF Multi-DB SQL IDE\n"
            + ".NET 8 / AvalonEdit / D3.js / Mermaid.js\n\n"
            + "Features: 멀티 탭 SQL 에디터, 실행계획, 최적화 힌트,\n"
            + "TABLE IN/OUT 다이어그램, 의존성 그래프, 미니 스펙",
            "MelraFen", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ── Help → 라이선스 전문 / 서드파티 고지: bundled docs open in the
    // shell.
    private void LicenseOpen_Click(object sender, RoutedEventArgs e)
    {
        var lang = LocalizationManager.Current; // "ko" | "en" | "ja"
        // Any language other than "ja" or "en" falls back to the Korean EULA.
        var file = lang switch { "ja" => "EULA-ja.txt", "en" => "EULA-en.txt", _ => "EULA-ko.txt" };
        OpenBundledDocument(Path.Combine("Resources", "licenses", file),
            L.T("About_License_Open", "라이선스 전문 보기"));
    }

    private void ThirdPartyOpen_Click(object sender, RoutedEventArgs e)
    {
        OpenBundledDocument(Path.Combine("Resources", "THIRD-PARTY-NOTICES.txt"),
            L.T("About_ThirdParty_Open", "서드파티 고지 보기"));
    }

    private void OpenBundledDocument(string relativePath, string title)
    {
        // The path is resolved against the application base directory, not the current working
        // directory.
        var full = Path.Combine(AppContext.BaseDirectory, relativePath);
        try
        {
            // A missing document shows a warning with the full path, so the location it looked in
            // is visible.
            if (!File.Exists(full))
            {
                System.Windows.MessageBox.Show(this,
                    L.F("About_Doc_Missing", "문서를 찾지 못했습니다:\n{0}", full),
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Shell execute opens the document with the program associated with its file type.
            Process.Start(new ProcessStartInfo { FileName = full, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Errors from launching the program are shown as a warning alert that includes the
            // exception.
            ErrorAlert.Show(this, string.Empty, title, ex.Message,
                AlertSeverity.Warning, exception: ex);
        }
    }
}
