using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.Core.Models;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// 과업 블레이드 트리의 항목 ViewModel — 폴더(<see cref="WorkspaceNodeKind.Folder"/>)
/// 또는 작업(<see cref="WorkspaceNodeKind.Work"/>) 하나. 편집 중 값이 그대로 드러나 별도 저장
/// 동기화 부담이 없도록 모델 <see cref="WorkspaceNode"/> 대신 이 VM 을 직접 바인딩한다.
/// </summary>
public partial class WorkspaceNodeVm : ObservableObject
{
    /// <param name="kind">폴더/작업 구분.</param>
    /// <param name="id">저장 폴더명/파일명에 그대로 쓰는 식별자 — 항목 생성 시 한 번 정해지며 변하지 않는다(UI 표시용 @c Name 과 분리한다).</param>
    public WorkspaceNodeVm(WorkspaceNodeKind kind, string id)
    {
        Kind = kind;
        Id = id;
    }

    /// <summary>저장 폴더명/파일명에 쓰는 식별자 — UI 표시용 @c Name 과 분리되어 표시명을 바꿔도 저장 경로가 깨지지 않는다.</summary>
    public string Id { get; }

    public WorkspaceNodeKind Kind { get; }

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _note = "";

    /// <summary>작업 항목만 쓴다 — 저장 시 <c>work.json</c> + 디스크 sql 파일로 쪼갠다.</summary>
    public string? SqlFile { get; set; }

    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }

    public bool IsFolder => Kind == WorkspaceNodeKind.Folder;
    public bool IsWork => Kind == WorkspaceNodeKind.Work;

    /// <summary>트리의 항목 앞에 붙는 작은 아이콘 글리프(Segoe MDL2 Assets) — 폴더와 작업을 한눈에 구분.</summary>
    public string Glyph => IsFolder ? "\uE8B7" : "\uE7C3";

    public ObservableCollection<WorkspaceNodeVm> Children { get; } = [];

    /// <summary>저장 포맷(<see cref="WorkspaceNode"/>)의 트리로 되짚는다(저장 동기화).</summary>
    public WorkspaceNode ToNode()
    {
        // Name and Note fall back to "" so the saved node never holds null text. A work item
        // without SqlFile saves as Id + ".sql", e.g. Id "w1" gives "w1.sql". Folders always save
        // null.
        var node = new WorkspaceNode
        {
            Id = Id,
            Kind = Kind,
            Name = Name ?? "",
            Note = Note ?? "",
            SqlFile = IsWork ? (SqlFile ?? Id + ".sql") : null,
            Created = Created,
            Modified = Modified
        };
        // Children convert recursively and in order, so the saved tree keeps sibling order.
        foreach (var c in Children)
            node.Children.Add(c.ToNode());
        return node;
    }

    /// <summary>저장 포맷 트리에서 바인딩 트리를 만든다(로드 동기화).</summary>
    public static WorkspaceNodeVm FromNode(WorkspaceNode node)
    {
        // Kind and Id go through the constructor because they are get-only. A null SqlFile stays
        // null here and is only defaulted again on save.
        var vm = new WorkspaceNodeVm(node.Kind, node.Id)
        {
            Name = node.Name,
            Note = node.Note,
            SqlFile = node.SqlFile,
            Created = node.Created,
            Modified = node.Modified
        };
        foreach (var c in node.Children)
            vm.Children.Add(FromNode(c));
        return vm;
    }
}
