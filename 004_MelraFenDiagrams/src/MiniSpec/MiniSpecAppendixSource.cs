namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// 부록(그림 소스)에서 모든 그림이 똑같이 되풀이하는 Mermaid <c>classDef</c> 스타일 블록을 한 번만 적게 해요.
/// 블록은 소스가 둘 이상이고 모든 소스의 classDef 줄이 똑같을 때만 공통으로 봐요 — 그래야 본문에서 떼어 내고
/// 공통 블록을 다시 붙였을 때 원래 소스와 같은 뜻이 돼요.
/// </summary>
public static class MiniSpecAppendixSource
{
    /// <summary>모든 소스가 같은 classDef 줄을 가지면 그 줄들(처음 소스의 순서)을, 아니면 <c>null</c> 을 돌려줘요.</summary>
    public static string? SharedClassDefBlock(IReadOnlyList<(string File, string Source)> sources)
    {
        if (sources is null || sources.Count < 2) return null;
        List<string>? first = null;
        HashSet<string>? firstSet = null;
        foreach (var (_, source) in sources)
        {
            var lines = ClassDefLines(source);
            if (lines.Count == 0) return null;
            if (first is null)
            {
                first = lines;
                firstSet = new HashSet<string>(lines.Select(l => l.Trim()), StringComparer.Ordinal);
                continue;
            }
            if (!firstSet!.SetEquals(lines.Select(l => l.Trim()))) return null;
        }
        return string.Join("\n", first!);
    }

    /// <summary>소스에서 classDef 줄을 모두 떼어 내요. 다른 줄은 그대로 둬요.</summary>
    public static string StripClassDefs(string source)
    {
        if (string.IsNullOrEmpty(source)) return source ?? string.Empty;
        var kept = SplitLines(source).Where(l => !IsClassDef(l));
        return string.Join("\n", kept).TrimEnd('\n', ' ');
    }

    private static List<string> ClassDefLines(string? source)
        => string.IsNullOrEmpty(source) ? new List<string>() : SplitLines(source).Where(IsClassDef).ToList();

    private static IEnumerable<string> SplitLines(string source)
        => source.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

    private static bool IsClassDef(string line)
        => line.TrimStart().StartsWith("classDef ", StringComparison.Ordinal);
}
