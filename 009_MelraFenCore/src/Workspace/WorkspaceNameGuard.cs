namespace MelraFen.Core.Workspace;

/// <summary>문서함 한 폴더 안의 항목 하나 — 이름과 작업(Work)인지 여부.</summary>
public readonly record struct WorkspaceSibling(string? Name, bool IsWork);

/// <summary>같은 폴더에 같은 제목의 작업이 있는지 살핀다(앞뒤 공백 무시, 대소문자 무시, 폴더는 보지 않음).</summary>
public static class WorkspaceNameGuard
{
    /// <summary>제목이 같은 첫 작업. 제목이 비었거나 같은 작업이 없으면 null.</summary>
    public static WorkspaceSibling? FindDuplicate(string? title, IEnumerable<WorkspaceSibling> siblings)
    {
        ArgumentNullException.ThrowIfNull(siblings);
        var needle = title?.Trim();
        if (string.IsNullOrEmpty(needle))
            return null;
        foreach (var sibling in siblings)
        {
            if (sibling.IsWork && string.Equals((sibling.Name ?? string.Empty).Trim(), needle, StringComparison.OrdinalIgnoreCase))
                return sibling;
        }
        return null;
    }
}
