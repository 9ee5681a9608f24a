// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// A folding region proposed by a folding strategy: a start and end offset, an optional title.

namespace ICSharpCode.AvalonEdit.Folding;

public class NewFolding
{
    public NewFolding()
    {
    }

    public NewFolding(int start, int end)
    {
        if (end < start)
            throw new ArgumentException("end must be at or after start");
        StartOffset = start;
        EndOffset = end;
    }

    public int StartOffset { get; set; }
    public int EndOffset { get; set; }

    /// <summary>Text shown for the region when it is folded.</summary>
    public string? Name { get; set; }
}
