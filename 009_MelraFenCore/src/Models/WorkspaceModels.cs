using System;
using System.Collections.Generic;

namespace MelraFen.Core.Models;

/// <summary>
/// 작업 공간 트리의 노드. Id 는 새 GUID 문자열로 발급된다.
/// </summary>
public sealed class WorkspaceNode
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public WorkspaceNodeKind Kind { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Kind == Work 일 때 실제 SQL 파일 (작업 공간 폴더 기준 상대 경로).</summary>
    public string? SqlFile { get; set; }

    /// <summary>메모 — 자유 입력 칸.</summary>
    public string Note { get; set; } = "";

    /// <summary>
    /// Created and Modified stay at default(DateTime) unless set.
    /// </summary>
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }

    public List<WorkspaceNode> Children { get; } = new();
}
