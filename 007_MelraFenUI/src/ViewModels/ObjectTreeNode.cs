using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.Core.Models;

namespace MelraFen.UI.ViewModels;

public partial class ObjectTreeNode : ObservableObject
{
    /// <summary>
    /// Observable, so child nodes added after the node is shown appear in the bound tree.
    /// </summary>
    public ObservableCollection<ObjectTreeNode> Children { get; } = new();

    /// <summary>
    /// The generated Name property raises change notification, unlike the plain auto-properties
    /// below.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Type selects the branch of OwnerDisplay, NodeTooltip and Icon. Those are computed with no
    /// change notification, so set Type and the properties below before the node is shown. Later
    /// changes do not refresh the bound label, tooltip or glyph.
    /// </summary>
    public NodeType Type { get; set; }
    /// <summary>
    /// Only Category and Object nodes read this, plus the fallback icon branch. Other node types
    /// ignore it.
    /// </summary>
    public OracleObjectType ObjectType { get; set; }
    /// <summary>
    /// Supplies the owner label for every node except Schema and SchemaGroup. A null object or an
    /// empty owner gives no label.
    /// </summary>
    public OracleObject? OracleObj { get; set; }

    /// <summary>이 노드가 속한 스키마 이름 (Schema 노드는 자기 자신의 이름)</summary>
    public string? SchemaName { get; set; }
    /// <summary>
    /// Matters only on Schema nodes, where it picks the current-user label, tooltip and icon.
    /// </summary>
    public bool IsCurrentUser { get; set; }
    /// <summary>Category 노드: List*가 이미 돌았는가 (재확장 시 중복 호출 방지 — Req8)</summary>
    public bool IsLoaded { get; set; }

    /// <summary>
    /// 오너 표시 계약 (라이브 검증 2026-09-29): Schema(트리)=이름 없이 "(현재 유저)"만,
    /// Object=제 소유자 "(owner)", SchemaGroup/Category=없음 (소유자 이중 표시 방지).
    /// </summary>
    public string OwnerDisplay => Type switch
    {
        NodeType.Schema      => IsCurrentUser ? Themes.L.T("Tree_CurrentUser", "(현재 유저)") : string.Empty,
        NodeType.SchemaGroup => string.Empty,
        _                    => OracleObj?.Owner is { Length: > 0 } o ? $"({o})" : string.Empty,
    };

    /// <summary>
    /// 트리 호버 도움말 (비개발자 대학원생이 용어를 모름).
    /// 카테고리 노드는 그 카테고리가 무엇인지, 오브젝트 노드는 사용 조작 안내.
    /// </summary>
    public string NodeTooltip => Type switch
    {
        NodeType.Schema => IsCurrentUser
            ? Themes.L.T("Tree_Tip_SchemaCurrent", "지금 접속한 계정의 스키마예요.\n▶ 펼치면 테이블·뷰·프로시저를 불러와요")
            : (SchemaName + " 스키마예요.\n▶ 펼치면 그 안의 오브젝트를 불러와요 (권한이 있는 것만 보여요)"),
        NodeType.SchemaGroup => "Oracle이 스스로 만들어 쓰는 스키마들이에요 (SYS·SYSTEM·XDB 등).\n평소엔 볼 일이 없어서 접어 뒀어요.",
        NodeType.Category => ObjectType switch
        {
            OracleObjectType.Table     => "테이블: 데이터를 저장하는 표예요 (엑셀 시트처럼)\n▶ 더블클릭: 컬럼/인덱스 정보 보기",
            OracleObjectType.View      => "뷰: 여러 테이블을 합쳐 만든 가상의 표예요\n실제 데이터는 저장되지 않아요",
            OracleObjectType.Procedure => "프로시저: SQL 명령들을 이름으로 묶어 저장해요\n레시피처럼 필요할 때 실행해요",
            OracleObjectType.Function  => "함수: 값을 계산해서 결과를 반환해요\nSELECT 안에서 바로 사용할 수 있어요",
            OracleObjectType.Package   => "패키지: 프로시저/함수를 묶어 관리하는 그룹이에요\n라이브러리처럼 활용해요",
            OracleObjectType.Sequence  => "시퀀스: 자동으로 증가하는 고유 번호를 만들어요\n기본키(ID) 채번에 써요",
            OracleObjectType.Index     => "인덱스: 데이터를 빠르게 찾는 색인이에요\n책의 '찾아보기'처럼 검색 속도를 높여요",
            OracleObjectType.Trigger   => "트리거: INSERT/UPDATE/DELETE 이벤트에\n자동으로 실행되는 코드예요",
            OracleObjectType.Synonym   => "시노님: 다른 오브젝트의 별명이에요\n긴 이름을 짧게 부를 수 있어요",
            _ => string.Empty
        },
        NodeType.Object => ObjectType switch
        {
            OracleObjectType.Table => "▶ 더블클릭: 컬럼/인덱스 정보 보기\n▶ 드래그: 에디터에 이름 삽입\n▶ 우클릭: SQL 생성 / DDL 보기",
            OracleObjectType.Procedure or OracleObjectType.Function =>
                "▶ 더블클릭: 소스 코드 보기 (DDL)\n▶ 우클릭: 다이어그램 보기 / 컴파일",
            _ => string.Empty
        },
        _ => string.Empty
    };

    // Segoe MDL2 Assets glyphs (reliable on Windows 11; Fluent System Icons Private Use
    // Area codepoints rendered as unmapped "?" in this environment). Using TreeView's
    // Foreground inheritance instead of hardcoded colors keeps icon & text contrast identical.
    public string Icon => Type switch
    {
        NodeType.Schema      => IsCurrentUser ? "\uE77B" : "\uE716",
        NodeType.SchemaGroup => "\uE713",
        NodeType.Category    => ObjectType switch
        {
            OracleObjectType.Table     => "\uE8EC",   // icon_table
            OracleObjectType.View      => "\uE890",   // icon_eye
            OracleObjectType.Procedure => "\uE943",   // icon_play
            OracleObjectType.Function  => "\uE8A4",   // icon_function
            OracleObjectType.Package   => "\uE7B8",   // icon_box
            OracleObjectType.Sequence  => "\uE8C1",   // icon_sequence
            OracleObjectType.Index     => "\uE71C",   // icon_key
            OracleObjectType.Trigger   => "\uE8BE",   // icon_trigger
            OracleObjectType.Synonym   => "\uE8A0",   // icon_tag
            OracleObjectType.Type      => "\uE706",   // icon_code_alt
            _ => "\uE8B7"
        },
        NodeType.SubCategory => "\uE8B7",   // Columns/Indexes
        NodeType.ColumnItem  => "\uE8EC",
        NodeType.IndexItem   => "\uE71C",   // Securityshiel (key-like)
        NodeType.TriggerItem => "\uE8BE",   // Zap (lightning)
        NodeType.Placeholder => "\uE8A3",   // Information
        _ => ObjectType switch
        {
            OracleObjectType.Table     => "\uE9D2",
            OracleObjectType.View      => "\uE890",
            OracleObjectType.Procedure => "\uE943",
            OracleObjectType.Function  => "\uE8A4",
            OracleObjectType.Package   => "\uE7B8",
            OracleObjectType.Sequence  => "\uE8C1",
            OracleObjectType.Index     => "\uE71C",
            OracleObjectType.Trigger   => "\uE8BE",
            OracleObjectType.Synonym   => "\uE8A0",
            OracleObjectType.Type      => "\uE706",
            _ => "\uE8EC"
        }
    };
}
