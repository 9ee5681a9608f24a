/*
 * Backs a panel that builds a SELECT statement from tables placed on a diagram. A schema tree on
 * the left is filled first from the table-name snapshot and the schema list. Schemas missing from
 * the snapshot are read from the repository when their node is expanded. Double-clicking a table
 * leaf reads its columns and adds a card to Tables. Dragging from one column cell onto a column of
 * another card adds a join, which is drawn as a curve in JoinLayer. Every change to tables, joins,
 * column checks, WHERE or ORDER BY calls RebuildSql, which regenerates the preview through
 * JoinSqlBuilder.
 */
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.SqlBuilder;
using MelraFen.Core.Text;
using MelraFen.UI.Themes;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPoint = System.Windows.Point;

namespace MelraFen.UI.Views;

/// <summary>
/// SQL Builder 2D — 다이어그램에 테이블을 놓고 컬럼끼리 이어서 SELECT SQL을 만드는 패널.
/// </summary>
public sealed partial class QueryWizardPanel : UserControl
{
    /// <summary>
    /// Called on every use rather than cached, so each read sees the repository current at that
    /// moment; null means no connection.
    /// </summary>
    private readonly Func<IObjectRepository?> _repo;
    /// <summary>
    /// Yields qualified names such as "SCOTT.EMP" that seed the schema tree without a database
    /// round trip.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _tables;
    private readonly Func<IReadOnlyList<string>> _schemas;
    /// <summary>
    /// Receives the generated SQL when the user sends it to an editor; its outcome decides which
    /// hint is shown.
    /// </summary>
    private readonly SqlHandoff _handoff;

    /// <summary>
    /// Card being dragged; it is set on mouse-down over a card and cleared by EndDrag.
    /// </summary>
    private BuilderTable? _dragTable;
    /// <summary>
    /// Mouse position relative to the card's top-left at grab time, so the card keeps its grip
    /// point instead of jumping its corner to the cursor.
    /// </summary>
    private WPoint _dragOffset;
    /// <summary>
    /// Grows with each added table and drives both the suggested alias and the grid slot; only
    /// ClearAll resets it, so removing a table does not free its slot.
    /// </summary>
    private int _nextTableIndex;
    /// <summary>
    /// Column a link drag started from; non-null means a join is being drawn.
    /// </summary>
    private BuilderColumn? _linkFrom;
    /// <summary>
    /// Dashed preview line shown while linking; RedrawJoins keeps it when clearing JoinLayer.
    /// </summary>
    private System.Windows.Shapes.Line? _rubberBand;

    public event EventHandler? CloseRequested;

    public ObservableCollection<BuilderTable> Tables { get; } = new();
    /// <summary>
    /// Joins refer to tables by Id and column by name, so they survive card moves and alias edits.
    /// </summary>
    private readonly List<BuilderJoin> _joins = new();

    /// <summary>왼쪽 스키마·테이블 목록(Owner별). TreeView에 바인딩.</summary>
    public ObservableCollection<WizardSchemaNode> SchemaNodes { get; } = new();
    /// <summary>
    /// Full, unfiltered leaf list per owner; ApplyFilter and the loaders rebuild each node's
    /// Children from this list.
    /// </summary>
    private readonly Dictionary<string, List<WizardTableLeaf>> _schemaTables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Owners whose leaves were already filled, from the snapshot or an expansion, so
    /// LoadSchemaAsync reads each owner at most once.
    /// </summary>
    private readonly HashSet<string> _loadedSchemas = new(StringComparer.OrdinalIgnoreCase);

    public QueryWizardPanel(
        Func<IObjectRepository?> repo,
        Func<IReadOnlyList<string>> tables,
        Func<IReadOnlyList<string>> schemas,
        SqlHandoff handoff)
    {
        // Each dependency is required; a null argument fails construction before any UI is
        // created.
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _tables = tables ?? throw new ArgumentNullException(nameof(tables));
        _schemas = schemas ?? throw new ArgumentNullException(nameof(schemas));
        _handoff = handoff ?? throw new ArgumentNullException(nameof(handoff));

        InitializeComponent();

        // Lets the XAML bind directly to Tables and SchemaNodes on this control.
        DataContext = this;

        // 부모 TreeView 에서 펼침 이벤트를 가로챈다.
        SchemaTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(SchemaNode_Expanded));

