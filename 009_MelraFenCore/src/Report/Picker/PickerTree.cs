using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 보고서 대상 객체를 고르는 DB 트리 패널의 모델.
/// 트리 구조는 필요할 때마다 지연 로딩하고, 체크 상태는 <see cref="Picked"/>가 갖는다.
/// </summary>
/// <remarks>
/// ### 지연 로딩
/// - 분류 칸을 펼치면 그 한 칸만 <c>GetObjects</c> 1건으로 받는다.
/// - 한 스키마의 미획득 분류를 여러 개 묶어 체크할 때는 <c>GetObjectsOfSchema</c> 1건으로 받아 나눈다.
/// - 객체가 0건이어도 로드 완료(<c>Empty</c>)로 확정된다.
///
/// ### 한 칸에 요청 하나
/// 같은 칸에 목록 요청이 겹치지 않는다. 상태 변화는 <see cref="Changed"/>로 통지한다.
/// 이 클래스는 <see cref="IObjectCatalogReader"/>의 결과 표면만 쓰고 Oracle 드라이버를 참조하지 않는다.
/// </remarks>
public sealed partial class PickerTree
{
    /// <summary>공개(PUBLIC) 스키마의 실명.</summary>
    public const string PublicSchemaName = "PUBLIC";

    private readonly Dictionary<string, PickerNode> _schemas = new(StringComparer.Ordinal);
    private readonly List<PickerNode> _userSchemas = new();
    private readonly List<PickerNode> _invisible = new();
    private readonly HashSet<DbObjectType> _enabled = new() { DbObjectType.Table };
    private readonly IObjectCatalogReader _reader;
    private readonly Dictionary<long, (int, int)> _opCounts = new();

    private PickerNode? _public;
    private SearchState? _search;
    private CancellationTokenSource? _schemaCts;
    private CancellationTokenSource? _searchCts;
    private PickerLoadState _invisibleState = PickerLoadState.NotLoaded;
    private DbFailure? _invisibleFailure;
    private long _op;
    private int _generation;

    #region 생성

