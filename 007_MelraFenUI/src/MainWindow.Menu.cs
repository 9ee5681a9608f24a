/*
 * Handles the main window's menu and context-menu commands. The object-tree context menu shows or
 * hides its items according to the selected node. Other commands open tool tabs, dialogs and
 * windows, such as the query wizard, code generator, help, monitors, DDL harvest and table
 * capacity. Another group acts on the active SQL tab's result grid: export, text filter, saving or
 * reverting edits, INSERT generation, and commit or rollback. PL/SQL objects are compiled with
 * ALTER ... COMPILE, and ShowPlSqlErrorsForAsync then queries their compile errors and shows any
 * rows in a new editor tab. The wizard and code generator reuse an existing tab found by its tool
 * key, and the help window stays in _helpWindow until it closes.
 */
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelraFen.Core.Capabilities;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.SqlBuilder;
using MelraFen.UI.Controls;
using MelraFen.UI.Controllers;
using MelraFen.UI.Helpers;
using MelraFen.UI.ViewModels;
using MelraFen.UI.Views;
using MenuItem = System.Windows.Controls.MenuItem;

namespace MelraFen.UI;
public partial class MainWindow
{
    // 테이블/뷰에서만 보이고, CRUD 뼈대는 테이블에서만 만든다 — 뷰는 툴팁으로 안내.
    private static void VisCrud(MenuItem el, bool isTable, bool isView)
    {
        // The item is visible for both tables and views but enabled only for tables. A view gets
        // an explanatory tooltip, and a table gets null so a tip left over from an earlier view
        // opening does not linger.
        Vis(el, isTable || isView);
        el.IsEnabled = isTable;
        el.ToolTip = isView
            ? Themes.L.T("Tip_ViewCrudDisabled", "뷰에는 이 뼈대를 아직 만들지 않아요. 이 뷰에 데이터를 넣거나 바꿀 수 있는지는 확인하지 못했어요.")
            : null;
    }

    private void TreeContextMenu_Opening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        var node = ObjectTreeView.SelectedItem as ObjectTreeNode;
        var isCat = node?.Type == NodeType.Category;
        // A category node is typed as Table, but isCat then forces isTable, isView, isPls and
        // hasObj to false, so only the always-visible items remain. With no selection, node is
        // null, so isCat is false and t falls back to Table: isTable comes out true while hasObj
        // is false.
        var t = isCat ? OracleObjectType.Table : (node?.ObjectType ?? OracleObjectType.Table);
        var isTable = !isCat && t == OracleObjectType.Table;
        var isView = !isCat && t == OracleObjectType.View;
        var hasObj = !isCat && node != null;
        // The `is ... or ...` pattern binds before `&&`, so this reads as !isCat and (t is one of
        // the four PL/SQL kinds).
        var isPls = !isCat && t is OracleObjectType.Procedure or OracleObjectType.Function or OracleObjectType.Package or OracleObjectType.Trigger;

