using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.Core.Models;
using MelraFen.Core.SqlBuilder;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

// QueryWizardPanel 의 바인딩 모델 — 왼쪽 스키마 트리(WizardSchemaNode/WizardTableLeaf)와
// 다이어그램 카드(BuilderTable/BuilderColumn), 카드 사이 조인선(BuilderJoin).

/// <summary>스키마 트리의 Owner 노드. 펼치면 테이블·뷰 잎을 읽어 Children 을 채운다.</summary>
public sealed partial class WizardSchemaNode : ObservableObject
{
    public string Owner { get; init; } = string.Empty;
    public bool IsCurrentUser { get; init; }
    /// <summary>Set once the leaves were read (or a read was started), so expanding again does not re-query.</summary>
    public bool IsLoaded { get; set; }

    [ObservableProperty]
    private string _subtitle = string.Empty;

    public ObservableCollection<WizardTableLeaf> Children { get; } = new();
}

/// <summary>스키마 트리의 테이블·뷰 잎. 자리표시 잎은 아직 읽지 않은 노드에 펼침 화살표를 주려고 둔다.</summary>
public sealed class WizardTableLeaf
{
    /// <summary>OWNER.NAME — the name the card and the column lookup use.</summary>
    public string QualifiedName { get; init; } = string.Empty;
    public string Display { get; init; } = string.Empty;
    public OracleObjectType Kind { get; init; } = OracleObjectType.Table;
    public bool IsPlaceholder { get; init; }

    public static WizardTableLeaf Placeholder() => new()
    {
        Display = L.T("Wiz_Loading", "불러오는 중…"),
        IsPlaceholder = true,
    };
}

/// <summary>다이어그램에 놓인 테이블 카드 하나. X/Y 는 캔버스 위치(바인딩).</summary>
public sealed partial class BuilderTable : ObservableObject
{
    public string Id { get; } = System.Guid.NewGuid().ToString("N");
    public string TableName { get; init; } = string.Empty;

    [ObservableProperty] private string _alias = string.Empty;
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private bool _isEditingAlias;
    [ObservableProperty] private bool _columnsUnreadable;
    [ObservableProperty] private string? _columnLoadError;
    [ObservableProperty] private bool _showColumnError;

    public ObservableCollection<BuilderColumn> Columns { get; } = new();

    /// <summary>The card as the SQL builder sees it: checked columns in card order, same Id.</summary>
    public QueryTable ToQueryTable()
        => QueryTable.From(TableName, Alias, Columns.Where(c => c.IsSelected).Select(c => c.Name), Id);
}

/// <summary>카드 안의 컬럼 한 줄. 체크하면 SELECT 목록에 들어간다.</summary>
public sealed partial class BuilderColumn : ObservableObject
{
    public string TableId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string DataType { get; init; } = string.Empty;

    [ObservableProperty] private bool _isSelected;
}

/// <summary>두 카드의 컬럼을 잇는 조인선. 더블클릭으로 Kind 가 돈다.</summary>
public sealed class BuilderJoin
{
    public string LeftTableId { get; init; } = string.Empty;
    public string LeftColumn { get; init; } = string.Empty;
    public string RightTableId { get; init; } = string.Empty;
    public string RightColumn { get; init; } = string.Empty;
    public JoinKind Kind { get; set; }

    /// <summary>True when this join links the same two columns, drawn in either direction.</summary>
    public bool SameEndpoints(string tableA, string columnA, string tableB, string columnB)
        => (LeftTableId == tableA && LeftColumn == columnA && RightTableId == tableB && RightColumn == columnB)
        || (LeftTableId == tableB && LeftColumn == columnB && RightTableId == tableA && RightColumn == columnA);

    public QueryJoin ToQueryJoin() => new()
    {
        LeftTableId = LeftTableId,
        LeftColumn = LeftColumn,
        RightTableId = RightTableId,
        RightColumn = RightColumn,
        Kind = Kind,
    };
}