        // Fills the tree once at construction from whatever the snapshot and schema list hold at
        // that time.
        RefreshTableList();
    }

    #region Left schema/table list

    /// <summary>
    /// Rebuilds the tree from scratch: all three caches are cleared so no leaves or loaded flags
    /// survive from an earlier fill.
    /// </summary>
    private void RefreshTableList()
    {
        SchemaNodes.Clear();
        _schemaTables.Clear();
        _loadedSchemas.Clear();

        // Only the connection hint depends on this check; the snapshot still fills the tree
        // without a connection.
        var hasConnection = _repo() is not null;
        SchemaPaneHint.Text = hasConnection ? string.Empty : L.T("Wiz_Stale_Disconnected", "접속이 끊겼어요. 다시 연결하면 목록이 채워져요.");

        // Unqualified names have an empty owner and are dropped here, so they never reach the
        // tree.
        var byOwner = _tables.Invoke()
            .Select(SplitOwner)
            .Where(t => t.Owner.Length > 0)
            .GroupBy(t => t.Owner, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Treats the owner with the most snapshot entries as the current user. With SCOTT 12 and
        // HR 3, SCOTT is chosen. An empty snapshot gives an empty string, which matches no owner.
        var currentUser = byOwner.Keys.OrderByDescending(k => byOwner[k].Count).FirstOrDefault() ?? string.Empty;

        // 스키마 목록을 먼저, 스냅샷에만 있는 Owner는 뒤에
        var owners = new List<string>();
        // Adds an owner once, comparing case-insensitively, and skips empty names. Schema-list
        // owners therefore come first, and snapshot-only owners follow.
        void AddOwner(string o)
        {
            if (o.Length > 0 && !owners.Contains(o, StringComparer.OrdinalIgnoreCase)) owners.Add(o);
        }
        foreach (var o in _schemas.Invoke()) AddOwner(o);
        foreach (var o in byOwner.Keys) AddOwner(o);

        foreach (var owner in owners)
        {
            var node = new WizardSchemaNode
            {
                Owner = owner,
                IsCurrentUser = string.Equals(owner, currentUser, StringComparison.OrdinalIgnoreCase),
            };

            // Snapshot owners get real leaves at once and count as loaded, so expanding them
            // triggers no read.
            if (byOwner.TryGetValue(owner, out var names))
            {
                var leaves = names
                    .OrderBy(t => t.Table, StringComparer.OrdinalIgnoreCase)
                    .Select(t => new WizardTableLeaf { QualifiedName = owner + "." + t.Table, Display = t.Table })
                    .ToList();

                _schemaTables[owner] = leaves;
                _loadedSchemas.Add(owner);
                node.IsLoaded = true;
                node.Subtitle = L.F("Wiz_SchemaSnapshotCount", "테이블·뷰 {0}개", leaves.Count);
                foreach (var leaf in leaves) node.Children.Add(leaf);
            }
            else
            {
                // Owners without snapshot data get a placeholder child so the node shows an
                // expander; LoadSchemaAsync replaces it on first expansion.
                node.Children.Add(WizardTableLeaf.Placeholder());
            }

            SchemaNodes.Add(node);
        }

        // Applies whatever filter text is already typed to the freshly built leaves.
        ApplyFilter();

        // 스냅샷은 이름뿐 — 이미 채운 스키마의 뷰 종류를 async로 보강
        _ = EnrichLoadedSchemaKindsAsync(_loadedSchemas.ToList());
    }

    private void TableFilter_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Only loaded nodes are refiltered; unloaded nodes keep their placeholder so they can still be
    /// expanded. A missing box or empty text counts as an empty filter.
    /// </summary>
    private void ApplyFilter()
    {
        var filter = TableFilterBox?.Text ?? string.Empty;
        foreach (var node in SchemaNodes)
        {
            if (!node.IsLoaded || !_schemaTables.TryGetValue(node.Owner, out var leaves)) continue;

            node.Children.Clear();
            foreach (var leaf in leaves.Where(l => NamePattern.IsMatch(l.Display, filter)))
                node.Children.Add(leaf);
        }
    }

    /// <summary>
    /// Registered on the TreeView itself, so every item's bubbling Expanded event arrives here;
    /// non-schema nodes are ignored.
    /// </summary>
    private async void SchemaNode_Expanded(object sender, RoutedEventArgs e)
    {
        // 자식(컨테이너)의 Expanded 가 부모 TreeView까지 올라온 것 — OriginalSource 가 펼쳐진 노드
        if (e.OriginalSource is not TreeViewItem tvi || tvi.DataContext is not WizardSchemaNode node) return;

        await LoadSchemaAsync(node);
    }

    private async Task LoadSchemaAsync(WizardSchemaNode node)
    {
        // Two guards apply. IsLoaded covers snapshot-filled nodes. The set's Add returns false for
        // an owner already in progress, so a second expansion during the awaits does not start
        // another read.
        if (node.IsLoaded) return;
        if (!_loadedSchemas.Add(node.Owner)) return;
        // Marked before the reads, so a failed read is not repeated on later expansions of this
        // node.
        node.IsLoaded = true;

        var repo = _repo();
        if (repo is null)
        {
            // Drops the placeholder so the node shows only the subtitle message.
            node.Children.Clear();
            node.Subtitle = L.T("Wiz_NotConnected_Tables", "접속이 없어 목록을 못 읽어요.");
            return;
        }

        // Builds a classifier for each load; ReadError passes it the error code when the exception
        // is an OracleQueryException.
        var classifier = new OracleErrorClassifier();

        // TABLE / VIEW 를 따로 읽고, 실패는 메시지로 남긴다
        ListingResult ReadError(Exception ex)
        {
            // Shows the raw message at once. The branches below overwrite it with a labelled
            // message once both reads have finished.
            DiagramHint.Text = ex.Message;
            classifier.Classify((ex as OracleQueryException)?.ErrorCode);
            // An empty list flagged unreadable keeps a failed read apart from a read that truly
            // returned nothing.
            return new ListingResult(Array.Empty<OracleObject>(), true, ex.Message);
        }

        ListingResult tables;
        // Tables and views are read one after the other, and each failure is caught on its own, so
        // one failing does not lose the other list.
        try { tables = new ListingResult(await repo.GetObjectsAsync(OracleObjectType.Table, node.Owner), false, null); }
        catch (Exception ex) { tables = ReadError(ex); }

        ListingResult views;
        try { views = new ListingResult(await repo.GetObjectsAsync(OracleObjectType.View, node.Owner), false, null); }
        catch (Exception ex) { views = ReadError(ex); }

        // Removes the placeholder before any outcome is shown.
        node.Children.Clear();

        // 테이블·뷰 둘 다 못 읽으면 두 메시지를 함께 보여 준다.
        if (tables.Unreadable && views.Unreadable)
        {
            node.Subtitle = L.T("Wiz_SchemaNotLoaded", "목록을 못 읽었어요.");
            DiagramHint.Text = string.Join(" / ",
                L.F("Wiz_ListFailPrefix", "{0} 목록을 못 읽었어요 — {1}", L.T("Wiz_LeafKindTable", "테이블"), tables.DbmsMessage),
                L.F("Wiz_ListFailPrefix", "{0} 목록을 못 읽었어요 — {1}", L.T("Wiz_LeafKindView", "뷰"), views.DbmsMessage));
            return;
        }

        // Tables come first, sorted by name, then views, also sorted, so the two kinds are grouped
        // rather than interleaved.
        var leaves = new List<WizardTableLeaf>();
        if (!tables.Unreadable)
            leaves.AddRange(tables.Items.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .Select(o => new WizardTableLeaf { QualifiedName = node.Owner + "." + o.Name, Display = o.Name, Kind = OracleObjectType.Table }));
        if (!views.Unreadable)
            leaves.AddRange(views.Items.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .Select(o => new WizardTableLeaf { QualifiedName = node.Owner + "." + o.Name, Display = o.Name, Kind = OracleObjectType.View }));

        // Cached even when one kind failed, so the filter works on whatever was read.
        _schemaTables[node.Owner] = leaves;

        // 한쪽만 못 읽은 경우는 따로 표시 — 숫자로 뭉치면 0개로 보이는 권한 문제를 가린다
        var tableCount = tables.Unreadable ? 0 : tables.Items.Count;
        var viewCount = views.Unreadable ? 0 : views.Items.Count;

        if (tables.Unreadable)
        {
            node.Subtitle = L.F("Wiz_SchemaTablesUnreadable", "뷰 {0}개 · 테이블은 못 읽었어요.", viewCount);
            DiagramHint.Text = L.F("Wiz_ListFailPrefix", "{0} 목록을 못 읽었어요 — {1}", L.T("Wiz_LeafKindTable", "테이블"), tables.DbmsMessage);
        }
        else if (views.Unreadable)
        {
            node.Subtitle = L.F("Wiz_SchemaViewsUnreadable", "테이블 {0}개 · 뷰는 못 읽었어요.", tableCount);
            DiagramHint.Text = L.F("Wiz_ListFailPrefix", "{0} 목록을 못 읽었어요 — {1}", L.T("Wiz_LeafKindView", "뷰"), views.DbmsMessage);
        }
        else if (tableCount + viewCount == 0)
        {
            node.Subtitle = L.T("Wiz_SchemaNothingVisible", "보이는 테이블·뷰가 없어요. 권한이 없어서 안 보일 수도 있어요.");
        }
        else
        {
            node.Subtitle = L.F("Wiz_SchemaLoadedCount", "테이블 {0}개 · 뷰 {1}개", tableCount, viewCount);
        }

        // New leaves go through the current filter so they match what the other nodes show.
        var filter = TableFilterBox?.Text ?? string.Empty;
        foreach (var leaf in leaves.Where(l => NamePattern.IsMatch(l.Display, filter)))
            node.Children.Add(leaf);
    }

    /// <summary>스냅샷으로 채운 스키마에서 뷰를 찾아 종류(T/V)를 보강</summary>
    private async Task EnrichLoadedSchemaKindsAsync(List<string> owners)
    {
        // Without a connection the snapshot leaves keep their existing Kind.
        var repo = _repo();
        if (repo is null) return;
        foreach (var owner in owners)
        {
            List<OracleObject> views;
            // A failing owner is skipped silently, since the leaves already exist and this step
            // only refines them.
            try { views = await repo.GetObjectsAsync(OracleObjectType.View, owner); }
            catch { continue; }
            // Skips owners with no views, and owners whose cache is gone because a refresh
            // replaced it in the meantime.
            if (views.Count == 0 || !_schemaTables.TryGetValue(owner, out var cached)) continue;

            var node = SchemaNodes.FirstOrDefault(n => string.Equals(n.Owner, owner, StringComparison.OrdinalIgnoreCase));
            if (node is null) continue;

            var viewNames = new HashSet<string>(views.Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            // Snapshot leaves carry no kind, so each name found in the view list is replaced by a
            // copy marked View; other leaves are reused unchanged.
            var enriched = cached.Select(lf => viewNames.Contains(lf.Display)
                ? new WizardTableLeaf { QualifiedName = lf.QualifiedName, Display = lf.Display, Kind = OracleObjectType.View }
                : lf).ToList();
            _schemaTables[owner] = enriched;

            var filter = TableFilterBox?.Text ?? string.Empty;
            // Rebuilds only this owner's visible children, applying the current filter.
            node.Children.Clear();
            foreach (var leaf in enriched.Where(l => NamePattern.IsMatch(l.Display, filter)))
                node.Children.Add(leaf);
        }
    }

    /// <summary>
    /// Splits at the last dot. "SCOTT.EMP" gives ("SCOTT", "EMP"), "A.B.C" gives ("A.B", "C"), and
    /// "EMP" or ".EMP" gives an empty owner with the whole text as the table.
    /// </summary>
    private static (string Owner, string Table) SplitOwner(string qualified)
    {
        var dot = qualified.LastIndexOf('.');
        return dot > 0 ? (qualified[..dot], qualified[(dot + 1)..]) : (string.Empty, qualified);
    }

    /// <summary>메타데이터 조회 결과 — Unreadable 이면 조회 실패(Items는 비어 있음)</summary>
    private readonly record struct ListingResult(IReadOnlyList<OracleObject> Items, bool Unreadable, string? DbmsMessage);

    /// <summary>
    /// Placeholder leaves are not real objects, so double-clicking them does nothing.
    /// </summary>
    private async void TableList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SchemaTree.SelectedItem is not WizardTableLeaf leaf || leaf.IsPlaceholder) return;
        await AddTableAsync(leaf.QualifiedName);
    }

    /// <summary>
    /// Takes the index before any await, so additions that overlap still get distinct aliases and
    /// grid slots.
    /// </summary>
    private async Task AddTableAsync(string qualifiedName)
    {
        var index = _nextTableIndex++;
        var table = new BuilderTable
        {
            TableName = qualifiedName,
            Alias = JoinSqlBuilder.SuggestAlias(index),
        };
        // Position is set before columns are read, so the card appears in its slot even if the
        // read fails.
        PlaceOnFreeSpot(table, index);

        var repo = _repo();
        if (repo is null)
        {
            // Without a connection the card still opens with a * column so the SQL stays valid.
            DiagramHint.Text = L.T("Wiz_NotConnected_Canvas", "접속이 없어 컬럼을 못 읽어요. * 로 넣어 둘게요.");
            AddStarColumn(table);
            FinishAddTable(table);
            return;
        }

        List<ColumnInfo> columns;
        try
        {
            // A qualified name such as "SCOTT.EMP" is passed straight to the repository.
            columns = await repo.GetColumnsAsync(qualifiedName);
        }
        catch (Exception ex)
        {
            // The exception message is kept on the card, where ColumnErrorDetail_Click can reveal
            // it.
            MarkColumnsUnreadable(table, ex.Message);
            FinishAddTable(table);
            return;
        }

        // An empty column list is handled as unreadable, with no error text.
        if (columns.Count == 0)
        {
            // 컬럼이 0개면 못 읽은 것으로 보고 * 와 직접 입력칸을 둔다
            MarkColumnsUnreadable(table, null);
            FinishAddTable(table);
            return;
        }

        foreach (var c in columns)
        {
            table.Columns.Add(new BuilderColumn
            {
                TableId = table.Id,
                Name = c.ColumnName,
                DataType = FormatType(c),
            });
        }

        // Columns start with the IsSelected value that BuilderColumn gives them when created.
        FinishAddTable(table);
    }

    /// <summary>
    /// Every add path, success or failure, ends here, so the card, hint and SQL are always updated
    /// together.
    /// </summary>
    private void FinishAddTable(BuilderTable table)
    {
        Tables.Add(table);
        UpdateHint();
        RebuildSql();

        // ItemContainerGenerator가 컨테이너를 만든 직후에 있어야 조인선을 그릴 수 있다
        Dispatcher.BeginInvoke(RedrawJoins, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A pre-checked * column so a card without column metadata still contributes to the SELECT
    /// list.
    /// </summary>
    private static void AddStarColumn(BuilderTable table)
    {
        table.Columns.Add(new BuilderColumn
        {
            TableId = table.Id,
            Name = "*",
            DataType = string.Empty,
            IsSelected = true,
        });
    }

    /// <summary>컬럼을 못 읽었을 때 *와 수동 입력칸을 함께 표시 — 캔버스는 연 채로 복구 경로를 열어 둔다</summary>
    private static void MarkColumnsUnreadable(BuilderTable table, string? dbmsError)
    {
        // Switches the card into its unreadable state, where the manual column box appears; a null
        // error means zero columns came back.
        table.ColumnsUnreadable = true;
        table.ColumnLoadError = dbmsError;
        AddStarColumn(table);
    }

    /// <summary>못 읽은 테이블 카드에서 컬럼 이름을 직접 입력 — Enter로 추가·체크 상태</summary>
    private void ManualColumn_KeyDown(object sender, KeyEventArgs e)
    {
        // The text box's Tag carries the card it belongs to; keys other than Enter pass through.
        if (e.Key != Key.Enter || sender is not TextBox box || box.Tag is not BuilderTable table) return;

        var name = box.Text?.Trim();
        // Blank or whitespace-only input adds nothing.
        if (string.IsNullOrEmpty(name)) return;

        table.Columns.Add(new BuilderColumn
        {
            TableId = table.Id,
            Name = name,
            DataType = string.Empty,
            IsSelected = true,
        });

        // Clears the box so the next name can be typed straight away.
        box.Clear();
        RebuildSql();
        e.Handled = true;
    }

    /// <summary>컬럼 오류 상세 문구 표시 토글</summary>
    private void ColumnErrorDetail_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is BuilderTable table)
            table.ShowColumnError = !table.ShowColumnError;
    }

    /// <summary>
    /// Builds the type label for a card. NUMBER with precision 10 and scale 2 gives NUMBER(10,2);
    /// precision 10 alone gives NUMBER(10); VARCHAR2 with length 30 gives VARCHAR2(30); DATE, CLOB
    /// and BLOB never show a length.
    /// </summary>
    private static string FormatType(ColumnInfo c)
    {
        return c.DataType switch
        {
            "NUMBER" when c.DataPrecision is not null && c.DataScale is not null
                => $"NUMBER({c.DataPrecision},{c.DataScale})",
            "NUMBER" when c.DataPrecision is not null
                => $"NUMBER({c.DataPrecision})",
            "NUMBER" or "DATE" or "CLOB" or "BLOB"
                => c.DataType,
            _ when c.DataLength is not null
                => $"{c.DataType}({c.DataLength})",
            _ => c.DataType,
        };
    }

    /// <summary>다이어그램 폭에 맞춘 격자로 펼침</summary>
    private void PlaceOnFreeSpot(BuilderTable table, int index)
    {
        // Card width plus a gap. With a 1000-wide scroll area this gives 3 columns, so index 4
        // lands at column 1, row 1, which is X 330 and Y 300.
        const double colWidth = 260 + 50;
        const double rowHeight = 280;
        // Before layout ActualWidth is 0, so the floor of 1 stacks cards in a single column
        // instead of dividing by zero columns.
        var cols = Math.Max(1, (int)(DiagramScroll.ActualWidth / colWidth));

        var col = index % cols;
        var row = index / cols;
        table.X = 20 + col * colWidth;
        table.Y = 20 + row * rowHeight;
    }

    /// <summary>
    /// The remove button's Tag carries its card model.
    /// </summary>
    private void RemoveTable_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not BuilderTable table) return;

        // Joins touching the table are removed first so the SQL never references a removed alias.
        _joins.RemoveAll(j => j.LeftTableId == table.Id || j.RightTableId == table.Id);
        Tables.Remove(table);

        UpdateHint();
        RebuildSql();
        RedrawJoins();
    }

    /// <summary>
    /// Resetting the index makes aliases and grid slots restart from the first one.
    /// </summary>
    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        Tables.Clear();
        _joins.Clear();
        _nextTableIndex = 0;

        UpdateHint();
        RebuildSql();
        RedrawJoins();
    }

    /// <summary>현재 캔버스의 모든 테이블 컬럼을 전체 선택 ↔ 전체 해제 — 체크 상태는 카드·SQL 미리보기에 즉시 반영</summary>
    private void SelectAllColumns_Click(object sender, RoutedEventArgs e)
    {
        // All columns on every card, * and manually typed ones included.
        var allColumns = Tables.SelectMany(t => t.Columns).ToList();
        if (allColumns.Count == 0)
        {
            DiagramHint.Text = L.T("Wiz_AddTablesFirst", "테이블이나 뷰를 추가하세요.");
            return;
        }

        // If any column is unchecked, all are checked; if every one is already checked, all are
        // cleared. With 3 of 5 checked the click checks all 5.
        var turningOn = allColumns.Any(c => !c.IsSelected);

        foreach (var c in allColumns)  c.IsSelected = turningOn;

        // The button then offers the opposite action.
        SelectAllBtn.Content = turningOn
            ? L.T("Wiz_DeselectAllColumns", "컬럼 전체 해제")
            : L.T("Wiz_SelectAllColumns", "컬럼 전체 선택");
        RebuildSql();
    }

    /// <summary>
    /// Lays cards out again in collection order, using the same grid as new cards.
    /// </summary>
    private void AutoArrange_Click(object sender, RoutedEventArgs e)
    {
        for (var i = 0; i < Tables.Count; i++)
            PlaceOnFreeSpot(Tables[i], i);

        // Deferred until bindings have moved the cards, so anchors are read from their new
        // positions.
        Dispatcher.BeginInvoke(RedrawJoins, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateHint()
    {
        // Shows either the empty-canvas prompt or the table and join counts.
        DiagramHint.Text = Tables.Count == 0
            ? L.T("Wiz_AddTablesFirst", "테이블이나 뷰를 추가하세요.")
            : L.F("Wiz_Stat", "테이블 {0}개 · 조인 {1}개", Tables.Count, _joins.Count);
    }

    #endregion

    #region Diagram interaction

    /// <summary>
    /// 캡처는 분기 후 조건부로 건다. 무조건 걸면 인라인 TextBox 클릭까지 빨아들여 커서 배치가 깨진다.
    /// </summary>
    private void Diagram_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Hit tests are done by hand so the code can decide which element owns the press before
        // any capture is taken.
        var pt = e.GetPosition(DiagramRoot);
        var hit = HitElementAt(pt);
        if (hit is null) return;

        // Checkboxes, buttons and text boxes keep their own clicks, so checking a column or typing
        // an alias never starts a drag.
        if (FindAncestor<CheckBox>(hit) is not null) return;
        if (FindAncestor<Button>(hit) is not null) return;
        if (FindAncestor<TextBox>(hit) is not null) return;

        // Join curves are tested before columns and cards. A single click is left unhandled so the
        // right-click delete handlers still work; a double click advances the join kind.
        if (FindAncestorWithTag<BuilderJoin>(hit) is { Tag: BuilderJoin join })
        {
            if (e.ClickCount == 2)
            {
                join.Kind = join.Kind.Next();
                RebuildSql();
                RedrawJoins();
                e.Handled = true;
            }
            return;
        }

        // Tested before the card, because column cells sit inside a card and should start a link,
        // not move the card.
        if (FindAncestorWithTag<BuilderColumn>(hit) is { Tag: BuilderColumn column })
        {
            BeginLink(column, pt);
            e.Handled = true;
            return;
        }

        if (FindAncestorWithTag<BuilderTable>(hit) is { Tag: BuilderTable tableModel })
        {
            if (e.ClickCount == 2)
            {
                // A double click on a card clears any drag begun by the first click before opening
                // alias editing.
                EndDrag();
                tableModel.IsEditingAlias = true;
            }
            else
            {
                _dragTable = tableModel;
                _dragOffset = new WPoint(pt.X - tableModel.X, pt.Y - tableModel.Y);
                // Capture keeps move and up events coming here even when the cursor leaves the
                // card.
                DiagramRoot.CaptureMouse();
            }
            e.Handled = true;
        }
    }

    private void BeginLink(BuilderColumn col, WPoint pt)
    {
        _linkFrom = col;
        // The line is invisible to hit tests, so the drop-point test in Diagram_MouseUp finds the
        // column under it rather than the line itself.
        _rubberBand = new System.Windows.Shapes.Line
        {
            X1 = pt.X, Y1 = pt.Y, X2 = pt.X, Y2 = pt.Y,
            Stroke = Brushes.OrangeRed,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            IsHitTestVisible = false,
        };
        JoinLayer.Children.Add(_rubberBand);
        DiagramRoot.CaptureMouse();
    }

    /// <summary>별칭 편집칸이 보이면 포커스를 주고 전체 선택한다.</summary>
    private void AliasBox_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Reacts only when the box becomes visible, not when it hides.
        if (sender is not TextBox tb || !tb.IsVisible) return;
        // Deferred so focus and selection happen after the visibility change has been processed.
        Dispatcher.BeginInvoke(() =>
        {
            tb.Focus();
            tb.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void AliasBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape both end editing; other keys edit the alias normally.
        if (e.Key is not (Key.Enter or Key.Escape)) return;

        if (sender is TextBox { Tag: BuilderTable table })
            table.IsEditingAlias = false;

        // The alias appears in the SQL and can change card size, so both the SQL and the join
        // lines are refreshed.
        RebuildSql();
        RedrawJoins();
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the box ends editing the same way Enter does.
    /// </summary>
    private void AliasBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox { Tag: BuilderTable table })
            table.IsEditingAlias = false;

        RebuildSql();
        RedrawJoins();
    }

    /// <summary>
    /// The drag source becomes the left side of the join, and the drop target the right side.
    /// </summary>
    private void TryCreateJoin(BuilderColumn from, BuilderColumn to)
    {
        // Dropping on the source column itself also lands here, because it belongs to the same
        // table.
        if (from.TableId == to.TableId)
        {
            DiagramHint.Text = L.T("Wiz_Msg_SameTable", "같은 테이블끼리는 이을 수 없어요. 셀프 조인은 같은 테이블을 한 번 더 추가하세요.");
            return;
        }

        if (_joins.Any(j => j.SameEndpoints(from.TableId, from.Name, to.TableId, to.Name)))
        {
            DiagramHint.Text = L.T("Wiz_Msg_AlreadyJoined", "이미 이어져 있는 컬럼이에요.");
            return;
        }

        // New joins always start as inner joins; the kind is changed later by double-clicking the
        // line.
        _joins.Add(new BuilderJoin
        {
            LeftTableId = from.TableId,
            LeftColumn = from.Name,
            RightTableId = to.TableId,
            RightColumn = to.Name,
            Kind = JoinKind.Inner,
        });

        UpdateHint();
        RebuildSql();
        RedrawJoins();
    }

    private void Diagram_MouseMove(object sender, MouseEventArgs e)
    {
        // A move without the left button means the release was missed, so any drag or link is
        // dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag();
            return;
        }

        var pt = e.GetPosition(DiagramRoot);

        if (_dragTable is not null)
        {
            // Clamped at 0 so cards cannot be dragged past the top or left edge.
            _dragTable.X = Math.Max(0, pt.X - _dragOffset.X);
            _dragTable.Y = Math.Max(0, pt.Y - _dragOffset.Y);
            // Joins follow the card on every move.
            RedrawJoins();
        }
        else if (_rubberBand is not null)
        {
            _rubberBand.X2 = pt.X;
            _rubberBand.Y2 = pt.Y;
        }
    }

    /// <summary>
    /// Fires for both card drags and links; only a link needs the drop-point test.
    /// </summary>
    private void Diagram_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_linkFrom is not null)
        {
            var hit = HitElementAt(e.GetPosition(DiagramRoot));
            if (hit is not null
                && FindAncestorWithTag<BuilderColumn>(hit) is { Tag: BuilderColumn target })
            {
                TryCreateJoin(_linkFrom, target);
            }
            else
            {
                DiagramHint.Text = L.T("Wiz_Msg_DropOnColumn", "컬럼 위에 놓아야 조인이 생겨요.");
            }
        }

        // Runs in every case, clearing state, the rubber band and capture.
        EndDrag();
    }

    /// <summary>DiagramRoot 기준으로 맨 위의 시각 요소를 찾는다.</summary>
    private DependencyObject? HitElementAt(WPoint pt)
    {
        DependencyObject? found = null;
        // Stops at the first result, which is the topmost visual under the point.
        VisualTreeHelper.HitTest(DiagramRoot, null,
            res =>
            {
                found = res.VisualHit;
                return HitTestResultBehavior.Stop;
            },
            new PointHitTestParameters(pt));
        return found;
    }

    /// <summary>
    /// Walks up the visual tree from the hit element, returning the element itself if it already
    /// matches.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T typed) return typed;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>
    /// Finds the nearest element whose Tag holds a model of type T; the diagram's cards, cells and
    /// join shapes use their Tag this way.
    /// </summary>
    private static FrameworkElement? FindAncestorWithTag<T>(DependencyObject node) where T : class
    {
        while (node is not null)
        {
            if (node is FrameworkElement fe && fe.Tag is T) return fe;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>우클릭하면 진행 중인 끌기·연결을 취소한다.</summary>
    private void Diagram_RightButtonDown(object sender, MouseButtonEventArgs e) => EndDrag();

    /// <summary>
    /// Shared reset for drags and links. It is safe when nothing is in progress, because each step
    /// checks its own state.
    /// </summary>
    private void EndDrag()
    {
        _dragTable = null;
        _linkFrom = null;

        if (_rubberBand is not null)
        {
            JoinLayer.Children.Remove(_rubberBand);
            _rubberBand = null;
        }

        if (DiagramRoot.IsMouseCaptured) DiagramRoot.ReleaseMouseCapture();
    }

    /// <summary>
    /// 테이블 위치는 XAML 바인딩으로 갱신된다. 조인선만 코드로 다시 그리고, 연결 중인 고무줄 선은 남겨 둔다.
    /// </summary>
    private void RedrawJoins()
    {
        // Walks backwards so removals don't shift indices still to be visited, and keeps the
        // rubber band during a link.
        for (var i = JoinLayer.Children.Count - 1; i >= 0; i--)
        {
            if (JoinLayer.Children[i] != _rubberBand) JoinLayer.Children.RemoveAt(i);
        }

        // Iterates a copy because DrawJoin attaches handlers that remove joins.
        foreach (var join in _joins.ToList())
        {
            // Joins whose card is not yet laid out are skipped; the deferred redraw after layout
            // picks them up.
            if (!TryGetAnchor(join.LeftTableId, join.LeftColumn, out var leftBox, out var leftY)) continue;
            if (!TryGetAnchor(join.RightTableId, join.RightColumn, out var rightBox, out var rightY)) continue;

            // 두 카드의 중심을 비교해 마주 보는 면끼리 잇는다
            var leftOnRight = leftBox.X + leftBox.Width / 2 <= rightBox.X + rightBox.Width / 2;

            var p1 = new WPoint(leftOnRight ? leftBox.Right : leftBox.Left, leftY);
            var p2 = new WPoint(leftOnRight ? rightBox.Left : rightBox.Right, rightY);

            DrawJoin(join, p1, p2);
        }
    }

    private void DrawJoin(BuilderJoin join, WPoint p1, WPoint p2)
    {
        var brush = join.Kind == JoinKind.Inner ? Brushes.SteelBlue : Brushes.DarkOrange;

        // Horizontal control offset, at least 30. A gap of 50 between the ends gives 30, and a gap
        // of 400 gives 200, so the ends leave each card horizontally.
        var gap = Math.Max(30, Math.Abs(p2.X - p1.X) / 2);
        var geometry = new PathGeometry();
        var figure = new PathFigure { StartPoint = p1 };
        figure.Segments.Add(new BezierSegment(
            new WPoint(p1.X + gap, p1.Y),
            new WPoint(p2.X - gap, p2.Y),
            p2, true));
        geometry.Figures.Add(figure);

        // 클릭 영역은 굵고 투명하게 — 더블클릭으로 종류 변경, 우클릭으로 삭제
        var hit = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Stroke = Brushes.Transparent,
            StrokeThickness = 12,
            Cursor = Cursors.Hand,
            Tag = join,
            ToolTip = L.F("Wiz_Join_Tip", "{0} — 더블클릭하면 INNER→LEFT→RIGHT→FULL, 우클릭하면 삭제", join.Kind.ToLabel()),
        };
        // Right-click removes only this join; the redraw then discards this shape along with every
        // other one.
        hit.MouseRightButtonDown += (_, e) =>
        {
            _joins.Remove(join);
            UpdateHint();
            RebuildSql();
            RedrawJoins();
            e.Handled = true;
        };
        JoinLayer.Children.Add(hit);

        // The visible stroke ignores hit tests so clicks reach the wide shape below it.
        JoinLayer.Children.Add(new System.Windows.Shapes.Path { Data = geometry, Stroke = brush, StrokeThickness = 2, IsHitTestVisible = false });

        var mid = new WPoint((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        var label = new Border
        {
            Background = brush,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Child = new TextBlock
            {
                Text = join.Kind.ToLabel(),
                Foreground = Brushes.White,
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false,
            },
            Cursor = Cursors.Hand,
            Tag = join,
            ToolTip = L.F("Wiz_Join_Tip", "{0} — 더블클릭하면 INNER→LEFT→RIGHT→FULL, 우클릭하면 삭제", join.Kind.ToLabel()),
        };
        // The label removes the join the same way, so both the label and the curve respond.
        label.MouseRightButtonDown += (_, e) =>
        {
            _joins.Remove(join);
            UpdateHint();
            RebuildSql();
            RedrawJoins();
            e.Handled = true;
        };
        // The label is not in the tree yet, so it is measured now to get a DesiredSize for
        // centering at the midpoint.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, mid.X - label.DesiredSize.Width / 2);
        Canvas.SetTop(label, mid.Y - label.DesiredSize.Height / 2);
        JoinLayer.Children.Add(label);
    }

    /// <summary>컬럼 셀의 실제 Y(카드 상단 + 셀 중심)를 구한다. 조인선이 셀 중심에 박히도록</summary>
    private bool TryGetAnchor(string tableId, string columnName, out Rect box, out double midY)
    {
        box = default;
        midY = 0;

        // The join names its table by Id; a table that has been removed yields no anchor.
        var model = Tables.FirstOrDefault(t => t.Id == tableId);
        if (model is null) return false;

        // No container, or zero width, means the card has not been laid out yet.
        if (TableLayer.ItemContainerGenerator.ContainerFromItem(model) is not FrameworkElement container
            || container.ActualWidth <= 0)
        {
            return false;
        }

        var origin = container.TranslatePoint(new WPoint(0, 0), DiagramRoot);
        box = new Rect(origin, new Size(container.ActualWidth, container.ActualHeight));

        // Searches the card's visuals for the cell whose Tag is this column, matched by both name
        // and table Id.
        var cell = FindDescendants<Border>(container)
            .FirstOrDefault(b => b.Tag is BuilderColumn c && c.Name == columnName && c.TableId == tableId);

        if (cell is not null && cell.ActualHeight > 0)
        {
            var cellTop = cell.TranslatePoint(new WPoint(0, 0), DiagramRoot);
            midY = cellTop.Y + cell.ActualHeight / 2;
        }
        else
        {
            // 셀을 찾지 못하면 카드 중앙으로 대체
            midY = box.Top + box.Height / 2;
        }

        // A card found without its cell still anchors, at the card's vertical center.
        return true;
    }

    /// <summary>
    /// Depth-first, pre-order walk that yields every descendant of type T, nested ones included.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed) yield return typed;
            foreach (var nested in FindDescendants<T>(child)) yield return nested;
        }
    }

    #endregion

    #region Condition / SQL

    /// <summary>
    /// Column checkbox and condition box changes both regenerate the SQL straight away.
    /// </summary>
    private void Column_Changed(object sender, RoutedEventArgs e) => RebuildSql();
    private void Condition_Changed(object sender, TextChangedEventArgs e) => RebuildSql();

    private void RebuildSql()
    {
        // With no tables the preview is cleared instead of asking the builder for SQL.
        if (Tables.Count == 0)
        {
            TxtGeneratedSql.Text = string.Empty;
            return;
        }

        // Each call converts the current cards and joins into query models, so the SQL always
        // reflects the latest state.
        TxtGeneratedSql.Text = JoinSqlBuilder.Build(
            Tables.Select(t => t.ToQueryTable()).ToList(),
            _joins.Select(j => j.ToQueryJoin()).ToList(),
            TxtWhere?.Text,
            TxtOrderBy?.Text);
    }

    /// <summary>
    /// Whitespace-only text is never copied to the clipboard.
    /// </summary>
    private void CopySql_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TxtGeneratedSql.Text))
            Clipboard.SetText(TxtGeneratedSql.Text);
    }

    private void SendToEditor_Click(object sender, RoutedEventArgs e)
    {
        // Sends whatever the preview holds; the handoff result decides the message.
        var result = _handoff.Send(TxtGeneratedSql.Text);
        // Only the no-content and no-receiver outcomes set a hint; any other outcome leaves the
        // hint unchanged.
        switch (result.Outcome)
        {
            case SqlHandoffOutcome.NoContent:
                DiagramHint.Text = L.T("Wiz_Msg_NoSql", "생성된 SQL이 없습니다. 테이블이나 뷰를 먼저 추가하세요.");
                break;
            case SqlHandoffOutcome.NoReceiver:
                DiagramHint.Text = L.T("Wiz_Disabled_NeedConnect", "SQL을 받을 편집기가 없습니다.");
                break;
        }
    }

    #endregion

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // A host that subscribes handles the close itself; otherwise the window holding this panel
        // is closed.
        if (CloseRequested is not null) CloseRequested(this, EventArgs.Empty);
        else Window.GetWindow(this)?.Close();
    }
}
