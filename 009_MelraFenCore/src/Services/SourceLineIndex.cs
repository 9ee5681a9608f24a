namespace MelraFen.Core.Services;

/// <summary>
/// 텍스트의 줄 시작 오프셋 색인과 오프셋 → 줄 번호(1-기반) 변환.
/// </summary>
public static class SourceLineIndex
{
    /// <summary>
    /// Start offset of every line; element 0 is always 0 and each '\n' starts a new line.
    /// </summary>
    public static int[] BuildLineIndex(string text)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
            if (text[i] == '\n') starts.Add(i + 1);
        return starts.ToArray();
    }

    /// <summary>
    /// Line (1-based) holding the 0-based offset: the last line start at or before it.
    /// </summary>
    public static int LineOf(int[] lineIndex, int offset)
    {
        int lo = 0, hi = lineIndex.Length - 1, ans = 0;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (lineIndex[mid] <= offset) { ans = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return ans + 1;
    }
}
