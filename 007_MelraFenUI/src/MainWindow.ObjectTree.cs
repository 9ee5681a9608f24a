/*
 * Drives the main window's object tree and its info panel. Selecting an object node cancels the
 * previous load through the shared _infoCts, then fills the meta, column, index and source views;
 * the DDL load runs alongside, and both check the same token so an older selection's late results
 * are dropped. Expanding a schema node loads it on demand, and expanding a table node whose only
 * child is a placeholder replaces that child with column, index and trigger sub-nodes. The copy
 * and SELECT handlers read back the grids' ItemsSource lists, and the context-menu handlers act on
 * the tree's selected item, which a right-click selects first.
 */
using System.Collections;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MelraFen.Core.Analysis;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Tuning;
using MelraFen.Core.Workspace;
using MelraFen.UI.Controllers;
using MelraFen.UI.ViewModels;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using MelraFen.UI.Themes;
namespace MelraFen.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// 트리에서 오브젝트를 고르면 정보 패널을 채운다. 앞선 조회는 취소해, 늦게 끝난 결과가 새 선택을 덮지 않게 한다.
    /// </summary>
    private async void ObjectTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Folders, schemas, columns and placeholders are ignored here, so the panel keeps showing
        // the last object that was picked.
        if (e.NewValue is not ObjectTreeNode { Type: NodeType.Object, OracleObj: { } obj }) return;
        // Cancelling before the new token is stored means any await still pending in the older
        // LoadObjectInfoAsync sees IsCancellationRequested and returns without touching the panel.
        _infoCts?.Cancel();
        var cts = new CancellationTokenSource();
        _infoCts = cts;
        await LoadObjectInfoAsync(obj, cts.Token);
    }

    /// <summary>표시·SQL 용 이름 — 소유자가 있으면 "소유자.이름", 없으면 이름만.</summary>
    private static string OwnerPrefix(OracleObject obj) => new Core.SqlBuilder.QualifiedName(obj.Owner, obj.Name).ToString();

    /// <summary>
    /// 곁들이는 조회 — OracleQueryException(접근권한/ORA 오류)과 취소는 그대로 던지고,
    /// 그 밖의 실패만 null 로 돌려 없는 정보로 다룬다.
    /// </summary>
    private static async Task<T?> OptionalAsync<T>(Func<Task<T>> load) where T : class
    {
        try
        {
            // The exception filter lets OracleQueryException and cancellation escape to the
            // caller's catch. Every other failure becomes null, and callers treat null as "no
            // data": no rows, or no summary lines.
            return await load();
        }
        catch (Exception ex) when (ex is not OracleQueryException and not OperationCanceledException)
        {
            Serilog.Log.Debug(ex, "선택 조회 실패 — 없는 정보로 둔다");
            return null;
        }
    }

    /// <summary>정보 패널의 소스 탭 — DDL 을 읽어 보여 준다. 취소되면 화면을 건드리지 않는다.</summary>
    private async Task LoadObjectScriptAsync(OracleObject obj, CancellationToken ct)
    {
        // When ObjectRepo is null, the status line keeps whatever text the caller set before this
        // runs.
        var repo = VM.ObjectRepo;
        if (repo is null) return;
        try
        {
            var ddl = await repo.GetDdlAsync(obj.Type, obj.Name, obj.Owner, ct);
            // The DDL call can finish after a newer selection has cancelled the token without
            // throwing, so the check is needed before writing to the shared script controls.
            if (ct.IsCancellationRequested) return;
            // The qualified name is kept in a field as well as shown, so the empty-source message
            // and the status text name the same object.
            _infoScriptObject = OwnerPrefix(obj);
            InfoScriptText.Text = ddl ?? "";
            InfoScriptStatus.Text = string.IsNullOrWhiteSpace(ddl)
                ? L.F("Info_Script_Empty", "{0} — 소스가 비어 있어요.", _infoScriptObject)
                : _infoScriptObject;
        }
        catch (Exception ex)
        {
            // An exception caused by cancellation is silent, because the status line now belongs
            // to the newer selection.
            if (ct.IsCancellationRequested) return;
            InfoScriptStatus.Text = L.F("Info_Script_Error", "소스를 읽지 못했어요 — {0}", ex.Message);
        }
    }

    /// <summary>
    /// Loads the info panel for one object in a fixed order: summary, then primary keys, columns
    /// and comments for tables and views, then indexes for tables only. After each await the token
    /// is checked, so a superseded load stops before it writes anything.
    /// </summary>
    private async Task LoadObjectInfoAsync(OracleObject obj, CancellationToken ct)
    {
        var repo = VM.ObjectRepo;
        if (repo is null) return;

        InfoPanelTitle.Text = OwnerPrefix(obj);
        InfoPanelLoading.Visibility = Visibility.Visible;
        // Clearing all three grids first ensures that a failure part-way never leaves rows from
        // the previously selected object on screen.
        InfoColGrid.ItemsSource = null;
        InfoIdxGrid.ItemsSource = null;
        InfoMetaGrid.ItemsSource = null;

        // ---- 소스 코드 보기 (GET_DDL) — 다른 탭과 별개로 항상 로드 ----
        InfoScriptText.Text = "";
        InfoScriptStatus.Text = L.T("Info_Script_Loading", "불러오는 중...");
        // The discarded task cannot fault unobserved because LoadObjectScriptAsync catches every
        // exception itself; it shares ct, so it also yields to a newer selection.
        _ = LoadObjectScriptAsync(obj, ct); // fire-and-forget with internal ct 체크

        // 탭 가시성.
        var hasSchemaInfo = obj.Type is OracleObjectType.Table or OracleObjectType.View;
        // Only tables and views have column and index data, so their tabs in both the info panel
        // and the inline describe area are hidden for other object types.
        var visibility = hasSchemaInfo ? Visibility.Visible : Visibility.Collapsed;
        InfoColTab.Visibility = visibility;
        InfoIdxTab.Visibility = visibility;
        InlineDesColTab.Visibility = visibility;
        InlineDesIdxTab.Visibility = visibility;
        // Switching to the third tab up front keeps a non-table object from sitting on a hidden
        // tab while the summary is still loading.
        if (!hasSchemaInfo) InfoTabControl.SelectedIndex = 2;

        try
        {
            // ALL_OBJECTS 메타 — 모든 타입 공통
            // OptionalAsync: OracleQueryException(접근권한/ORA 오류) 과 취소는 rethrow,
            // 그 외 실패만 null 리턴해 optional 처리한다.
            var summary = await OptionalAsync(() => repo.GetObjectSummaryAsync(obj.Type, obj.Name, obj.Owner, ct));
            if (ct.IsCancellationRequested) return;
            // Name and type come from the tree node itself, so these two rows appear even when the
            // summary query returns null.
            var meta = new List<MetaInfo>
            {
                new(L.T("Info_Meta_ObjectName", "오브젝트명"),  obj.Name),
                new(L.T("Info_Meta_Type", "타입"),      obj.Type.ToString()),
            };
            if (summary is not null)
            {
                meta.Add(new(L.T("Info_Meta_Status", "상태"),   summary.Status));
                meta.Add(new(L.T("Info_Meta_Created", "생성일"),  summary.Created));
                meta.Add(new(L.T("Info_Meta_LastDdl", "최종변경"), summary.LastDdl));
            }
            InfoMetaGrid.ItemsSource = meta;

            if (obj.Type is OracleObjectType.Table or OracleObjectType.View)
            {
                var pkCollections = await OptionalAsync(() => repo.GetPrimaryKeyColumnsAsync(obj.Name, obj.Owner, ct));
                if (ct.IsCancellationRequested) return;

                // Case-insensitive matching marks a column as PK even if the key query and the
                // column query differ in letter case. A null key list gives an empty set, so no
                // column is marked.
                var pkCols = new HashSet<string>(
                    pkCollections ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
                var columns = await OptionalAsync(() => repo.GetColumnsAsync(obj.Name, obj.Owner, ct));
                if (ct.IsCancellationRequested) return;

                var colComments = await OptionalAsync(() => repo.GetColumnCommentsAsync(obj.Name, obj.Owner, ct));
                if (ct.IsCancellationRequested) return;

                if (columns is not null)
                {
                    var rows = new List<ColInfo>();
                    foreach (var c in columns)
                    {
                        // Example: NUMBER with precision 10 and scale 2 gives "10/2", VARCHAR2
                        // with length 50 gives "50", and DATE gives "". A null DataLength falls
                        // through to "".
                        var dataLength = c.DataType switch
                        {
                            "DATE" or "CLOB" or "BLOB" => "",
                            "NUMBER" => $"{c.DataPrecision}/{c.DataScale}",
                            _ => c.DataLength?.ToString(),
                        } ?? "";
                        rows.Add(new ColInfo(
                            pkCols.Contains(c.ColumnName) ? "PK" : "",
                            c.ColumnName,
                            c.DataType,
                            dataLength,
                            c.Nullable ? "" : "NN",
                            c.DefaultValue ?? "",
                            colComments?.GetValueOrDefault(c.ColumnName, "") ?? ""));
                    }
                    InfoColGrid.ItemsSource = rows;
                }

                if (obj.Type == OracleObjectType.Table)
                {
                    var idxs = await OptionalAsync(() => repo.GetIndexesAsync(obj.Name, obj.Owner, ct));
                    if (ct.IsCancellationRequested) return;

                    // A null index result leaves the index grid empty, because it was cleared at
                    // the start of the load.
                    if (idxs is not null)
                        InfoIdxGrid.ItemsSource = idxs.Rows.Cast<DataRow>().Select(
                            r => new IdxInfo(r["INDEX_NAME"]?.ToString() ?? "",
                                             r["UNIQUENESS"]?.ToString() ?? "",
                                             r["COLUMNS"]?.ToString() ?? "")).ToList();
                }
                // Tables and views open on the first tab once their data is in place.
                InfoTabControl.SelectedIndex = 0;
            }
            else InfoTabControl.SelectedIndex = 2; // TABLE/VIEW 가 아니면 소스 코드 탭으로
        }
        catch (Exception ex)
        {
            // 취소된 경우는 별도 메시지 없이 조용히 종료.
            if (!ct.IsCancellationRequested)
                InfoPanelTitle.Text = L.F("Info_LoadError", "{0} — 조회 오류: {1}", obj.Name, ex.Message);
        }
        finally
        {
            // After a cancel the spinner is left visible, because the newer load has already shown
            // it and hiding it here would hide that load's spinner.
            if (!ct.IsCancellationRequested)
                InfoPanelLoading.Visibility = Visibility.Collapsed;
        }
    }

    // ═══════════════════════ 트리 뷰 핸들러 ═══════════════════════

    private async void ObjectTreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Routed Expanded events also arrive for items whose data is not an ObjectTreeNode; those
        // are skipped.
        if (sender is not TreeViewItem tvi || tvi.DataContext is not ObjectTreeNode childNode) return;

        // 소유자(스키마 최상위) 노드 확장 → 객체분류(폴더) 노드를 lazy 생성
        if (childNode.Type == NodeType.Schema)
        {
            // Marking the event handled stops the bubbling Expanded event from reaching ancestor
            // items' handlers for the same expansion.
            e.Handled = true;
            await VM.EnsureSchemaLoadedAsync(childNode);
            // Runs after the schema's nodes have loaded, once per schema expansion.
            _editor.WireCompletion();
            return;
        }

        // 테이블 노드 확장 시 컬럼/인덱스 로드
        if (childNode.Type != NodeType.Object || childNode.ObjectType != OracleObjectType.Table) return;
        // A single Placeholder child marks a table that has not been loaded. After a successful
        // load the children are SubCategory nodes, so later expansions do nothing. After a failed
        // load the single error placeholder makes the next expansion retry.
        if (childNode.Children.Count != 1 || childNode.Children[0].Type != NodeType.Placeholder) return;
        if (VM.CurrentSession == null) return;

        e.Handled = true;
        childNode.Children.Clear();
        // The temporary node shows progress while the queries run; LoadTableChildrenAsync clears
        // it before adding the real sub-nodes.
        var loadingNode = new ObjectTreeNode { Name = "로딩 중...", Type = NodeType.Placeholder };
        childNode.Children.Add(loadingNode);
        await LoadTableChildrenAsync(childNode);
    }

    /// <summary>
    /// Builds three sub-nodes under a table node: columns, indexes and triggers. Unlike the info
    /// panel, an access error on the column query is caught and shown inline. OracleQueryException
    /// from the index or trigger query escapes OptionalAsync and reaches the outer catch, which
    /// replaces every child with one error node.
    /// </summary>
    private async Task LoadTableChildrenAsync(ObjectTreeNode tableNode)
    {
        var repo = VM.ObjectRepo;
        if (repo is null) return;
        // The table name is upper-cased before querying, while the owner is passed unchanged.
        var tbl   = tableNode.OracleObj!.Name.ToUpperInvariant();
        var owner = tableNode.OracleObj.Owner;   // 소유자 전달 — 다른 스키마 테이블도 대응
        tableNode.Children.Clear();

        try
        {
            // ── 컬럼 ──
            // 접근권한(OracleQueryException)도 일단 흡수해 글로벌 경고로 돌린다
            // — 원인 정확한 상태표시줄 + 트리에 명시적 placeholder 가 동시에 표시된다.
            List<ColumnInfo>? columns = null;
            string? colError = null;
            try
            {
                columns = await repo.GetColumnsAsync(tbl, owner);
            }
            catch (OracleQueryException qex)
            {
                // Only OracleQueryException is kept for display here; any other exception from the
                // column query goes to the outer catch.
                colError = qex.Message;
            }
            var pkCols = new HashSet<string>(
                await OptionalAsync(() => repo.GetPrimaryKeyColumnsAsync(tbl, owner)) ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            var colNode = new ObjectTreeNode { Name = "컬럼들", Type = NodeType.SubCategory };
            if (columns is not null)
            {
                foreach (var c in columns)
                {
                    var dataLength = c.DataType switch
                    {
                        "DATE" or "CLOB" or "BLOB"   => "",
                        "NUMBER"                     => $"{c.DataPrecision}/{c.DataScale}",
                        _                            => c.DataLength?.ToString(),
                    } ?? "";
                    // Example: a non-null primary-key column ID of NUMBER(10,2) becomes "🔑 ID
                    // [NUMBER(10/2) NN]"; a nullable VARCHAR2(50) column NAME becomes "NAME
                    // [VARCHAR2(50)]".
                    var pk = pkCols.Contains(c.ColumnName) ? "🔑 " : "";
                    var nn = c.Nullable ? "" : " NN";
                    colNode.Children.Add(new ObjectTreeNode
                    {
                        Name = $"{pk}{c.ColumnName}  [{c.DataType}{(string.IsNullOrEmpty(dataLength) ? "" : "(" + dataLength + ")")}{nn}]",
                        Type = NodeType.ColumnItem,
                    });
                }
                colNode.Name = $"컬럼들 ({colNode.Children.Count})";
            }
            else
            {
                // On failure the node carries no count, and its single placeholder child shows the
                // query message, or a generic text when none was captured.
                colNode.Name = "컬럼들 (조회 실패)";
                colNode.Children.Add(new ObjectTreeNode
                {
                    Name = colError ?? "알 수 없는 오류",
                    Type = NodeType.Placeholder,
                });
                // The same message also goes to the status bar, so the failure is visible even
                // when the column node stays collapsed.
                VM.StatusBar = L.F("Status_ColumnLoadFailed", "{0} 컬럼 조회 실패 — {1}", tbl, colError);
            }
            tableNode.Children.Add(colNode);

            // ── 인덱스 ──
            var idxDt = await OptionalAsync(() => repo.GetIndexesAsync(tbl, owner));
            var idxNode = new ObjectTreeNode { Name = "인덱스들", Type = NodeType.SubCategory };
            if (idxDt is not null)
            {
                foreach (System.Data.DataRow r in idxDt.Rows)
                {
                    // Only the exact value "UNIQUE" adds the tag; any other or missing value shows
                    // the index without it.
                    var unique = r["UNIQUENESS"]?.ToString() == "UNIQUE" ? " [UNIQUE]" : "";
                    idxNode.Children.Add(new ObjectTreeNode
                    {
                        Name = $"{r["INDEX_NAME"]}{unique}  ({r["COLUMNS"]})",
                        Type = NodeType.IndexItem,
                    });
                }
                // When the index query returns null, the node stays without a count and without
                // children rather than showing an error.
                idxNode.Name = $"인덱스들 ({idxNode.Children.Count})";
            }
            tableNode.Children.Add(idxNode);

            // ── 트리거 ──
            var trigDt = await OptionalAsync(() => repo.GetTriggersAsync(tbl, owner));
            var trigNode = new ObjectTreeNode { Name = "트리거들", Type = NodeType.SubCategory };
            if (trigDt is not null)
            {
                foreach (System.Data.DataRow r in trigDt.Rows)
                {
                    // Any STATUS other than exactly "ENABLED", including an empty or null cell, is
                    // labelled [DISABLED].
                    var disabled = r["STATUS"]?.ToString() != "ENABLED" ? " [DISABLED]" : "";
                    trigNode.Children.Add(new ObjectTreeNode
                    {
                        Name = $"{r["TRIGGER_NAME"]}{disabled}  {r["TRIGGER_TYPE"]} {r["TRIGGERING_EVENT"]}",
                        Type = NodeType.TriggerItem,
                    });
                }
                trigNode.Name = $"트리거들 ({trigNode.Children.Count})";
            }
            tableNode.Children.Add(trigNode);
        }
        catch (Exception ex)
        {
            // Clearing first discards any sub-nodes already added, such as the column node, so the
            // table shows only the error.
            tableNode.Children.Clear();
            tableNode.Children.Add(new ObjectTreeNode { Name = $"오류: {ex.Message}", Type = NodeType.Placeholder });
        }
    }

    // ── 컬럼 복사/SELECT 생성 핸들러 ──

    /// <summary> 컬럼명을 쉼표(", ") 로 join 해서 클립보드에 복사. </summary>
    private void InfoColGrid_CopyComma_Click(object sender, RoutedEventArgs e)
        => CopyColNamesToClipboard(", ");

    /// <summary> 컬럼명을 줄바꿈("\n") 으로 join 해서 클립보드에 복사. </summary>
    private void InfoColGrid_CopyNewline_Click(object sender, RoutedEventArgs e)
        => CopyColNamesToClipboard("\n");

    /// <summary>
    /// Reads names back from the info grid's ItemsSource, which holds the ColInfo rows set by
    /// LoadObjectInfoAsync. When the grid is empty, cleared, or showing a non-table object, nothing
    /// is copied.
    /// </summary>
    private void CopyColNamesToClipboard(string sep)
    {
        var names = (InfoColGrid.ItemsSource as IEnumerable<ColInfo>)
            ?.Select(c => c.ColumnName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();
        if (names is null || names.Count == 0) return;
        // Clipboard.SetText can throw when another process holds the clipboard; that failure is
        // ignored and no message is shown.
        try { Clipboard.SetText(string.Join(sep, names)); } catch { /* best-effort */ }
    }

    private void InfoColGrid_GenSelect_Click(object sender, RoutedEventArgs e)
    {
        var names = (InfoColGrid.ItemsSource as IEnumerable<ColInfo>)
            ?.Select(c => c.ColumnName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();
        if (names is null || names.Count == 0) return;
        // The FROM target is the panel title text. Example: columns ID and NAME with title HR.EMP
        // give "SELECT ID,\n       NAME\nFROM   HR.EMP".
        var sql = "SELECT " + string.Join(",\n       ", names) + "\nFROM   " + InfoPanelTitle.Text;
        try { Clipboard.SetText(sql); } catch { /* best-effort */ }
        // The status message is shown even if the clipboard write above failed.
        VM.StatusBar = L.F("Status_SelectClauseCopied", "SELECT 절 클립보드 복사 완료 ({0}개 컬럼)", names.Count);
    }

    private void InfoColGrid_CopySelected_Click(object sender, RoutedEventArgs e)
    {
        if (InfoColGrid.SelectedItem is not ColInfo c) return;
        try { Clipboard.SetText(c.ColumnName); } catch { /* best-effort */ }
    }

    private void InfoIdxGrid_CopyName_Click(object sender, RoutedEventArgs e)
    {
        if (InfoIdxGrid.SelectedItem is not IdxInfo i) return;
        try { Clipboard.SetText(i.IndexName); } catch { /* best-effort */ }
    }

    private void InfoIdxGrid_CopyCols_Click(object sender, RoutedEventArgs e)
    {
        if (InfoIdxGrid.SelectedItem is not IdxInfo i) return;
        try { Clipboard.SetText(i.Columns); } catch { /* best-effort */ }
    }

    // ── 컨텍스트 메뉴 핸들러 ──

    private async void ContextDdl_Click(object sender, RoutedEventArgs e)
    {
        await OpenDdlForSelectedNode();
    }

    /// <summary>
    /// 선택된 오브젝트의 DDL 을 새 SQL 편집기 탭에 띄운다.
    /// </summary>
    private async Task OpenDdlForSelectedNode()
    {
        // This relies on the right-click having already selected the node; see
        // ObjectTree_PreviewMouseRightButtonDown.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode node) return;
        if (node.Type != NodeType.Object || node.OracleObj is null || VM.ObjectRepo is null) return;

        try
        {
            // No cancellation token is passed here, so this request is not tied to the info
            // panel's selection cancelling.
            var ddl = await VM.ObjectRepo.GetDdlAsync(node.OracleObj.Type, node.OracleObj.Name, node.OracleObj.Owner);
            // An empty or whitespace-only DDL opens no tab and only reports the qualified name on
            // the status bar.
            if (string.IsNullOrWhiteSpace(ddl))
            {
                VM.StatusBar = L.F("Status_DdlEmpty", "{0} — DDL이 비어 있습니다.", OwnerPrefix(node.OracleObj));
                return;
            }
            // The tab header uses the bare object name without its owner.
            _editor.NewTab(ddl, header: node.OracleObj.Name);
        }
        catch (Exception ex)
        {
            VM.StatusBar = L.F("Status_DdlFailed", "{0} DDL 조회 실패 — {1}", OwnerPrefix(node.OracleObj), ex.Message);
        }
    }

    /// <summary>
    /// SQL 편집기의 원본 SQL 과 개선 SQL 을 같은 DB 에서 실행해 성능을 비교한다.
    /// 실행 전 경고 다이얼로그를 띄워 대량 DML 위험을 안내한다.
    /// </summary>
    private async void RunBenchmark_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSession(out var session, L.T("Bench_NeedConnect", "먼저 데이터베이스에 접속해 주세요."), L.T("Bench_Title", "성능 비교"))) return;
        if (VM.SelectedSqlTab is not { } tab) return;

        var confirm = System.Windows.MessageBox.Show(
            L.T("Bench_Confirm_Body", "원본 SQL 과 개선 SQL 을 실제로 DB 에서 실행합니다. 읽기(SELECT) 쿼리를 권장해요. 계속할까요?"),
            L.T("Bench_Title", "성능 비교"),
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Warning);
        // Any result other than OK, including closing the dialog, stops before anything runs.
        if (confirm != System.Windows.MessageBoxResult.OK) return;

        await tab.RunBenchmarkAsync(session);
    }

    private async void DescribeObject_Click(object sender, RoutedEventArgs e)
    {
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode node ||
            node.Type != NodeType.Object || VM.CurrentSession is null)
        {
            VM.StatusBar = L.T("Status_SelectObjectInTree", "오브젝트를 트리에서 선택하세요."); return;
        }
        var name = node.OracleObj!.Name; // 오브젝트 식별자는 사용자 원문 보존
        // Single quotes are doubled for the SQL string literal, e.g. O'NEIL becomes 'O''NEIL'. The
        // name keeps its case, while the owner is also upper-cased.
        var nameLiteral = name.Replace("'", "''");
        // owner 를 명시하지 않으면 USER 로 가정 — 다른 스키마 테이블도 쓸만한 결과를 보인다.
        var ownerClause = string.IsNullOrEmpty(node.OracleObj!.Owner)
            ? "  AND OWNER = USER"
            : $"  AND OWNER = '{node.OracleObj.Owner.ToUpperInvariant().Replace("'", "''")}'";
        // 테이블/뷰라면 컬럼 상세, 그 외 객체라면 기본 메타 조회로 대체.
        var sql = node.OracleObj.Type is OracleObjectType.Table or OracleObjectType.View
            ? $"SELECT COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE, DATA_DEFAULT\n" +
              $"FROM ALL_TAB_COLUMNS\nWHERE TABLE_NAME = '{nameLiteral}'\n{ownerClause}\nORDER BY COLUMN_ID"
            : $"SELECT OBJECT_NAME, OBJECT_TYPE, STATUS, LAST_DDL_TIME\n" +
              $"FROM ALL_OBJECTS\nWHERE OBJECT_NAME = '{nameLiteral}'\n{ownerClause}";

        // 새 탭에 SQL 삽입 후 자동 실행 --- 생성 성공 시에만 history 기록
        var newTab = _editor.NewTab(sql, header: "DESC " + name);
        // History is recorded and the query executed only when a tab was actually created.
        if (newTab is not null)
        {
            AddToHistory(sql);
            await newTab.ExecuteSqlAsync(sql);
        }
    }

    /// <summary>PL/SQL 오브젝트(프로시저·함수·패키지·트리거)의 소스를 새 편집기 탭에 연다.</summary>
    private async void OpenSource_Click(object sender, RoutedEventArgs e)
    {
        // Both a selected object node and an open session are required; otherwise only the status
        // hint is set.
        if (ObjectTreeView.SelectedItem is not ObjectTreeNode { Type: NodeType.Object, OracleObj: { } obj } || VM.CurrentSession is null)
        {
            VM.StatusBar = L.T("Status_SelectObjectInTree", "오브젝트를 트리에서 선택하세요.");
            return;
        }
        VM.StatusBar = L.F("Status_SourceLoading", "{0} 소스 로딩 중...", obj.Name);
        try
        {
            var source = await VM.CurrentSession.GetObjectSourceAsync(obj.Owner, obj.Name, obj.Type);
            // A null or empty source opens no tab and reports not-found instead.
            if (string.IsNullOrEmpty(source))
            {
                VM.StatusBar = L.F("Status_SourceNotFound", "{0} — 소스를 찾을 수 없습니다", obj.Name);
                return;
            }
            // Trailing whitespace and blank lines are trimmed before the source is shown.
            _editor.NewTab(source.TrimEnd(), obj.Name);
            VM.StatusBar = L.F("Status_SourceLoaded", "{0} 소스 로드 완료", obj.Name);
        }
        catch (Exception ex)
        {
            VM.StatusBar = L.F("Status_SourceLoadError", "{0} 소스 로드 오류: {1}", obj.Name, ex.Message);
        }
    }

    private void CopyObjectName_Click(object sender, RoutedEventArgs e)
    {
        // This copies the node's display name, so a column item copies its decorated text,
        // including the key mark and the bracketed type.
        if (ObjectTreeView.SelectedItem is ObjectTreeNode node) Clipboard.SetText(node.Name);
    }

    /// <summary>
    /// 우클릭으로 컨텍스트 메뉴를 열기 직전에 해당 항목을 선택 상태로 만들어야
    /// 선택 기반이던 소스 뷰어/복사 핸들러가 우클릭 대상을 올바르게 잡는다.
    /// </summary>
    private void ObjectTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The click lands on an inner element of the item template, so the walk climbs the visual
        // tree to the nearest TreeViewItem. A click outside any item leaves the selection
        // unchanged.
        DependencyObject? d = (DependencyObject?)e.OriginalSource;
        while (d is not null && d is not TreeViewItem) d = VisualTreeHelper.GetParent(d);
        // Selecting the item also raises SelectedItemChanged, so a right-click on an object loads
        // the info panel just as a left-click does.
        if (d is TreeViewItem tvi) tvi.IsSelected = true;
    }
}