        // 오브젝트 열기.
        Vis(CmiDdl, hasObj); Vis(CmiViewData, isTable || isView); Vis(CmiDesc, hasObj);
        // The designer panel is offered for tables only, not views, unlike the data and SELECT
        // items above.
        Vis(CmiDesignerPanel, isTable);
        Vis(CmiOpenSource, isPls); Vis(CmiObjUsageSearch, hasObj);
        // SQL 생성(SELECT/CRUD).
        Vis(SepSqlGen, isTable || isView); Vis(CmiGenSelect, isTable || isView);
        // VisCrud gives views the disabled-with-tooltip state, while Vis would simply show or hide
        // the item.
        VisCrud(CmiGenInsert, isTable, isView); VisCrud(CmiGenUpdate, isTable, isView); VisCrud(CmiGenDelete, isTable, isView);
        // 설계 — 테이블 설계/코드 생성기는 테이블, 다이어그램은 PL/SQL.
        Vis(CmiTableDesigner, isTable); Vis(CmiCodeGen, isTable);
        // Each separator follows the same flag as its items, so a hidden group leaves no stray
        // divider.
        Vis(SepDiagram, isPls);
        Vis(CmiPlSqlTuning, isPls); Vis(CmiTableInOut, isPls); Vis(CmiDepGraph, isPls);
        // 생성.
        Vis(SepCreate, true);
        Vis(CmiCreateTable, true);
        // 공용.
        Vis(SepCommon, true);
        Vis(CmiCopyName, hasObj); Vis(CmiRefresh, true);
        // PL/SQL 컴파일.
        Vis(SepCompile, isPls); Vis(CmiCompile, isPls); Vis(CmiCompileErrors, isPls);
        // 테이블 용량 산정.
        Vis(SepCapacity, isTable); Vis(CmiCapacity, isTable);
    }

    /// <summary>
    /// Collapsed rather than Hidden, so hidden menu items take no space and leave no gaps.
    /// </summary>
    private static void Vis(FrameworkElement el, bool show) =>
        el.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

    private void TableCapacity_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSession(out var s, "먼저 Oracle 데이터베이스에 연결해 주세요.", "용량 산정")) return;
        // The property pattern requires the selected item to be a tree node with a non-null
        // OracleObj; otherwise the click does nothing.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode { OracleObj: { } obj }) return;
        // Owner and name are copied into locals before the factory lambda, so the dialog uses the
        // values from click time.
        var owner = obj.Owner;
        var table = obj.Name;
        _tools.Open(() => new TableCapacityDialog(s, owner, table));
    }

    private void QueryWizard_Click(object sender, RoutedEventArgs e)
    {
        // The wizard is single-instance: if a tab with WizardToolKey is already open, it is only
        // reselected.
        var existing = VM.QueryTabs.OfType<ToolTab>().FirstOrDefault(t => t.ToolKey == WizardToolKey);
        if (existing != null) { VM.SelectedTab = existing; return; }

        // The receiver only loads the wizard's SQL into the editor without running it. It returns
        // false when _editor.SetSql gives no tab, so the handoff can tell that delivery failed.
        var handoff = new SqlHandoff();
        // 결과 없이 에디터에 띄워 검토.
        handoff.SetReceiver(sql =>
        {
            var tab = _editor.SetSql(sql);
            bool ok = tab != null;
            if (tab != null) VM.SelectedTab = tab;
            return ok;
        });
        // The panel gets getter delegates rather than values, so it reads the current repository,
        // table names and schemas each time it needs them.
        var panel = new QueryWizardPanel(() => VM.ObjectRepo, () => VM.GetTableNames(), () => VM.AvailableSchemas, handoff);
        var tab = VM.OpenToolTab(panel, Themes.L.T("Wiz_Title", "쿼리 위저드"), WizardToolKey);
        // The close request runs CloseTabCommand on the tab captured here, so the panel never
        // needs a reference to the view model.
        panel.CloseRequested += (_, _) => VM.CloseTabCommand.Execute(tab);
    }

    private void CodeGen_Click(object sender, RoutedEventArgs e) => OpenCodeGenTab(win =>
    {
        // Only object nodes of table or view kind set a target; otherwise the generator opens with
        // its previous or default input. A null OracleObj gives an empty name.
        if (ObjectTreeView.SelectedItem is ObjectTreeNode { Type: NodeType.Object } node
            && node.ObjectType is OracleObjectType.Table or OracleObjectType.View)
            win.SetTargetTable(node.OracleObj?.Name ?? string.Empty, node.OracleObj?.Owner);
    });

    /// <summary>쿼리 결과/SQL 컨텍스트 메뉴의 "DAO/DTO 생성" — 선택된 SQL을 micro-ORM 코드로.</summary>
    private void GenCodeFromResult_Click(object sender, RoutedEventArgs e)
        => OpenCodeGenFromEditor(MenuSql(sender));

    /// <summary>편집기(SQL/CREATE/Script) 선택 구간으로 코드 생성기를 SQL 모드로 연다.</summary>
    public void OpenCodeGenFromEditor(string? sql) => OpenCodeGenTab(win => win.InitSqlMode(sql));

    /// <summary>코드 생성기 도구 창을 연다 — 이미 열려 있으면 그 탭을 다시 활성화해 입력을 적용한다.</summary>
    private void OpenCodeGenTab(Action<CodeGenPanel> applyInputs)
    {
        var existing = VM.QueryTabs.OfType<ToolTab>().FirstOrDefault(t => t.ToolKey == CodeGenToolKey);
        // When the tab already exists, the new inputs are applied to its panel before it is
        // reselected. Tree and editor entry points therefore share one generator.
        if (existing?.Panel is CodeGenPanel existingWin) { applyInputs(existingWin); VM.SelectedTab = existing; return; }

        // The session is passed as a delegate, so the panel always follows VM.CurrentSession
        // instead of the session current at creation.
        var win = new CodeGenPanel(() => VM.CurrentSession);
        // Inputs are applied before the tab is opened, so the panel is populated when it first
        // appears.
        applyInputs(win);
        var tab = VM.OpenToolTab(win, Themes.L.T("Win_CodeGen_Title", "코드 생성기"), CodeGenToolKey);
        win.CloseRequested += (_, _) => VM.CloseTabCommand.Execute(tab);
    }

    // 도움말 창은 도구 탭이 아니라 **단일 인스턴스 Window**(이미 열려 있으면 활성화).
    private void HelpViewer_Click(object sender, RoutedEventArgs e)
    {
        if (_helpWindow != null)
        {
            // A minimized window is restored first, because Activate alone would leave it
            // minimized.
            if (_helpWindow.WindowState == WindowState.Minimized) _helpWindow.WindowState = WindowState.Normal;
            _helpWindow.Activate();
            return;
        }
        _helpWindow = new Views.HelpViewerWindow { Owner = this };
        // Clearing the field on Closed is what lets the next click create a fresh window instead
        // of activating a closed one.
        _helpWindow.Closed += (_, _) => _helpWindow = null;
        _helpWindow.Show();
    }

    private void ShowSqlHistory_Click(object sender, RoutedEventArgs e)
    {
        // With an empty history, only a message box is shown and no window is built.
        if (_historyService.Entries.Count == 0)
        {
            MessageBox.Show(this, Themes.L.T("Win_MainWindow_NoSqlHistory_Message", "SQL 히스토리가 없습니다."),
                Themes.L.T("Win_SqlHistory_Title", "SQL 히스토리"));
            return;
        }
        var win = new Window
        {
            Title = Themes.L.T("Win_SqlHistory_Title", "SQL 히스토리"),
            Width = 700, Height = 500,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (System.Windows.Media.Brush)FindResource("BackgroundDark")
        };
        // The entries are reversed and copied to a list, so the last entry appears at the top.
        // Later history additions do not change the open list.
        var listBox = new ListBox
        {
            ItemsSource = _historyService.Entries.Reverse().ToList(),
            Background = (System.Windows.Media.Brush)FindResource("BackgroundMid"),
            Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush"),
            BorderThickness = new Thickness(0)
        };
        listBox.SetResourceReference(Control.FontFamilyProperty, "CodeFontFamily");
        listBox.SetResourceReference(Control.FontSizeProperty, "FsCode_M");   // SQL 결과 본문 크기
        var sendBtn = new Button
        {
            Content = Themes.L.T("Win_SqlHistory_Send", "에디터로 전송"),
            Margin = new Thickness(8),
            Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        sendBtn.Click += (_, _) =>
        {
            // Only string items are sent. With nothing selected, the button does nothing and the
            // window stays open.
            if (listBox.SelectedItem is string sql) { _editor.SetSql(sql); win.Close(); }
        };
        var panel = new DockPanel();
        // The button is docked to the bottom and added first. The list box, as the last child,
        // fills the remaining space.
        DockPanel.SetDock(sendBtn, Dock.Bottom);
        panel.Children.Add(sendBtn);
        panel.Children.Add(listBox);
        win.Content = panel;
        // ShowDialog makes the history window modal over the main window.
        win.ShowDialog();
    }

    // ---- 결과 내보내기 ----
    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // If the user declines the truncation confirmation, nothing is exported. A null MenuTarget
        // also makes the call a no-op.
        if (!ConfirmExportIfTruncated(VM.SelectedSqlTab)) return;
        MenuTarget(sender)?.ExportResult(',', "csv",
            Themes.L.T("Export_Csv_Filter", "CSV 파일 (*.csv)|*.csv"));
    }

    private void ExportTsv_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmExportIfTruncated(VM.SelectedSqlTab)) return;
        MenuTarget(sender)?.ExportResult('\t', "tsv",
            Themes.L.T("Export_Tsv_Filter", "TSV 파일 (*.tsv)|*.tsv"));
    }

    private void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmExportIfTruncated(VM.SelectedSqlTab)) return;
        MenuTarget(sender)?.ExportExcel();
    }

    // ---- 결과 필터 ----
    private void ResultFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The finally block refreshes the read-only view even when applying the filter throws.
        try { ApplyResultFilter(); }
        finally { _viewMode?.Refresh(); }   // 필터가 바뀌면 읽기 전용 행 재투영(델리게이트 재호출)
    }

    private void ApplyResultFilter()
    {
        var filterText = ResultFilterBox.Text.Trim();
        // 작업 중인 DataTable — 활성 탭에 종속.
        var dt = VM.SelectedSqlTab?.ResultData;
        if (dt == null) return;

        // An empty or whitespace-only filter clears RowFilter and shows every row again.
        if (string.IsNullOrEmpty(filterText))
        {
            dt.DefaultView.RowFilter = string.Empty;
            UpdateRowLimitBanner();   // 필터 해제 시 단일 경고 갱신
            return;
        }

        // LIKE 와일드카드와 대괄호는 리터럴로, 작은따옴표는 이중으로.
        var pattern = string.Concat(filterText.Select(ch =>
            ch is '[' or ']' or '*' or '%' ? $"[{ch}]" : ch == '\'' ? "''" : ch.ToString()));
        // Every column is cast to string and the conditions are OR'ed, so a row matches when any
        // column contains the text. Example: typing 50% in column AMT gives CONVERT([AMT],
        // 'System.String') LIKE '%50[%]%'. A column name containing ] has it doubled to stay
        // inside the brackets.
        var conditions = dt.Columns.Cast<DataColumn>()
            .Select(c => $"CONVERT([{c.ColumnName.Replace("]", "]]")}], 'System.String') LIKE '%{pattern}%'");

        // If DataView rejects the expression, the filter is dropped rather than leaving the
        // previous one in place.
        try { dt.DefaultView.RowFilter = string.Join(" OR ", conditions); }
        catch { dt.DefaultView.RowFilter = string.Empty; }

        UpdateRowLimitBanner();
    }

    private async void SaveEdits_Click(object sender, RoutedEventArgs e)
    {
        var tab = VM.SelectedSqlTab;
        if (tab == null) return;

        // 테이블명 자동 추출 (FROM 절에서)
        var tableName = ExtractTableName(tab.SqlText);
        // When the FROM clause yields no table name, the user is asked. Cancelling or entering
        // blank text aborts the save.
        if (string.IsNullOrEmpty(tableName))
        {
            tableName = ShowInputBox(Themes.L.T("Dlg_UpdateTable_Prompt", "UPDATE할 테이블명을 입력하세요:"), Themes.L.T("Dlg_UpdateTable_Title", "테이블명"), "")?.Trim();
            if (string.IsNullOrWhiteSpace(tableName)) return;
        }

        // SaveEditsAsync reports how many changed rows were updated out of how many were found.
        var (updated, total) = await tab.SaveEditsAsync(tableName);

        if (total == 0)
            VM.StatusBar = Themes.L.T("Status_NoChangedRows", "변경된 행이 없습니다.");
        else
        {
            VM.StatusBar = Themes.L.F("Status_EditsSaved", "저장 완료 — {0}/{1}행 UPDATE", updated, total);

            // Edit mode is left only when every changed row was saved. A partial save keeps edit
            // mode so the remaining changes stay editable.
            if (updated == total) tab.IsEditMode = false;
        }
    }

    private void RevertEdits_Click(object sender, RoutedEventArgs e)
    {
        var tab = VM.SelectedSqlTab;
        if (tab == null) return;
        // RejectChanges returns every row of the DataTable to its last accepted values, discarding
        // unsaved edits.
        tab.ResultData?.RejectChanges();
        tab.IsEditMode = false;
        VM.StatusBar = Themes.L.T("Status_EditsReverted", "편집 취소 — 원본으로 복원");
    }

    private void GenerateInsertSql_Click(object sender, RoutedEventArgs e)
    {
        // INSERT SQL은 결과 그리드가 보여주는(잘렸을 수 있는) 결과로만 생성 → 잘림 시 확인.
        if (!ConfirmExportIfTruncated(VM.SelectedSqlTab)) return;
        // 이 메뉴가 속한 워크스페이스의 결과 (Tag의 participant) — 활성 탭에 종속.
        var dataTable = MenuTable(sender);
        // Both a missing table and a result with zero rows stop here with a message.
        if (dataTable == null || dataTable.Rows.Count == 0)
        { MessageBox.Show(this, Themes.L.T("Win_MainWindow_NoResultData_Message", "결과 데이터가 없습니다."), Themes.L.T("Win_MainWindow_InsertSqlGen_Title", "INSERT SQL 생성")); return; }

        // When no FROM table is found, the placeholder YOUR_TABLE is used both in the statements
        // and in the new tab's title.
        var tableName = ExtractTableName(MenuSql(sender)) ?? "YOUR_TABLE";
        var columns = dataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        var colList = string.Join(", ", columns);

        var sb = new StringBuilder();
        foreach (DataRow row in dataTable.Rows)
        {
            // Values follow the column order of colList, so each VALUES list lines up with the
            // column list.
            var vals = columns.Select(c => SqlValForInsert(row[c]));
            sb.AppendLine($"INSERT INTO {tableName} ({colList}) VALUES ({string.Join(", ", vals)});");
        }

        var insertSql = sb.ToString();
        // The same text goes both to the clipboard and into a new editor tab.
        System.Windows.Clipboard.SetText(insertSql);
        _editor.NewTab(insertSql, "INSERT_" + tableName);
        VM.StatusBar = Themes.L.F("Status_InsertSqlGenerated", "INSERT SQL 생성 완료 — {0}행 (클립보드 복사 + 새 탭)", dataTable.Rows.Count);
    }

    /// <summary>
    /// Formats a cell as an SQL literal. DBNull gives NULL, O'Brien gives 'O''Brien', and a
    /// DateTime gives TO_DATE with a 24-hour format. True gives 1 and false gives 0. Any other
    /// value uses ToString, which formats numbers under the current culture.
    /// </summary>
    private static string SqlValForInsert(object val)
    {
        if (val == null || val == DBNull.Value) return "NULL";
        if (val is string s) return "'" + s.Replace("'", "''") + "'";
        if (val is DateTime dt) return $"TO_DATE('{dt:yyyy-MM-dd HH:mm:ss}','YYYY-MM-DD HH24:MI:SS')";
        if (val is bool b) return b ? "1" : "0";
        return val.ToString() ?? "NULL";
    }

    /// <summary>FROM 절에서 테이블명 추출</summary>
    private static string? ExtractTableName(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return null;
        // Takes the first FROM followed by an identifier, optionally schema-qualified. "SELECT *
        // FROM hr.emp e" yields hr.emp. For "FROM (SELECT ... FROM emp)", the first FROM fails on
        // the parenthesis, so the match moves on and yields emp.
        var m = System.Text.RegularExpressions.Regex.Match(sql, @"\bFROM\b\s+([A-Za-z_]\w*(?:\.[A-Za-z_]\w*)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    // ---- 모니터링 ----
    private void ShowMonitor_Click(object sender, RoutedEventArgs e)
    {
        // A menu item without a Tag opens the session monitor.
        var tag = (sender as MenuItem)?.Tag?.ToString() ?? "Session";
        // 모니터 종류별 의존 기능 — 없으면 열지 않는다.
        var requires = tag switch
        {
            "Lock" => AppFeature.MonitorLock,
            "Tablespace" => AppFeature.MonitorTablespace,
            _ => AppFeature.MonitorSession,
        };
        // The tag picks the monitor's opening tab (0 sessions, 1 locks, 2 tablespaces).
        _tools.Open(s =>
        {
            var window = new MonitorWindow(s);
            window.MonitorTabs.SelectedIndex = tag switch { "Lock" => 1, "Tablespace" => 2, _ => 0 };
            return window;
        }, false, null, "모니터링", requires);
    }

    private async void CompilePlSql_Click(object sender, RoutedEventArgs e)
    {
        // PL/SQL 개체만 대상 — 다른 개체(테이블 등)에 ALTER PROCEDURE 류를 보내면 ORA 오류.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode { Type: NodeType.Object } node
            || node.OracleObj == null || VM.CurrentSession == null)
        {
            MessageBox.Show(this, Themes.L.T("Win_MainWindow_SelectPlSqlNode_Message", "오브젝트 트리에서 PL/SQL 항목을 선택하세요."), Themes.L.T("Win_MainWindow_Compile_Title", "컴파일"));
            return;
        }
        // Maps the four compilable kinds to their ALTER keyword; any other kind maps to null and
        // is rejected below.
        string? objType = node.OracleObj.Type switch
        {
            OracleObjectType.Procedure => "PROCEDURE",
            OracleObjectType.Function => "FUNCTION",
            OracleObjectType.Package => "PACKAGE",
            OracleObjectType.Trigger => "TRIGGER",
            _ => null,
        };
        if (objType == null)
        {
            MessageBox.Show(this, Themes.L.T("Win_MainWindow_CompileUnsupported_Message", "프로시저, 함수, 패키지, 트리거만 컴파일할 수 있습니다."), Themes.L.T("Win_MainWindow_Compile_Title", "컴파일"));
            return;
        }

        VM.StatusBar = Themes.L.F("Status_Compiling", "{0} 컴파일 중...", node.OracleObj.Name);
        // Owner and name are double-quoted with inner quotes doubled, so owner HR and name A"B
        // become "HR"."A""B". Quoted identifiers are case-sensitive in Oracle, so the stored case
        // is kept. A blank owner gives an unqualified name.
        var quotedName = (string.IsNullOrWhiteSpace(node.OracleObj.Owner) ? "" : "\"" + node.OracleObj.Owner.Replace("\"", "\"\"") + "\".")
            + "\"" + node.OracleObj.Name.Replace("\"", "\"\"") + "\"";
        var result = await VM.CurrentSession.ExecuteAsync($"ALTER {objType} {quotedName} COMPILE");

        // After a successful compile, the error list is still queried, so errors recorded for the
        // object are shown.
        if (result.IsSuccess)
        {
            VM.StatusBar = Themes.L.F("Status_CompileDone", "{0} 컴파일 완료", node.OracleObj.Name);
            // 컴파일 후 오류 목록을 조회한다.
            await ShowPlSqlErrorsForAsync(node.OracleObj.Name, node.OracleObj.Type,
                node.OracleObj.Owner);
        }
        else
        {
            VM.StatusBar = Themes.L.F("Status_CompileFailed", "컴파일 실패: {0}", result.ErrorMessage);
            // 상태 표시줄만으로는 놓치기 쉬우므로 팝업으로도 알린다.
            ErrorAlert.Show(this, "Compile_Error_Title", "컴파일 오류", result.ErrorMessage, AlertSeverity.Error);
        }
    }

    private async void ShowPlSqlErrors_Click(object sender, RoutedEventArgs e)
    {
        // Unlike compile, this does not check the object kind or the session; it only needs an
        // object node with a non-null OracleObj.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode { Type: NodeType.Object, OracleObj: { } } node) { MessageBox.Show(this, Themes.L.T("Win_MainWindow_SelectObject_Message", "오브젝트를 선택하세요."), Themes.L.T("Win_MainWindow_CompileErrorCheck_Title", "컴파일 오류 확인")); return; }
        await ShowPlSqlErrorsForAsync(node.OracleObj.Name, node.OracleObj.Type, node.OracleObj.Owner);
    }

    private void ClearDbmsOutput_Click(object sender, RoutedEventArgs e)
    {
        if (VM.SelectedSqlTab == null) return;
        // Both the text and the flag are reset, so the DBMS output area is cleared and marked as
        // empty.
        VM.SelectedSqlTab.DbmsOutputText = string.Empty;
        VM.SelectedSqlTab.HasDbmsOutput = false;
    }

    private void PlsqlErrorGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking an error row moves the editor caret to that error's line; other item
        // types are ignored.
        if (PlsqlErrorGrid.SelectedItem is PlsqlErrorItem err) _editor.GoToLine(err.Line);
    }

    private async Task ShowPlSqlErrorsForAsync(string name, OracleObjectType type, string? owner = null)
    {
        // Without an object repository, the method returns silently with no status message.
        if (VM.ObjectRepo == null) return;

        System.Data.DataTable errors;
        // A failed lookup is reported in the status bar instead of propagating to the async void
        // callers.
        try { errors = await VM.ObjectRepo.GetCompileErrorsAsync(name, type, owner); }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Status_CompileErrorsFailed", "{0} — 컴파일 오류 조회 실패: {1}", name, ex.Message); return; }

        // The owner-qualified name is used only in status text; the new tab title uses the bare
        // name.
        var qualified = string.IsNullOrWhiteSpace(owner) ? name : owner + "." + name;
        if (errors.Rows.Count == 0)
        {
            VM.StatusBar = Themes.L.F("Status_NoCompileErrors", "{0} — 컴파일 오류 없음 ✓", qualified);
            return;
        }

        // 컴파일 오류는 새 탭의 결과로 표시.
        var tab = _editor.NewTab();
        // If the editor cannot open a tab, the errors are reported only through the status bar
        // count.
        if (tab != null)
        {
            tab.ResultData = errors;
            tab.Title = Themes.L.F("Tab_CompileErrors", "오류_{0}", name);
            tab.SelectedResultTab = 0;  // 첫 결과 탭으로 즉시 전환
            tab.StatusMessage = Themes.L.F("Status_CompileErrorsOnly", "컴파일 오류 {0}건", errors.Rows.Count);
        }
        VM.StatusBar = Themes.L.F("Status_CompileErrorCount", "{0} — 컴파일 오류 {1}건", qualified, errors.Rows.Count);
    }

    private void GoToMultiResult_Click(object sender, RoutedEventArgs e)
    {
        if (VM.SelectedSqlTab == null) return;
        VM.SelectedSqlTab.SelectedResultTab = 5;
    }

    // ---- DDL 일괄 추출 ----
    private void DdlHarvest_Click(object sender, RoutedEventArgs e)
    {
        _tools.Open(s => new DdlHarvestWindow(s));
    }

    // ---- 커밋 / 롤백 ----
    private async void Commit_Click(object sender, RoutedEventArgs e)
    {
        if (VM.SelectedSqlTab == null) return;
        // The statement runs through the selected tab's own execution path. The status text is set
        // once that call completes.
        await VM.SelectedSqlTab.ExecuteSqlAsync("COMMIT");
        VM.StatusBar = Themes.L.T("Status_CommitDone", "COMMIT 완료");
    }

    private async void Rollback_Click(object sender, RoutedEventArgs e)
    {
        if (VM.SelectedSqlTab == null) return;
        await VM.SelectedSqlTab.ExecuteSqlAsync("ROLLBACK");
        VM.StatusBar = Themes.L.T("Status_RollbackDone", "ROLLBACK 완료");
    }

    /// <summary>XAML BindingGroup 이 참조하는 grid별 컨트롤러 (CR 유형별 라우팅).</summary>
    internal ResultGridController? ControllerFor(System.Windows.Controls.DataGrid grid) => _gridRouter?.For(grid);
}