    public PickerTree(IObjectCatalogReader reader, PickedSet? picked = null)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        Picked = picked ?? new PickedSet();
        Undo = new BulkUndo(Picked);
        AllRow = new PickerNode(this, PickerNodeKind.AllRow, string.Empty, null);
        SystemGroup = new PickerNode(this, PickerNodeKind.SystemGroup, string.Empty, null);
        InvisibleGroup = new PickerNode(this, PickerNodeKind.InvisibleGroup, string.Empty, null);
        Picked.Changed += OnPickedChanged;
    }

    #endregion

    #region 공개 상태

    /// <summary>체크 상태의 유일한 저장처.</summary>
    public PickedSet Picked { get; }

    /// <summary>대량 동작 되돌리기.</summary>
    public BulkUndo Undo { get; }

    /// <summary>전체(ALL) 행.</summary>
    public PickerNode AllRow { get; }

    /// <summary>시스템 관리 스키마 그룹.</summary>
    public PickerNode SystemGroup { get; }

    /// <summary>안 보이는 스키마 그룹.</summary>
    public PickerNode InvisibleGroup { get; }

    /// <summary>공개(PUBLIC) 스키마. 공개 객체가 없으면 <c>null</c>.</summary>
    public PickerNode? PublicSchema => _public;

    /// <summary>스키마 목록 조회 상태.</summary>
    public PickerLoadState SchemaListState { get; private set; } = PickerLoadState.NotLoaded;

    /// <summary>스키마 목록 실패 사유.</summary>
    public DbFailure? SchemaListFailure { get; private set; }

    /// <summary>마지막 스키마 목록 결과.</summary>
    public SchemaListResult? LastSchemaList { get; private set; }

    /// <summary>공개(PUBLIC) 확인이 실패했으면 그 실패. 성공·목록 실패면 <c>null</c>.</summary>
    public DbFailure? PublicCheckFailure { get; private set; }

    /// <summary>연결이 끊겨 화면은 남고 다시 불러오기만 막힌 상태.</summary>
    public bool IsDetached { get; private set; }

    /// <summary>화면에 있는 사용자 스키마 수.</summary>
    public int UserSchemaCount => _userSchemas.Count;

    #endregion

    #region 표시 필터

    /// <summary>현재 필터에 들어간 분류 종류를 화면 순서대로 준다.</summary>
    public IReadOnlyList<DbObjectType> EnabledKinds =>
        PickerCategories.All.Where(c => _enabled.Contains(c.Type)).Select(c => c.Type).ToList();

    #endregion

    #region 검색

    /// <summary>검색 모드가 켜져 있는지.</summary>
    public bool IsSearchActive => _search != null;

    /// <summary>현재 검색 결과. 없으면 <c>null</c>.</summary>
    public ObjectSearchResult? ActiveSearch => _search?.Result;

    /// <summary>
    /// 지금 화면의 첫 줄 행들. 검색 중에는 맞는 칸이 하나라도 있는 것만 남긴다.
    /// 판정은 UI가 아니라 저장소가 한다.
    /// </summary>
    public IReadOnlyList<PickerNode> TopRows
    {
        get
        {
            var rows = new List<PickerNode> { AllRow };
            if (_search is { } s)
            {
                rows.AddRange(_userSchemas.Where(n => s.TotalOf(n) > 0));
                if (_public is not null && s.TotalOf(_public) > 0) rows.Add(_public);
                if (s.TotalOf(SystemGroup) > 0) rows.Add(SystemGroup);
            }
            else
            {
                rows.AddRange(_userSchemas);
                if (_public is not null) rows.Add(_public);
                if (SystemGroup.Members.Count > 0) rows.Add(SystemGroup);
                // The invisible group is also shown when its query failed, so the failure can be
                // displayed.
                if (_invisible.Count > 0 || _invisibleState == PickerLoadState.Failed) rows.Add(InvisibleGroup);
            }
            return rows;
        }
    }

    #endregion

    #region 메서드

    /// <summary>실명으로 스키마 노드를 찾는다. 없으면 <c>null</c>.</summary>
    public PickerNode? FindSchema(string schema) =>
        _schemas.TryGetValue(schema, out var n) ? n : null;

    #endregion

    #region 프라이빗 필드

    /// <summary>조회 결과에 요청한 분류를 읽었다는 표시가 없을 때의 메시지.</summary>
    private const string EmptyResultMessage = "조회 결과에 {0} 를 읽었다는 표시가 없어요.";

    #endregion

    #region 프라이빗 클래스

    /// <summary>
    /// 같은 스키마의 분류를 한 번에 품은 조회 한 건. 한 스키마의 미획득 칸이
    /// 여러 개일 때 조회 1건으로 묶는다. 취소는 모든 칸이 빠졌을 때만 건다.
    /// </summary>
    private sealed class LoadRequest
    {
        public readonly CancellationTokenSource Cts = new();
        public readonly HashSet<PickerNode> Covered = new();
        public int Generation;
        public Task Task = Task.CompletedTask;
    }

    /// <summary>
    /// 검색 결과와 행마다의 집계. 검색어가 바뀌면 버린다. 표시 필터는 전체 결과 위에서
    /// 다시 센다 — 보이지 않는 종류는 <see cref="VisibleHits"/>에서 제외된다.
    /// </summary>
    private sealed class SearchState
    {
        public SearchState(ObjectSearchResult result)
        {
            Result = result;
        }

        public ObjectSearchResult Result { get; }
        public List<PickerNode> Hits { get; } = new();
        /// <summary>트리에 놓을 수 없었던 결과 수.</summary>
        public int Unplaced { get; set; }

        /// <summary>보이는 종류만 추린 칸. 집계·가지·키 인덱스가 모두 이것만 쓴다.</summary>
        public List<PickerNode> VisibleHits { get; private set; } = new();
        public HashSet<PickKey> VisibleKeys { get; private set; } = new();
        /// <summary>행마다 그 아래에 있는 보이는 일치 칸 수.</summary>
        public Dictionary<PickerNode, int> Total { get; } = new();
        /// <summary>Total과 같되 현재 체크된 몫.</summary>
        public Dictionary<PickerNode, int> Checked { get; } = new();
        /// <summary>부모 → 보여줄 자식 (분류 한 칸 안에서).</summary>
        public Dictionary<PickerNode, List<PickerNode>> Children { get; } = new();

        public int TotalOf(PickerNode n) => Total.TryGetValue(n, out var v) ? v : 0;
        public int CheckedOf(PickerNode n) => Checked.TryGetValue(n, out var v) ? v : 0;

        /// <summary>종류를 끄고 켜면 보이는 칸이 달라지므로 이 결과의 집계를 처음부터 다시 센다.
        /// 다시 조회하지 않는다.</summary>
        public void Recompute(PickerTree tree)
        {
            // Hits are kept whole and filtered on every recompute, so turning a kind back on
            // restores its hits without a new query.
            VisibleHits = Hits.Where(h => tree._enabled.Contains(h.Category!.Type)).ToList();
            VisibleKeys = VisibleHits.Select(h => h.Key!.Value).ToHashSet();
            Total.Clear();
            Checked.Clear();
            Children.Clear();
            foreach (var h in VisibleHits)
            {
                // The checked counts use the current Picked set at recompute time. After that,
                // Adjust keeps them in step.
                var isChecked = tree.Picked.Contains(h.Key!.Value);
                foreach (var a in tree.CountingAncestors(h))
                {
                    Total[a] = TotalOf(a) + 1;
                    if (isChecked) Checked[a] = CheckedOf(a) + 1;
                }
                if (!Children.TryGetValue(h.Parent!, out var list)) Children[h.Parent!] = list = new List<PickerNode>();
                list.Add(h);
            }
            foreach (var list in Children.Values)
                list.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
        }
    }

    #endregion

    #region 전체 행 체크

    /// <summary>
    /// 전체 행·시스템 그룹·스키마·분류 칸을 누른 결과.
    /// </summary>
    public async Task<PickerPressResult> PressAsync(PickerNode node, bool confirmed = false)
    {
        if (!node.HasCheckBox)
            return new PickerPressResult(PickerPressStatus.NotCheckable, false, 0, 0, 0, 0);

        var op = NextOp();
        // A zero tally is registered for this operation. OnPickedChanged only adds to entries
        // already present, so only changes tagged with this op, including those from
        // ApplyPendingOn during the await below, are counted into the result.
        _opCounts[op] = (0, 0);
        try
        {
            if (node.Kind == PickerNodeKind.Object)
            {
                var key = node.Key!.Value;
                var on = !Picked.Contains(key);
                if (on) Picked.AddRange(new[] { key }, op);
                else Picked.RemoveRange(new[] { key }, op);
                return Result(op, on, 0, 0);
            }

            // The next state comes from the tri-state display, so a partly checked row turns fully
            // on when pressed.
            var next = TriStateRule.NextOnPress(CheckStateOf(node));
            // 시스템 관리 스키마 그룹 체크는 확인을 한 번 더 받는다.
            if (next && node.Kind == PickerNodeKind.SystemGroup && !confirmed)
                return new PickerPressResult(PickerPressStatus.NeedsConfirmation, true, 0, 0, 0, 0);

            if (_search is { } s)
            {
                // In search mode only visible hits are touched. Unloaded categories are never
                // queried, and hidden kinds are never checked.
                var keys = s.VisibleHits.Where(h => IsUnder(h, node)).Select(h => h.Key!.Value).ToList();
                if (next) Picked.AddRange(keys, op);
                else Picked.RemoveRange(keys, op);
                return Result(op, next, 0, 0);
            }

            var categories = VisibleCategoriesUnder(node);
            if (!next)
            {
                var remove = new List<PickKey>();
                foreach (var schemaGroup in categories.GroupBy(c => c.Parent!))
                {
                    // Clearing the pending mark stops an in-flight load for these categories from
                    // re-checking its objects after the user unchecked them.
                    foreach (var c in schemaGroup) c.PendingOnOperation = 0;
                    var types = schemaGroup.Select(c => c.Category!.Type).ToHashSet();
                    remove.AddRange(Picked.InSchema(schemaGroup.Key.Name).Where(k => types.Contains(k.Type)));
                }
                Picked.RemoveRange(remove, op);
                return Result(op, false, 0, 0);
            }

            // 이미 알려진 칸은 그 시점의 목록을 체크한다.
            Picked.AddRange(categories.Where(c => c.State.IsKnown()).SelectMany(c => c.Loaded.Select(n => n.Key!.Value)), op);

            var started = new List<Task>();
            var startedCount = 0;
            // 한 스키마의 미획득 칸을 조회 1건으로 묶는다.
            foreach (var group in categories.Where(c => !c.State.IsKnown()).GroupBy(c => c.Parent!))
            {
                var batch = new List<PickerNode>();
                foreach (var c in group)
                {
                    c.PendingOnOperation = op;
                    // A category already Loading joins the running request's Task. It is not
                    // queried again; its pending mark is still set to this op, so ApplyPendingOn
                    // checks it when that reply lands.
                    if (c.State == PickerLoadState.Loading && c.Request is LoadRequest busy) started.Add(busy.Task);
                    else batch.Add(c);
                }
                // One request per schema, covering all of that schema's unloaded visible
                // categories. For example, Table and View not yet loaded under one schema give one
                // GetObjectsOfSchema call, not two.
                if (batch.Count > 0) { started.Add(StartLoad(group.Key, batch)); startedCount++; }
            }
            if (started.Count > 0) await Task.WhenAll(started);

            // Counted after the await. Categories that ended Failed or Stopped show up here as not
            // loaded.
            var notLoaded = categories.Count(c => !c.State.IsKnown());
            return Result(op, true, startedCount, notLoaded);
        }
        finally
        {
            // The entry is removed even on exception. Otherwise later changes reusing nothing
            // would leave the dictionary growing with dead op ids.
            _opCounts.Remove(op);
        }
    }

    private PickerPressResult Result(long op, bool on, int started, int notLoaded)
    {
        // A missing entry counts as no change. The status is Changed if any key was added or
        // removed, or if a load was started whose result may check objects later.
        var (a, r) = _opCounts.TryGetValue(op, out var c) ? c : (0, 0);
        return new PickerPressResult(a + r > 0 || started > 0
            ? PickerPressStatus.Changed
            : PickerPressStatus.NoChange, on, a, r, started, notLoaded);
    }

    /// <summary>분류 칸 하나나 스키마 하나의 보이는 칸을 다시 조회한다.</summary>
    public Task ReloadAsync(PickerNode node)
    {
        if (IsDetached) return Task.CompletedTask;
        switch (node.Kind)
        {
            case PickerNodeKind.Category:
                return StartLoad(node.Parent!, new List<PickerNode> { node });
            case PickerNodeKind.Schema:
            case PickerNodeKind.PublicSchema:
            {
                // A schema with every category filtered out does nothing.
                return VisibleCategories(node).Count == 0 ? Task.CompletedTask : StartLoad(node, VisibleCategories(node));
            }
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// 조회 중인 칸에 중지를 건다. 중지된 칸은 항상 <c>Stopped</c>이고 조용히 재시도하지 않는다.
    /// </summary>
    public int StopLoading(PickerNode node)
    {
        var count = 0;
        foreach (var c in AllCategoriesUnder(node).Where(c => c.State == PickerLoadState.Loading).ToList())
        {
            DetachRequest(c);
            // A stopped category is not retried automatically, and its pending bulk check is
            // dropped.
            SetCategoryState(c, PickerLoadState.Stopped, null, null);
            c.PendingOnOperation = 0;
            count++;
        }
        if (count > 0) RaiseChanged();
        return count;
    }

    #endregion

    #region 되돌리기

    /// <summary>이번 편집 화면의 체크·해제를 직전 대량 동작 한 번만큼 되돌린다.</summary>
    public bool UndoLastBulk()
    {
        if (!Undo.CanUndo) return false;
        // The undo target is read before Undo runs. Pending marks from that bulk press are
        // cleared, so a load still in flight does not re-check what is being undone.
        var op = Undo.OperationId;
        foreach (var c in _schemas.Values.SelectMany(s => s.Categories))
            if (c.PendingOnOperation == op) c.PendingOnOperation = 0;
        // The undo is itself recorded as a new operation id.
        return Undo.Undo(NextOp());
    }

    /// <summary>이번 편집 화면의 체크를 모두 뺀다.</summary>
    public int ClearPicked()
    {
        var op = NextOp();
        // All pending marks are cleared so no late load adds checks back after the clear.
        foreach (var c in _schemas.Values.SelectMany(s => s.Categories)) c.PendingOnOperation = 0;
        return Picked.Clear(op);
    }

    #endregion

    #region 선택 목록

    /// <summary>선택 목록 한 줄을 뺀다.</summary>
    public bool RemovePicked(PickKey key) => Picked.RemoveRange(new[] { key }, NextOp()) > 0;

    /// <summary>화면마다 단조 증가하는 작업 식별값.</summary>
    private long NextOp() => ++_op;

    #endregion

    #region 표시 필터

    /// <summary>
    /// 분류 하나의 필터를 바꾼다. 빈 집합은 받지 않아 모든 분류가 꺼지는 일을 막는다.
    /// </summary>
    public PickerFilterResult SetKindEnabled(DbObjectType type, bool enabled)
    {
        if (!PickerCategories.Contains(type))
            return new PickerFilterResult(PickerFilterStatus.Rejected, PickerFilterRejectReason.NotACategory);

        if (enabled)
        {
            if (!_enabled.Add(type))
                return new PickerFilterResult(PickerFilterStatus.NoChange, PickerFilterRejectReason.None);
        }
        else
        {
            if (!_enabled.Contains(type))
                return new PickerFilterResult(PickerFilterStatus.NoChange, PickerFilterRejectReason.None);
            // Removing the only enabled kind is refused, so at least one kind is always enabled.
            if (_enabled.Count == 1)
                return new PickerFilterResult(PickerFilterStatus.Rejected, PickerFilterRejectReason.LastKind);
            _enabled.Remove(type);
        }

        // Search counts depend on the enabled kinds, so they are recounted from the stored hits
        // without a new query.
        _search?.Recompute(this);
        RaiseChanged();
        return new PickerFilterResult(PickerFilterStatus.Applied, PickerFilterRejectReason.None);
    }

    /// <summary>
    /// 필터를 집합으로 한 번에 바꾼다. 창을 열 때 저장된 값을 되살리는 데 쓴다.
    /// 알 수 없는 분류는 건너뛰고, 비면 받지 않는다.
    /// </summary>
    public PickerFilterResult SetEnabledKinds(IEnumerable<DbObjectType> kinds)
    {
        // Unknown kinds are dropped before the empty check. For example, a saved set containing
        // only unknown kinds is rejected as EmptySet.
        var set = kinds.Where(PickerCategories.Contains).ToHashSet();
        if (set.Count == 0)
            return new PickerFilterResult(PickerFilterStatus.Rejected, PickerFilterRejectReason.EmptySet);
        if (set.SetEquals(_enabled))
            return new PickerFilterResult(PickerFilterStatus.NoChange, PickerFilterRejectReason.None);

        _enabled.Clear();
        _enabled.UnionWith(set);
        _search?.Recompute(this);
        RaiseChanged();
        return new PickerFilterResult(PickerFilterStatus.Applied, PickerFilterRejectReason.None);
    }

    #endregion

    #region 객체 검색

    /// <summary>
    /// 이름검색의 요청을 만든다. 저장소가 검색의 조건(최소 2자·표시 필터)을 아는 유일한 곳이다.
    /// 최소 2자가 되지 않으면 <c>null</c>.
    /// </summary>
    public ObjectSearchRequest? BuildSearchRequest(string? term, bool includeSystemSchemas)
    {
        var t = term?.Trim() ?? string.Empty;
        // The term is trimmed first. For example, " a " becomes "a", which has length 1 and gives
        // null. The result count limit is fixed at 1000.
        return t.Length < 2
            ? null
            : new ObjectSearchRequest(t, includeSystemSchemas, EnabledKinds, 1000);
    }

    /// <summary>
    /// 이름검색을 한다. 결과는 <see cref="ApplySearch"/>로 화면에 올린다. 그 사이 새 검색이
    /// 시작됐으면 이 결과는 버린다.
    /// </summary>
    public async Task<PickerSearchOutcome> SearchAsync(string? term, bool includeSystemSchemas,
        CancellationToken ct = default)
    {
        // The previous search is cancelled before validation, so even a too-short term stops a
        // search already running.
        _searchCts?.Cancel();
        var request = BuildSearchRequest(term, includeSystemSchemas);
        if (request is null)
        {
            _searchCts = null;
            ClearSearch();
            return new PickerSearchOutcome(PickerSearchStatus.TooShort, null, null, 0);
        }

        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _searchCts = cts;
        QueryOutcome<ObjectSearchResult> outcome;
        try
        {
            outcome = await _reader.SearchAsync(request, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // If this search is still current, its cancel came from the caller. Otherwise a newer
            // search replaced it.
            return new PickerSearchOutcome(ReferenceEquals(_searchCts, cts)
                ? PickerSearchStatus.Stopped
                : PickerSearchStatus.Superseded, null, null, 0);
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(_searchCts, cts))
                return new PickerSearchOutcome(PickerSearchStatus.Superseded, null, null, 0);
            return new PickerSearchOutcome(PickerSearchStatus.Failed, null,
                new DbFailure(DbFailureKind.Unknown, null, ex.Message, null), 0);
        }
        // A newer search may have started while this one awaited. Its result must not overwrite
        // the newer one.
        if (!ReferenceEquals(_searchCts, cts))
            return new PickerSearchOutcome(PickerSearchStatus.Superseded, null, null, 0);

        if (!outcome.TryGetValue(out var result))
            return new PickerSearchOutcome(PickerSearchStatus.Failed, null, outcome.Failure, 0);

        var unplaced = ApplySearch(result);
        return new PickerSearchOutcome(PickerSearchStatus.Applied, result, null, unplaced);
    }

    /// <summary>
    /// 검색 결과를 화면에 올린다. 트리에 없는 스키마는 검색으로 더한 스키마로 만든다.
    /// </summary>
    public int ApplySearch(ObjectSearchResult result)
    {
        var state = new SearchState(result);
        var seen = new HashSet<PickKey>();
        foreach (var item in result.Items)
        {
            var schemaName = item.Object.Name.Schema;
            var name = item.Object.Name.Name;
            // Items without a schema or name, or of a kind that has no category, are counted as
            // unplaced rather than thrown.
            if (string.IsNullOrWhiteSpace(schemaName) || string.IsNullOrEmpty(name) ||
                !PickerCategories.Contains(item.Object.Type))
            {
                state.Unplaced++;
                continue;
            }

            // A schema seen only in search results is created as a user schema. It is never a
            // system schema, because no system flag is known here.
            var schema = _schemas.TryGetValue(schemaName, out var existing)
                ? existing
                : string.Equals(schemaName, PublicSchemaName, StringComparison.Ordinal)
                    ? EnsurePublic()
                    : AddSchema(schemaName, false, addedBySearch: true);

            var category = schema.CategoryFor(item.Object.Type);
            if (category is null) { state.Unplaced++; continue; }

            var node = MakeObjectNode(category, item);
            // The same key returned twice is placed once.
            if (seen.Add(node.Key!.Value)) state.Hits.Add(node);
        }

        // Search state is assigned before Recompute, because Recompute reads Picked and the tree's
        // group mapping, not _search itself.
        _search = state;
        state.Recompute(this);
        RaiseChanged();
        return state.Unplaced;
    }

    /// <summary>검색을 끄고 전체 트리로 돌아간다.</summary>
    public void ClearSearch()
    {
        if (_search == null) return;
        _search = null;
        RaiseChanged();
    }

    /// <summary>결과 칸에서 위치 보기를 했을 때 화면이 펼쳐 둘 부모를 돌려준다.</summary>
    public PickerNode? SearchParentOf(PickKey key) =>
        _search?.Hits.FirstOrDefault(h => h.Key == key)?.Parent;

    #endregion

    #region 프라이빗 메서드

    private void OnPickedChanged(object? sender, PickedSetChange change)
    {
        foreach (var k in change.Added) Adjust(k, +1);
        foreach (var k in change.Removed) Adjust(k, -1);
        // Add and remove counts are accumulated per operation so that PressAsync can report how
        // many keys its own call changed.
        if (_opCounts.TryGetValue(change.OperationId, out var c)) _opCounts[change.OperationId] = (c.Item1 + change.Added.Count, c.Item2 + change.Removed.Count);
        RaiseChanged();
    }

    private void Adjust(PickKey key, int delta)
    {
        // Keys for schemas not in the tree are kept in Picked but not counted. CountExistingPicks
        // adds them when the schema is created later.
        if (!_schemas.TryGetValue(key.Schema, out var schema)) return;
        var category = schema.CategoryFor(key.Type);
        if (category is null) return;
        category.PickedInCategory += delta;
        var group = GroupOf(schema);
        // Group counters are arrays indexed by the numeric DbObjectType value, sized by TypeSlots.
        if (group != null) group.GroupPicked[(int)key.Type] += delta;

        // Only keys that are visible search hits move the search counts. Ancestors absent from
        // Total are skipped, so no Checked entry exists without a Total.
        if (_search is { } s && s.VisibleKeys.Contains(key))
        {
            // 검색 집계는 보이는 칸의 조상만 센다.
            foreach (var a in CountingAncestors(category))
                if (s.Total.ContainsKey(a)) s.Checked[a] = s.CheckedOf(a) + delta;
        }
    }

    private IEnumerable<PickerNode> CountingAncestors(PickerNode node)
    {
        // For an object, counting starts at its category. A public schema has no group, so it
        // yields two ancestors instead of three.
        var category = node.Kind == PickerNodeKind.Object ? node.Parent! : node;
        yield return category;
        var schema = category.Parent!;
        yield return schema;
        if (GroupOf(schema) is { } group) yield return group;
    }

    private PickerNode MakeObjectNode(PickerNode category, CatalogObject item)
    {
        var name = item.Object.Name.Name;
        return new PickerNode(this, PickerNodeKind.Object, name, category)
        {
            Schema = category.Schema,
            Category = category.Category,
            Key = new PickKey(category.Schema, name, category.Category!.Type),
            Object = item,
            IsSessionUserSchema = category.IsSessionUserSchema,
            IsSystemSchema = category.IsSystemSchema,
        };
    }

    private PickerNode? GroupOf(PickerNode schema) =>
        schema.Kind == PickerNodeKind.Schema
            ? (schema.IsSystemSchema ? SystemGroup : AllRow)
            : null;

    /// <summary>검색 일치 칸이 누른 행 아래에 있는지.</summary>
    private bool IsUnder(PickerNode hit, PickerNode node)
    {
        // For the all row and the system group, a hit belongs to a group by its schema's group,
        // not by direct parentage.
        if (ReferenceEquals(node, AllRow) || ReferenceEquals(node, SystemGroup))
            return ReferenceEquals(GroupOf(hit.Parent!.Parent!), node);
        // Other rows match when they are the hit's category, its schema, or the hit itself.
        return ReferenceEquals(hit.Parent, node) || ReferenceEquals(hit.Parent!.Parent, node) || ReferenceEquals(hit, node);
    }

    /// <summary>스키마의 분류 칸 가운데 표시 필터에 든 것.</summary>
    private List<PickerNode> VisibleCategories(PickerNode schema) =>
        schema.Categories.Where(c => _enabled.Contains(c.Category!.Type)).ToList();

    /// <summary>행 아래의 보이는 분류 칸.</summary>
    private List<PickerNode> VisibleCategoriesUnder(PickerNode node) => node.Kind switch
    {
        PickerNodeKind.Category => _enabled.Contains(node.Category!.Type)
            ? new List<PickerNode> { node }
            : new List<PickerNode>(),
        PickerNodeKind.Schema or PickerNodeKind.PublicSchema => VisibleCategories(node),
        PickerNodeKind.AllRow or PickerNodeKind.SystemGroup =>
            node.Members.SelectMany(m => VisibleCategories(m)).ToList(),
        _ => new List<PickerNode>(),
    };

    /// <summary>행 아래의 모든 분류 칸. 표시 필터와 상관없다.</summary>
    private IEnumerable<PickerNode> AllCategoriesUnder(PickerNode node) => node.Kind switch
    {
        PickerNodeKind.Category => new[] { node },
        PickerNodeKind.Schema or PickerNodeKind.PublicSchema => node.Categories,
        PickerNodeKind.AllRow or PickerNodeKind.SystemGroup => node.Members.SelectMany(m => m.Categories),
        _ => Array.Empty<PickerNode>(),
    };

    #endregion

    #region 스키마 목록

    /// <summary>
    /// 스키마 목록을 새로 받는다. 앞선 목록 조회는 중지하고 트리 구조를 비운 뒤 다시 만든다.
    /// </summary>
    public async Task<PickerLoadState> LoadSchemasAsync(CancellationToken ct = default)
    {
        // The previous schema list load is cancelled and its token source replaced, so its late
        // reply fails the identity check below.
        _schemaCts?.Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _schemaCts = cts;
        ClearStructure();
        SchemaListState = PickerLoadState.Loading;
        RaiseChanged();

        SchemaListResult list;
        QueryOutcome<IReadOnlyList<string>> invisible;
        try
        {
            list = await _reader.GetSchemasAsync(cts.Token);
            // The invisible-schema query runs only after the visible list succeeds. A throw in
            // either goes to the catches below.
            invisible = await _reader.GetSchemasWithoutVisibleObjectsAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A superseded load returns without touching state that the newer load owns.
            if (!ReferenceEquals(_schemaCts, cts)) return SchemaListState;
            SchemaListState = PickerLoadState.Stopped;
            RaiseChanged();
            return SchemaListState;
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(_schemaCts, cts)) return SchemaListState;
            SchemaListState = PickerLoadState.Failed;
            SchemaListFailure = new DbFailure(DbFailureKind.Unknown, null, ex.Message, null);
            RaiseChanged();
            return SchemaListState;
        }
        if (!ReferenceEquals(_schemaCts, cts)) return SchemaListState;
        Build(list, invisible);
        RaiseChanged();
        return SchemaListState;
    }

    private void Build(SchemaListResult list, QueryOutcome<IReadOnlyList<string>> invisible)
    {
        LastSchemaList = list;
        if (!list.Visible.TryGetValue(out var entries))
        {
            SchemaListState = PickerLoadState.Failed;
            SchemaListFailure = list.Visible.Failure;
            return;
        }
        // An empty list counts as finished and is reported as Empty, not NotLoaded.
        SchemaListState = entries.Count == 0 ? PickerLoadState.Empty : PickerLoadState.Loaded;
        SchemaListFailure = null;

        var session = list.SessionUser;
        // 현재 세션 사용자의 스키마를 맨 위에 두고, 나머지는 실명 순서다.
        foreach (var entry in entries
                     .OrderBy(e => string.Equals(e.Name, session, StringComparison.Ordinal) ? 0 : 1)
                     .ThenBy(e => e.Name, StringComparer.Ordinal))
        {
            // Blank and duplicate names are skipped. The first one wins because the ordering is by
            // session user, then ordinal name.
            if (string.IsNullOrWhiteSpace(entry.Name) || _schemas.ContainsKey(entry.Name)) continue;
            // PUBLIC in the list is always made the public node, never an ordinary user schema.
            if (string.Equals(entry.Name, PublicSchemaName, StringComparison.Ordinal)) EnsurePublic();
            else AddSchema(entry.Name, entry.IsSystemManaged, false);
        }

        if (list.PublicHasObjects.TryGetValue(out var publicHasObjects))
        {
            if (publicHasObjects) EnsurePublic();
        }
        else
        {
            // 확인이 실패하면 공개 스키마를 숨기지 않는다.
            PublicCheckFailure = list.PublicHasObjects.Failure;
            EnsurePublic();
        }

        if (invisible.TryGetValue(out var names))
        {
            foreach (var name in names
                         .Where(n => !string.IsNullOrWhiteSpace(n) && !_schemas.ContainsKey(n) &&
                                     !string.Equals(n, PublicSchemaName, StringComparison.Ordinal))
                         .Distinct(StringComparer.Ordinal)
                         .OrderBy(n => n, StringComparer.Ordinal))
                _invisible.Add(new PickerNode(this, PickerNodeKind.InvisibleSchema, name, InvisibleGroup) { Schema = name });
            // Invisible names that also exist as visible schemas or as PUBLIC were filtered out,
            // so a schema appears in only one place.
            _invisibleState = _invisible.Count == 0 ? PickerLoadState.Empty : PickerLoadState.Loaded;
            return;
        }
        _invisibleState = PickerLoadState.Failed;
        _invisibleFailure = invisible.Failure;
    }

    private PickerNode AddSchema(string name, bool isSystem, bool addedBySearch)
    {
        // LastSchemaList is set at the start of Build, so schemas created during Build see the
        // session user.
        var isSessionUser = string.Equals(name, LastSchemaList?.SessionUser, StringComparison.Ordinal);
        var schema = new PickerNode(this, PickerNodeKind.Schema, name, isSystem ? SystemGroup : null)
        {
            Schema = name,
            IsSessionUserSchema = isSessionUser,
            IsSystemSchema = isSystem,
            AddedBySearch = addedBySearch,
        };
        AddCategories(schema, PickerCategories.All);
        _schemas.Add(name, schema);
        if (isSystem)
        {
            SystemGroup.Members.Add(schema);
        }
        else
        {
            AllRow.Members.Add(schema);
            _userSchemas.Add(schema);
            // Build adds user schemas already in order. Only schemas added by search arrive out of
            // order and need a re-sort.
            if (addedBySearch) SortUserSchemas();
        }
        // Counting runs after registration in _schemas, because Adjust looks the schema up by
        // name.
        CountExistingPicks(schema);
        return schema;
    }

    private PickerNode EnsurePublic()
    {
        if (_public != null) return _public;
        var schema = new PickerNode(this, PickerNodeKind.PublicSchema, PublicSchemaName, null) { Schema = PublicSchemaName };
        AddCategories(schema, PickerCategories.Public);
        _schemas.Add(PublicSchemaName, schema);
        _public = schema;
        // Same order as in AddSchema: registered first, then counted.
        CountExistingPicks(schema);
        return schema;
    }

    private void AddCategories(PickerNode schema, IReadOnlyList<PickerCategory> categories)
    {
        foreach (var category in categories)
        {
            schema.Categories.Add(new PickerNode(this, PickerNodeKind.Category, category.ResourceKey, schema)
            {
                Schema = schema.Name,
                Category = category,
                IsSessionUserSchema = schema.IsSessionUserSchema,
                IsSystemSchema = schema.IsSystemSchema,
            });
        }
    }

    private void SortUserSchemas()
    {
        var session = LastSchemaList?.SessionUser;
        var sorted = _userSchemas
            .OrderBy(n => string.Equals(n.Name, session, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(n => n.Name, StringComparer.Ordinal)
            .ToList();
        _userSchemas.Clear();
        _userSchemas.AddRange(sorted);
    }

    /// <summary>이미 체크돼 있던 객체를 새로 만든 스키마의 집계에 넣는다.</summary>
    private void CountExistingPicks(PickerNode schema)
    {
        foreach (var key in Picked.InSchema(schema.Name)) Adjust(key, 1);
    }

    #endregion

    #region 트리 상태

    /// <summary>
    /// 세션 변경에 걸치는 트리 상태를 비운다. 체크는 세션 변경 종류에 따라 두거나 비운다 —
    /// 저장소가 정한다.
    /// </summary>
    public int ResetForConnection(PickerConnectionChange change)
    {
        _schemaCts?.Cancel();
        _schemaCts = null;
        ClearStructure();
        // Only a disconnect blocks reloads. Any other change clears that block.
        IsDetached = change == PickerConnectionChange.Disconnected;
        var removed = change switch
        {
            PickerConnectionChange.SameConnection => Picked.Count,
            PickerConnectionChange.Disconnected => Picked.Count,
            _ => Picked.Clear(NextOp()),
        };
        // Undo history is dropped, because it refers to a tree that has just been cleared.
        Undo.Reset();
        RaiseChanged();
        return removed;
    }

    private void ClearStructure()
    {
        _generation++; // 이전 화면의 진행 중 조회가 되돌아와도 조각이 부활하지 않도록 세대를 올린다
        // In-flight object loads are cancelled. Their late replies are also dropped by the
        // generation check in RunLoadAsync.
        foreach (var schema in _schemas.Values)
            foreach (var c in schema.Categories)
                if (c.Request is LoadRequest r) r.Cts.Cancel();
        _searchCts?.Cancel();
        _search = null;
        _schemas.Clear();
        _userSchemas.Clear();
        _invisible.Clear();
        _public = null;
        foreach (var g in new[] { AllRow, SystemGroup })
        {
            g.Members.Clear();
            // Group counters are zeroed in place, because the arrays are shared with the group
            // nodes, which live for the tree's whole lifetime.
            Array.Clear(g.GroupPicked);
            Array.Clear(g.GroupTotal);
            Array.Clear(g.GroupKnownCategories);
        }
        _invisibleState = PickerLoadState.NotLoaded;
        _invisibleFailure = null;
        PublicCheckFailure = null;
        SchemaListFailure = null;
        LastSchemaList = null;
        SchemaListState = PickerLoadState.NotLoaded;
    }

    #endregion

    #region 지연 로딩

    /// <summary>
    /// 분류 칸을 펼친다. 객체 0건도 로드 완료이고 한 번 받으면 다시 조회하지 않는다.
    /// 이미 받았거나 받는 과정이면 아무 일도 하지 않는다.
    /// </summary>
    public Task ExpandAsync(PickerNode node)
    {
        if (node.Kind != PickerNodeKind.Category || IsDetached) return Task.CompletedTask;
        // A second expand while loading returns the same Task instead of issuing a second request.
        if (node.State == PickerLoadState.Loading && node.Request is LoadRequest busy) return busy.Task;
        if (node.State.IsKnown()) return Task.CompletedTask;
        return StartLoad(node.Parent!, new List<PickerNode> { node });
    }

    private async Task RunLoadAsync(string schema, LoadRequest req)
    {
        var cats = req.Covered.ToList();
        QueryOutcome<CatalogObjectList> outcome = default;
        DbFailure? thrown = null;
        var canceled = false;
        try
        {
            // One category uses the single-kind query. Several categories use one schema-wide
            // query.
            outcome = cats.Count == 1
                ? await _reader.GetObjectsAsync(schema, cats[0].Category!.Type, req.Cts.Token)
                : await _reader.GetObjectsOfSchemaAsync(schema,
                    cats.Select(c => c.Category!.Type).ToList(), req.Cts.Token);
        }
        catch (OperationCanceledException) { canceled = true; }
        catch (Exception ex) { thrown = new DbFailure(DbFailureKind.Unknown, null, ex.Message, null); }

        // A reply from a request made before the last ClearStructure is dropped here. The
        // categories it covered belong to a tree that no longer exists.
        if (req.Generation != _generation) return;
        // Only categories still bound to this request take its result. A category that was stopped
        // or moved to a newer request by DetachRequest is left alone, even though it stays in this
        // request's Covered set.
        var pending = req.Covered.Where(c => ReferenceEquals(c.Request, req)).ToList();
        if (pending.Count == 0) return;
        // Unbind before setting states, so that a later DetachRequest or StopLoading sees these
        // categories as free and not as Loading under this request.
        foreach (var c in pending) c.Request = null;

        if (canceled)
            foreach (var c in pending) SetCategoryState(c, PickerLoadState.Stopped, null, null);
        else if (thrown != null)
            foreach (var c in pending) SetCategoryState(c, PickerLoadState.Failed, thrown, null);
        else if (!outcome.TryGetValue(out var list))
        {
            var failure = outcome.Failure!;
            foreach (var c in pending) SetCategoryState(c, PickerLoadState.Failed, failure, null);
        }
        else
        {
            var returned = new HashSet<DbObjectType>(list.Types);
            var byType = list.Items.GroupBy(i => i.Object.Type)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var c in pending)
            {
                var type = c.Category!.Type;
                // A kind missing from the reply's Types list is treated as a failure, even if
                // there are no items for it. Empty is only set when the reader confirms it read
                // that kind.
                if (!returned.Contains(type))
                {
                    // 조회 결과가 그 분류를 읽었다는 표시를 주지 않으면 실패로 본다.
                    SetCategoryState(c, PickerLoadState.Failed,
                        new DbFailure(DbFailureKind.Unknown, null, string.Format(EmptyResultMessage, type), null), null);
                    continue;
                }
                // Nameless objects are dropped. Duplicate names keep their first item, and the
                // rest are sorted by ordinal name.
                var children = (byType.TryGetValue(type, out var g) ? g : new List<CatalogObject>())
                    .Where(i => !string.IsNullOrEmpty(i.Object.Name.Name))
                    .GroupBy(i => i.Object.Name.Name, StringComparer.Ordinal)
                    .Select(x => x.First())
                    .OrderBy(i => i.Object.Name.Name, StringComparer.Ordinal)
                    .Select(i => MakeObjectNode(c, i))
                    .ToList();
                SetCategoryState(c, children.Count == 0 ? PickerLoadState.Empty : PickerLoadState.Loaded, null, children);
            }
        }
        // Pending checks are applied only after states are set, because ApplyPendingOn skips
        // categories that are not known.
        ApplyPendingOn(pending);
        RaiseChanged();
    }

    /// <summary>
    /// 대량 체크 직후 응답이 온 칸은 그 응답의 객체를 체크한다.
    /// </summary>
    private void ApplyPendingOn(IEnumerable<PickerNode> categories)
    {
        var byOp = new Dictionary<long, List<PickKey>>();
        foreach (var c in categories)
        {
            long op = c.PendingOnOperation;
            c.PendingOnOperation = 0;
            // A failed or stopped category drops its pending mark and checks nothing. A later
            // successful load will not check its objects.
            if (op == 0 || !c.State.IsKnown()) continue;
            if (!byOp.TryGetValue(op, out var list)) byOp[op] = list = new List<PickKey>();
            list.AddRange(c.Loaded.Select(n => n.Key!.Value));
        }
        // Keys are added under the op of the press that requested them, so that press's tally and
        // the undo group include them.
        foreach (var (op, keys) in byOp)
            Picked.AddRange(keys, op);
    }

    private void SetCategoryState(PickerNode c, PickerLoadState state, DbFailure? failure,
        List<PickerNode>? children)
    {
        var wasKnown = c.State.IsKnown();
        // Only known categories contribute to group totals. The delta is taken across the change,
        // for example from Loaded with 5 objects to Loading gives -5.
        var before = wasKnown ? c.Loaded.Count : 0;
        c.State = state;
        c.StateFailure = failure;
        if (children != null) c.Loaded = children;
        var isKnown = state.IsKnown();
        var after = isKnown ? c.Loaded.Count : 0;

        if (GroupOf(c.Parent!) is { } group)
        {
            var i = (int)c.Category!.Type;
            group.GroupTotal[i] += after - before;
            // The known-category count moves by +1, -1 or 0, depending on whether the category
            // became known, stopped being known, or stayed the same.
            group.GroupKnownCategories[i] += (isKnown ? 1 : 0) - (wasKnown ? 1 : 0);
        }
    }

    #endregion

    #region 조회

    private Task StartLoad(PickerNode schema, List<PickerNode> categories)
    {
        var req = new LoadRequest { Generation = _generation };
        foreach (var c in categories)
        {
            // A category can be covered by at most one request. Reassigning it here also shrinks,
            // and possibly cancels, the request it was in.
            DetachRequest(c);
            c.Request = req;
            req.Covered.Add(c);
            // Mark Loading through SetCategoryState so the group's known-category and total counts
            // drop this category's old contribution.
            SetCategoryState(c, PickerLoadState.Loading, null, null);
        }
        RaiseChanged();
        // The Task is stored only after RunLoadAsync returns. RunLoadAsync runs synchronously up
        // to its first await, so a reader that completes synchronously finishes the load before
        // req.Task is set. Callers that need the wait must use the returned Task.
        req.Task = RunLoadAsync(schema.Name, req);
        return req.Task;
    }

    /// <summary>칸이 이미 다른 조각에 걸린 상태면 그 조각에서 뺀다.</summary>
    private static void DetachRequest(PickerNode category)
    {
        if (category.Request is not LoadRequest old) return;
        category.Request = null;
        old.Covered.Remove(category);
        // A batched request is shared by several categories. The query is cancelled only when its
        // last category leaves, so stopping one category does not abort the others.
        if (old.Covered.Count == 0) old.Cts.Cancel();
    }

    #endregion
}
