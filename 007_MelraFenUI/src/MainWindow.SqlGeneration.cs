/*
 * Handles the main window's SQL helpers: restoring the row-limit combo from settings, building
 * SELECT/INSERT/UPDATE/DELETE skeletons from a selected table or view, opening the designer,
 * quick-search, favorites and test-data dialogs, filtering the function and template palettes, and
 * copying result rows in several formats. Most handlers read the current selection from
 * ObjectTreeView or from VM.SelectedSqlTab, report through VM.StatusBar, and hand SQL text to
 * _editor, either as a new tab or at the caret. Skeleton generation runs in a fixed order: it
 * checks the selection, the repository and the object type, loads the columns and any key columns,
 * quotes identifiers, and only then builds text. It stops with a visible warning at the first step
 * that fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelraFen.Core.Models;
using MelraFen.UI.ViewModels;

namespace MelraFen.UI;

public partial class MainWindow : Window
{
    /// <summary>저장된 설정값이 목록에 없으면 최대한 가까운 값으로 바로잡는다.
    /// 바로잡았다는 것을 사용자가 알 수 있게 표시와 도움말을 남긴다.</summary>
    private void RestoreRowLimitFromSettings()
    {
        if (RowLimitBox == null) return; // 창/DataContext 준비 전에 호출되지 않도록 방어
        var saved = Settings.AppSettings.Instance.ResultRowLimit;
        // Normalize maps the saved value onto an entry that exists in the combo list and reports
        // through note how it got there; the chosen value, not the saved one, is what the combo,
        // the tabs and the tip use below.
        var chosen = Core.SqlAnalysis.RowLimitPolicy.Normalize(saved, out var note);
        // The flag is raised only while SelectedIndex is assigned, and the finally block clears it
        // even if that assignment throws, so it can never stay set afterwards.
        _restoringRowLimit = true;
        try { RowLimitBox.SelectedIndex = RowLimitIndexOf(chosen); }
        finally { _restoringRowLimit = false; }

        // Ok and Missing are treated as not needing the marker; any other note from Normalize
        // means the saved value was moved to a different list entry.
        VM.IsRowLimitNormalized = note != Core.SqlAnalysis.RowLimitNote.Ok
                                  && note != Core.SqlAnalysis.RowLimitNote.Missing;
        // Both numbers are formatted with N0 so thousands separators follow the current culture;
        // the tip is built on every call, even when IsRowLimitNormalized is false.
        VM.RowLimitNormalizedTip = Themes.L.F("Res_RowLimit_Normalized_Tip",
            @"저장된 행수 제한 {0:N0}은 목록에 없어서 {1:N0}으로 맞췄어요. 「최대」를 한 번 고르면 이 표시가 사라져요.",
            saved, chosen);

        // 열린 탭(처음 한 번 만들어진 기본 탭)에도 같은 값을 맞춘다 — 탭별 저장값이 예전 값으로 남아 있으면
        // 시작하자마자 콤보와 다른 제한으로 조회되는 일을 막는다.
        foreach (var tab in VM.QueryTabs.OfType<QueryTabViewModel>())
            tab.RowLimit = chosen;
    }

    /// <summary>
    /// TryFindResource is passed rather than FindResource, so a style the decorator asks for that
    /// is not in scope comes back as null instead of throwing.
    /// </summary>
    private void ResultGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // 열 종류별 맞춤과 헤더는 Controls.ResultColumnDecorator에서 만든다.
        Controls.ResultColumnDecorator.Decorate(e, TryFindResource);
    }

    // 실행계획 결과 그리드(ExecPlanGrid) 열 맞춤: PLAN_TABLE_OUTPUT 열 이름을 화면 이름으로 바꾸고 코드 셀 스타일을 입힌다.
    private void ExecPlanGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Only text columns are renamed and styled; any other column type keeps its generated
        // header and look.
        if (e.Column is DataGridTextColumn textCol)
        {
            textCol.Header = e.PropertyName == "PLAN_TABLE_OUTPUT" ? Themes.L.T("Grid_ExecPlanColumn", "실행계획") : e.PropertyName;
            // FindResource throws if CodeCellStyle is not in scope, unlike the TryFindResource
            // lookup used for the main result grid.
            textCol.ElementStyle = (Style)FindResource("CodeCellStyle");
        }
    }

    /// <summary>실행기록에 SQL을 더한다.</summary>
    private void AddToHistory(string sql) => _historyService.Add(sql);

    private void OpenTableDesigner_Click(object sender, RoutedEventArgs e)
    {
        // The designer needs a real table node from the tree and an open session; views, folders
        // and a disconnected state all stop here with a status message.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode node || node.Type != NodeType.Object ||
            node.OracleObj?.Type != OracleObjectType.Table || VM.CurrentSession == null)
        {
            VM.StatusBar = Themes.L.T("Des_NeedTableSelection", "먼저 오브젝트 트리에서 테이블을 선택하고 연결하세요.");
            return;
        }

        var dlg = new Views.TableDesignerWindow(node.OracleObj.Name, node.OracleObj.Owner, VM.CurrentSession) { Owner = this };
        // A cancelled dialog, or one that produced blank DDL, leaves the editor untouched.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.ResultDdl)) return;
        // The tab title tells the two scripts apart, e.g. table EMP gives "CREATE_EMP" for a
        // create script and "ALTER_EMP" otherwise.
        var prefix = dlg.ResultIsCreateScript ? "CREATE_" : "ALTER_";
        _editor.NewTab(dlg.ResultDdl, $"{prefix}{node.OracleObj.Name}");
    }

    /// <summary>
    /// The four menu handlers share one path and differ only in the type string, which must match
    /// one of the cases in GenerateSqlTemplate's switch exactly.
    /// </summary>
    private async void GenSelect_Click(object sender, RoutedEventArgs e) => await GenerateSqlTemplate("SELECT");
    private async void GenInsert_Click(object sender, RoutedEventArgs e) => await GenerateSqlTemplate("INSERT");
    private async void GenUpdate_Click(object sender, RoutedEventArgs e) => await GenerateSqlTemplate("UPDATE");
    private async void GenDelete_Click(object sender, RoutedEventArgs e) => await GenerateSqlTemplate("DELETE");

    /// <summary>SELECT/DML 뼈대용 열 식별자를 인용한다.</summary>
    private static string QuoteColumnIfNeeded(string column)
        => Core.Security.OracleIdentifierQuoter.Quote(column);

    /// <summary>뼈대 생성은 항상 사용자에게 한 번 더 알려 준다 — 직전 상태줄 글을 놓친 경우에도 알 수 있게.</summary>
    private void TemplateWarn(string text)
    {
        // The message box is modal, so the status text is already set while the user reads the
        // same text in the box.
        VM.StatusBar = text;
        MessageBox.Show(this, text, Themes.L.T("Win_SqlTemplateTitle", "SQL 뼈대 만들기"));
    }

    /// <summary>
    /// Builds a CRUD skeleton for the selected table or view and opens it in a new editor tab;
    /// every early exit goes through TemplateWarn, so a failure is never silent.
    /// </summary>
    private async Task GenerateSqlTemplate(string type)
    {
        // 시작할 때 고른 항목만 따진다.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode node
            || node.Type != NodeType.Object
            || node.OracleObj is not { Type: OracleObjectType.Table or OracleObjectType.View })
        {
            TemplateWarn(Themes.L.T("Status_SelectTableOrViewInTree", "테이블이나 뷰를 오브젝트 트리에서 선택하세요."));
            return;
        }

        // 연결을 끊는 동안 들어온 남은 요청은 이 한 곳에서만 거른다.
        if (VM.ObjectRepo is not { } repo) { TemplateWarn(Themes.L.T("Status_SelectTableOrViewInTree", "테이블이나 뷰를 오브젝트 트리에서 선택하세요.")); return; }

        // 시작할 때 고른 항목을 그대로 쓴다. 표시 이름이 아니라 선택에 담긴 소유자·이름이다.
        var selected = node.OracleObj;
        // A view gets only the SELECT skeleton; the other three types stop before any database
        // call.
        if (selected.Type == OracleObjectType.View && type != "SELECT")
        {
            // 뷰에는 SELECT 뼈대만 만든다.
            TemplateWarn(Themes.L.T("Tip_ViewCrudDisabled", "뷰에는 이 뼈대를 아직 만들지 않아요. 이 뷰에 데이터를 넣거나 바꿀 수 있는지는 확인하지 못했어요."));
            return;
        }

        // The bare name and owner are what the repository queries take; the owner-prefixed form
        // from OwnerPrefix is used both in messages and as the table reference in the generated
        // SQL.
        var tbl      = selected.Name;
        var tblFull  = OwnerPrefix(selected);
        var owner    = selected.Owner;

        List<ColumnInfo> cols;
        // Any exception from the column query is shown with its message and ends generation; no
        // partial tab is opened.
        try { cols = await repo.GetColumnsAsync(tbl, owner); }
        catch (Exception ex) { TemplateWarn(Themes.L.F("Status_ColumnLoadFailed", "{0} 컬럼 조회 실패 — {1}", tblFull, ex.Message)); return; }

        // An empty column list also stops, because every skeleton is built from the column names.
        if (cols.Count == 0) { TemplateWarn(Themes.L.F("Status_NoColumns", "{0} — 컬럼을 찾을 수 없습니다.", tblFull)); return; }

        List<string> pkCols;
        // SELECT never uses key columns, so it skips the key query entirely.
        if (type == "SELECT") pkCols = new List<string>();
        else
        {
            // A null result from the optional key lookup is treated as a table with no primary
            // key.
            pkCols = await OptionalAsync(() => repo.GetPrimaryKeyColumnsAsync(tbl, owner)) ?? new List<string>();
        }

        // 열 이름은 인용 규칙에 맞춰 감싼다 — tblFull 은 표시용이다.
        List<string> allColRefs, pkRefs;
        try
        {
            // Quoting can throw ArgumentException, caught below, so no SQL is built from a column
            // name that cannot be quoted.
            allColRefs = cols.Select(c => QuoteColumnIfNeeded(c.ColumnName)).ToList();
            pkRefs = pkCols.Select(QuoteColumnIfNeeded).ToList();
        }
        catch (ArgumentException ex)
        {
            // 이름에 큰따옴표가 섞인 열 — 이유를 알린다.
            TemplateWarn(Themes.L.F("Status_TemplateBadIdentifier", "{0} — 컬럼 이름에 큰따옴표가 있어 SQL 뼈대를 만들 수 없습니다: {1}", tblFull, ex.Message));
            return;
        }
        var tblRef     = tblFull;
        // The SET list is every column that is not a key column, compared case-insensitively; e.g.
        // columns ID, NAME, AGE with key ID give NAME, AGE.
        var valuesCols = allColRefs.Except(pkRefs, StringComparer.OrdinalIgnoreCase).ToList();

        // UPDATE falls back to all columns when every column is a key column, and DELETE falls
        // back to the first column alone when no key was found; e.g. a keyless table with columns
        // A, B gets a DELETE filtered on A only.
        string sql = type switch
        {
            "SELECT" => Core.SqlBuilder.CrudSqlTemplateBuilder.BuildSelect(tblRef, allColRefs),
            "INSERT" => Core.SqlBuilder.CrudSqlTemplateBuilder.BuildInsert(tblRef, allColRefs),
            "UPDATE" => Core.SqlBuilder.CrudSqlTemplateBuilder.BuildUpdate(
                tblRef,
                valuesCols.Count > 0 ? valuesCols : allColRefs,
                pkRefs),
            "DELETE" => Core.SqlBuilder.CrudSqlTemplateBuilder.BuildDelete(
                tblRef,
                pkRefs.Count > 0 ? pkRefs : allColRefs.Take(1).ToList()),
            _ => ""
        };

        // The tab title uses the bare table name without owner, e.g. "UPDATE_EMP".
        _editor.NewTab(sql, $"{type}_{tbl}");
        VM.StatusBar = Themes.L.F("Status_TemplateGenerated", "{0} 템플릿 생성: {1}", type, tblFull);
    }

    private async void QuickSearch_Click(object sender, RoutedEventArgs e)
    {
        // Quick search needs both a live connection and a loaded tree, because its list is built
        // from the tree's object nodes.
        if (!VM.IsConnected || VM.ObjectTree.Count == 0) { MessageBox.Show(this, Themes.L.T("Win_MainWindow_NeedConnectAndTree_Message", "먼저 Oracle에 연결하고 오브젝트 트리를 로드하세요."), Themes.L.T("Win_MainWindow_QuickSearch_Title", "빠른 검색")); return; }
        // The null-forgiving operator relies on every node from EnumerateObjectNodes carrying an
        // OracleObj.
        var items    = VM.EnumerateObjectNodes().Select(n => new Views.QuickObject { Name = n.OracleObj!.Name, TypeLabel = n.OracleObj.Type.ToString(), Icon = n.Icon, ObjectType = n.OracleObj.Type, Owner = n.OracleObj.Owner }).ToList();
        var dlg      = new Views.QuickSearchWindow(items) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SelectedObject is not { } sel) return;

        // VM.ObjectRepo 는 연결 중·종료 중일 수 있다 — 남은 검색 줄만 아무 일도 하지 않게 거른다.
        if (VM.ObjectRepo == null) return;

        try
        {
            // A blank owner becomes null, so the DDL lookup gets no owner and the tab title is
            // just the object name.
            var owner = string.IsNullOrWhiteSpace(sel.Owner) ? null : sel.Owner;
            // When the DDL comes back blank nothing opens and the status bar is left unchanged.
            var ddl    = await VM.ObjectRepo.GetDdlAsync(sel.ObjectType, sel.Name, owner);
            if (!string.IsNullOrWhiteSpace(ddl)) { var title = owner != null ? $"{owner}.{sel.Name}" : sel.Name; _editor.NewTab(ddl, title); VM.StatusBar = Themes.L.F("Status_DdlLoaded", "DDL 로드: {0}", title); }
        }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Status_DdlError", "DDL 오류: {0}", ex.Message); }
    }

    private void AddFavorite_Click(object sender, RoutedEventArgs e)
    {
        // The stored SQL is the selected tab's full text, trimmed; a missing tab or blank text
        // stops before the name prompt.
        var sql = VM.SelectedSqlTab?.SqlText?.Trim();
        if (string.IsNullOrWhiteSpace(sql)) { MessageBox.Show(this, "에디터에 SQL이 없습니다.", "즐겨찾기 추가"); return; }
        var name = Helpers.InputDialog.Show(this, Themes.L.T("Dlg_AddFavorite_Prompt", "즐겨찾기 이름을 입력하세요:"), Themes.L.T("Dlg_AddFavorite_Title", "즐겨찾기 추가"), ""); if (string.IsNullOrWhiteSpace(name)) return;
        // The tag is always the fixed default and the timestamp is local time; a new repository
        // object is created for each add.
        new Core.FavoriteRepository().Add(new SqlFavorite { Name = name.Trim(), Tag = "기본", Sql = sql, CreatedAt = DateTime.Now });
        VM.StatusBar = Themes.L.F("Status_FavoriteAdded", "즐겨찾기 추가: {0}", name.Trim());
    }

    private void OpenFavorites_Click(object sender, RoutedEventArgs e)
    {
        // The current tab's SQL is passed into the dialog; SQL loaded from it replaces the current
        // tab's text through SetSql rather than opening a new tab.
        var dlg = new Views.FavoritesWindow(VM.SelectedSqlTab?.SqlText) { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.LoadedSql)) { _editor.SetSql(dlg.LoadedSql); VM.StatusBar = Themes.L.T("Status_FavoriteLoaded", "즐겨찾기 SQL 로드 완료"); }
    }

    private void ExportMarkdown_Click(object sender, RoutedEventArgs e)
    {
        // Export stops here when the result was cut off and the user does not confirm exporting
        // only part of it.
        if (!ConfirmExportIfTruncated(VM.SelectedSqlTab)) return;
        MenuTarget(sender)?.ExportMarkdown();
    }

    private void TestDataGen_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Views.TestDataGenDialog(VM.CurrentSession) { Owner = this };
        // A selected table pre-fills the dialog as "OWNER.NAME", or just the name when it has no
        // owner; any other selection leaves the field empty.
        if (ObjectTreeView.SelectedItem is ObjectTreeNode node && node.Type == NodeType.Object && node.OracleObj?.Type == OracleObjectType.Table)
        { dlg.TxtTable.Text = string.IsNullOrWhiteSpace(node.OracleObj.Owner) ? node.OracleObj.Name : $"{node.OracleObj.Owner}.{node.OracleObj.Name}"; }
        // The tab title takes the table text as it stands when the dialog closes, so an edited
        // name is reflected.
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.GeneratedSql)) { _editor.NewTab(dlg.GeneratedSql, $"TestData_{dlg.TxtTable.Text.Trim()}"); VM.StatusBar = Themes.L.T("Status_TestDataLoaded", "테스트 데이터 SQL 로드 완료"); }
    }

    private void ResultTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from child selectors such as result grids, so only changes
        // raised by the tab control itself are handled.
        if (!ReferenceEquals(e.Source, ResultTabControl)) return; // 버블된 하위 DataGrid 이벤트 제외
        UpdateRowCount();
        // Indexes 2 and 4 are tied to the tab order, so reordering the result tabs changes which
        // tab triggers rendering or statistics.
        if (ResultTabControl.SelectedIndex == 2) RenderRaKatex(); // RA 탭 진입 시 KaTeX 재렌더링
        if (ResultTabControl.SelectedIndex == 4) ComputeColumnStats(); // 통계 탭 진입 시 열 통계 계산
    }

    //------------------------------------------------------------------
    // '통계' 탭 — 현재 결과 그리드의 각 열을 종류별로 요약한다(Core.Grid.ColumnStatistics).
    //------------------------------------------------------------------
    private void ComputeColumnStats()
    {
        var table = VM.SelectedSqlTab?.ResultData;
        // With no result, or a result with no columns, the stats grid is cleared rather than left
        // showing an earlier result.
        if (table == null || table.Columns.Count == 0) { StatsGrid.ItemsSource = null; return; }
        StatsGrid.ItemsSource = Core.Grid.ColumnStatistics.Compute(table);
    }

    //------------------------------------------------------------------
    // RA 참조 패널 — 함수/템플릿 팔레트 (인라인, 탭 전환 없음)
    //------------------------------------------------------------------
    private static IReadOnlyList<Data.OracleFuncItem>  AllFunctions => Data.OracleFunctionData.All;
    private static IReadOnlyList<Data.SqlTemplateItem> AllTemplates => Data.SqlTemplateData.All;

    /// <summary>
    /// Index 0 of each category list is the localized "All" label, and the filters treat index 0 or
    /// below as no filter, so that label is never compared against real categories.
    /// </summary>
    private void InitRefPanels()
    {
        var fCats = new List<string> { Themes.L.T("Common_All", "전체") };
        // Distinct keeps first-appearance order, so categories show in the same order as the data.
        fCats.AddRange(AllFunctions.Select(f => f.Category).Distinct());
        FuncCategoryBox.ItemsSource    = fCats;
        FuncCategoryBox.SelectedIndex  = 0;
        FuncGrid.ItemsSource           = AllFunctions;

        var tCats = new List<string> { Themes.L.T("Common_All", "전체") };
        tCats.AddRange(AllTemplates.Select(t => t.Category).Distinct());
        TplCategoryBox.ItemsSource   = tCats;
        TplCategoryBox.SelectedIndex = 0;
        TplListBox.ItemsSource       = AllTemplates;
    }

    // ── 함수 팔레트 ──────────────────────────────────────────────────
    private void FuncSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var search = FuncSearchBox.Text.Trim();
        // SelectedIndex is -1 when nothing is selected and 0 for "All"; both mean no category
        // filter.
        var cat    = FuncCategoryBox.SelectedIndex <= 0 ? null : FuncCategoryBox.SelectedItem as string;
        // Category and text filters combine with AND, and the text matches either the name or the
        // description, ignoring case; an empty search keeps every function in the chosen category.
        FuncGrid.ItemsSource = AllFunctions
            .Where(f => (cat == null || f.Category == cat)
                     && (string.IsNullOrEmpty(search)
                         || f.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                         || f.Description.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// The handler never reads its event args, so passing null! is enough to reuse it for category
    /// changes.
    /// </summary>
    private void FuncCategory_Changed(object sender, SelectionChangedEventArgs e)
        => FuncSearch_TextChanged(sender, null!);

    private void FuncGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FuncGrid.SelectedItem is not Data.OracleFuncItem fn) return;
        FuncSyntaxLabel.Text = Themes.L.F("Func_SyntaxLabel_Selected", "구문  |  선택: {0}", fn.Name);
        string full = fn.Syntax;
        // An example, when present, follows the syntax after a blank line and a SQL comment
        // header, so the box reads as valid SQL text.
        if (!string.IsNullOrEmpty(fn.Example))
            full += "\n\n" + Themes.L.T("Func_Example_Header", "-- 사용 예제") + "\n" + fn.Example;
        FuncSyntaxBox.Text = full;
    }

    /// <summary>
    /// Double-clicking inserts the full syntax with argument slots, the same as the Insert button,
    /// not just the name.
    /// </summary>
    private void FuncGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        => FuncGrid_Insert_Click(sender, e);

    private void FuncGrid_Insert_Click(object sender, RoutedEventArgs e)
    {
        if (FuncGrid.SelectedItem is not Data.OracleFuncItem fn) return;
        InsertFunctionSyntaxIntoEditor(fn);
    }

    private void FuncGrid_InsertName_Click(object sender, RoutedEventArgs e)
    {
        if (FuncGrid.SelectedItem is not Data.OracleFuncItem fn) return;
        InsertIntoEditor(fn.Name);
        VM.StatusBar = Themes.L.F("Status_InsertFunctionName", "함수 이름을 넣었어요 — {0}", fn.Name);
    }

    /// <summary>함수 삽입: 에디터 커서 위치에 단순명(COUNT)이 아닌 인자 자리까지 들어간 구문(SUBSTR(string, start, len))을 넣는다.</summary>
    private void InsertFunctionSyntaxIntoEditor(Data.OracleFuncItem fn)
    {
        // The status message is set only when the editor reports the insertion succeeded.
        if (!_editor.InsertFunctionSyntax(fn.Syntax)) return;
        VM.StatusBar = Themes.L.F("Status_InsertFunctionSyntax", "함수 구문을 넣었어요 — {0}", fn.Syntax);
    }

    private void FuncGrid_CopySyntax_Click(object sender, RoutedEventArgs e)
    {
        if (FuncGrid.SelectedItem is not Data.OracleFuncItem fn) return;
        // Clipboard exceptions are swallowed so a busy clipboard does not crash the handler.
        try { Clipboard.SetText(fn.Syntax); } catch { }
        VM.StatusBar = Themes.L.F("Status_SyntaxCopied", "{0} 구문 복사 완료", fn.Name);
    }

    // ── SQL 템플릿 레퍼런스 ────────────────────────────────────────
    private void TplCategory_Changed(object sender, SelectionChangedEventArgs e)
    {
        var cat = TplCategoryBox.SelectedIndex <= 0 ? null : TplCategoryBox.SelectedItem as string;
        // The cast gives both branches of the conditional one common type for ItemsSource.
        TplListBox.ItemsSource = cat == null ? (IReadOnlyList<Data.SqlTemplateItem>)AllTemplates
                                             : AllTemplates.Where(t => t.Category == cat).ToList();
        // The preview is cleared because the previously shown template may no longer be in the
        // filtered list.
        TplPreviewBox.Text = string.Empty;
    }

    private void TplList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that becomes null keeps the last preview instead of clearing it.
        if (TplListBox.SelectedItem is Data.SqlTemplateItem tpl)
            TplPreviewBox.Text = tpl.Sql;
    }

    private void TplList_DoubleClick(object sender, MouseButtonEventArgs e)
        => TplInsert_Click(sender, e);

    private void TplInsert_Click(object sender, RoutedEventArgs e)
    {
        if (TplListBox.SelectedItem is not Data.SqlTemplateItem tpl) return;
        InsertIntoEditor(tpl.Sql);
        VM.StatusBar = Themes.L.F("Status_InsertTemplate", "템플릿을 넣었어요 — {0}", tpl.Name);
    }

    /// <summary>
    /// Plain inserts from the palettes use the Chunk insert kind by default.
    /// </summary>
    private void InsertIntoEditor(string text)
        => InsertIntoEditor(text, Core.SqlEditing.InsertKind.Chunk);

    private void InsertIntoEditor(string text, Core.SqlEditing.InsertKind kind)
        => _editor.InsertAtCaret(text, kind);

    private void PlsqlStructureTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Items whose Line is 0 or below are ignored, so selecting them does not move the caret.
        if (e.NewValue is PlsqlStructureItem item && item.Line > 0)
            _editor.GoToLine(item.Line);
    }

    private void RefreshPlsqlStructure_Click(object sender, RoutedEventArgs e)
    {
        VM.SelectedSqlTab?.RefreshPlsqlStructure();
    }

    private void CopyCsv_Click(object sender, RoutedEventArgs e) => SmartCopyFromGrid(sender, Services.SmartCopyService.CopyFormat.Csv);
    private void CopyTsv_Click(object sender, RoutedEventArgs e) => SmartCopyFromGrid(sender, Services.SmartCopyService.CopyFormat.Tsv);
    private void CopyInsert_Click(object sender, RoutedEventArgs e) => SmartCopyFromGrid(sender, Services.SmartCopyService.CopyFormat.Insert);
    private void CopyMarkdown_Click(object sender, RoutedEventArgs e) => SmartCopyFromGrid(sender, Services.SmartCopyService.CopyFormat.Markdown);
    private void CopyJson_Click(object sender, RoutedEventArgs e) => SmartCopyFromGrid(sender, Services.SmartCopyService.CopyFormat.Json);

    private void SmartCopyFromGrid(object sender, Services.SmartCopyService.CopyFormat fmt)
    {
        var dt = MenuTable(sender);
        if (dt == null) return;
        // Rows come from the grid the context menu belongs to, falling back to the main result
        // grid when no target is found.
        var rows = (MenuTarget(sender) ?? _resultGrid).SelectedRowsOrAll(dt);
        Clipboard.SetText(Services.SmartCopyService.ConvertRows(dt, rows, fmt));
        // 잘린 결과면 '복사 완료' 뒤에 한 줄을 덧붙인다 — 전부를 옮긴 것처럼 보이지 않게.
        var tab = VM.SelectedSqlTab;
        var done = Themes.L.F("Status_CopyDone", "복사 완료 ({0})", fmt);
        // When the tab's result was truncated, its notice is appended after the copy message so
        // the copy is not mistaken for the full result.
        VM.StatusBar = tab?.IsResultTruncated == true
            ? done + " · " + tab.ResultTruncationNotice
            : done;
    }

    private void ResultDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A grid with no controller ignores the double-click.
        ControllerFor(sender as DataGrid)?.InsertCurrentCellIntoEditor();
    }
}
