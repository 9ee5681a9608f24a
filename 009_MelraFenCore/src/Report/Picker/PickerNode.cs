using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 고르기 트리의 행 하나 — 전체 행·시스템 그룹·스키마·공개 스키마·안 보이는 스키마·분류 칸·오브젝트.
/// 구조와 조회 상태만 갖고, 체크 상태는 갖지 않는다: 체크는 <see cref="PickerTree.Picked"/> 한 곳에만 있고,
/// 표시용 파생값(<see cref="VisibleChildren"/>·<see cref="LoadState"/>·<see cref="Failure"/>)은
/// 트리(<see cref="PickerTree"/>)가 그때그때 계산한다.
/// </summary>
public sealed class PickerNode
{
    private readonly PickerTree _owner;

    public PickerNode(PickerTree owner, PickerNodeKind kind, string name, PickerNode? parent)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Kind = kind;
        Name = name ?? string.Empty;
        Parent = parent;
        // Only the all row and the system group keep per-kind counters; they are indexed by the
        // numeric DbObjectType value and live as long as the tree.
        var groupSlots = kind is PickerNodeKind.AllRow or PickerNodeKind.SystemGroup ? PickerTree.TypeSlots : 0;
        GroupPicked = new int[groupSlots];
        GroupTotal = new int[groupSlots];
        GroupKnownCategories = new int[groupSlots];
    }

    #region 구조

    public PickerNodeKind Kind { get; }

    /// <summary>표시 이름. 스키마·오브젝트는 실명, 분류 칸은 분류의 리소스 키, 그룹 행은 빈 문자열.</summary>
    public string Name { get; }

    /// <summary>부모 행. 전체 행·그룹·사용자 스키마·공개 스키마는 <c>null</c>.</summary>
    public PickerNode? Parent { get; }

    /// <summary>이 행이 속한 스키마의 실명. 그룹 행은 빈 문자열.</summary>
    public string Schema { get; init; } = string.Empty;

    /// <summary>분류 칸과 오브젝트의 분류. 그 밖의 행은 <c>null</c>.</summary>
    public PickerCategory? Category { get; init; }

    /// <summary>오브젝트 행의 고르기 키. 그 밖의 행은 <c>null</c>.</summary>
    public PickKey? Key { get; init; }

    /// <summary>오브젝트 행이 나온 조회 결과 한 줄. 그 밖의 행은 <c>null</c>.</summary>
    public CatalogObject? Object { get; init; }

    /// <summary>현재 세션 사용자의 스키마(또는 그 아래)인지.</summary>
    public bool IsSessionUserSchema { get; init; }

    /// <summary>시스템 관리 스키마(또는 그 아래)인지.</summary>
    public bool IsSystemSchema { get; init; }

    /// <summary>스키마 목록에는 없고 검색 결과로 트리에 더한 스키마인지.</summary>
    public bool AddedBySearch { get; init; }

    /// <summary>그룹 행(전체 행·시스템 그룹)에 든 스키마.</summary>
    public List<PickerNode> Members { get; } = new();

    /// <summary>스키마 행의 분류 칸.</summary>
    public List<PickerNode> Categories { get; } = new();

    /// <summary>
    /// 체크 박스가 있는 행인지. 안 보이는 스키마와 그 그룹은 고를 오브젝트를 보여줄 수 없어 체크하지 않는다.
    /// </summary>
    public bool HasCheckBox => Kind is not (PickerNodeKind.InvisibleGroup or PickerNodeKind.InvisibleSchema);

    /// <summary>스키마 행에서 그 종류의 분류 칸. 없으면 <c>null</c>.</summary>
    public PickerNode? CategoryFor(DbObjectType type) =>
        Categories.FirstOrDefault(c => c.Category is { } category && category.Type == type);

    #endregion

    #region 분류 칸의 조회 상태

    /// <summary>분류 칸의 적재 상태.</summary>
    public PickerLoadState State { get; internal set; } = PickerLoadState.NotLoaded;

    /// <summary>분류 칸이 <c>Failed</c> 로 끝났을 때의 사유.</summary>
    public DbFailure? StateFailure { get; internal set; }

    /// <summary>분류 칸이 마지막으로 받은 오브젝트 행. 받기 전이면 빈 목록.</summary>
    public IReadOnlyList<PickerNode> Loaded { get; internal set; } = Array.Empty<PickerNode>();

    /// <summary>분류 칸 아래에서 체크된 오브젝트 수.</summary>
    public int PickedInCategory { get; internal set; }

    /// <summary>응답이 오면 그 오브젝트를 체크할 대량 체크의 작업 식별값. 없으면 0.</summary>
    internal long PendingOnOperation { get; set; }

    /// <summary>이 칸을 덮고 있는 진행 중 조회. 없으면 <c>null</c>.</summary>
    internal object? Request { get; set; }

    #endregion

    #region 그룹 집계

    /// <summary>그룹 행의 종류별 체크 수.</summary>
    internal int[] GroupPicked { get; }

    /// <summary>그룹 행의 종류별, 알려진 칸의 오브젝트 수.</summary>
    internal int[] GroupTotal { get; }

    /// <summary>그룹 행의 종류별, 알려진(Loaded·Empty) 분류 칸 수.</summary>
    internal int[] GroupKnownCategories { get; }

    #endregion

    #region 화면이 읽는 파생값

    /// <summary>화면이 이 행 아래에 보여줄 자식(검색·표시 필터 반영). 조회 전이면 빈 목록.</summary>
    public IReadOnlyList<PickerNode> VisibleChildren => _owner.VisibleChildrenOf(this);

    /// <summary>행의 조회 상태 — 분류 칸은 자기 상태, 묶음 행은 보이는 칸들에서 파생한다.</summary>
    public PickerLoadState LoadState => _owner.LoadStateOf(this);

    /// <summary>행을 파생한 칸들의 실패 사유. 없으면 <c>null</c>.</summary>
    public DbFailure? Failure => _owner.FailureOf(this);

    /// <summary>체크 박스의 표시 상태(세 가지). 체크할 수 없는 행은 <c>false</c>.</summary>
    public bool? CheckState => _owner.CheckStateOf(this);

    #endregion

    public override string ToString() => Key?.ToString() ?? (Schema.Length > 0 ? $"{Kind} {Schema}/{Name}" : Kind.ToString());
}
