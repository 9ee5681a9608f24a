namespace MelraFen.Core.Ui;

/// <summary>
/// 글꼴 chain(예: "Segoe UI, Malgun Gothic") — 쉼표로 나뉜 후보를 순서대로 읽어요.
/// </summary>
public static class FontFamilyChain
{
    /// <summary>
    /// Splits a chain on commas, in order, trimming each name and skipping empty ones. A null or
    /// blank chain gives no names.
    /// </summary>
    public static IReadOnlyList<string> Split(string? chain)
    {
        if (string.IsNullOrWhiteSpace(chain))
        {
            return Array.Empty<string>();
        }
        return chain.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
