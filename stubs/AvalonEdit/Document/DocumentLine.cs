// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// DocumentLine: one line of a TextDocument as it was when the line was looked up.

namespace ICSharpCode.AvalonEdit.Document;

public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    /// <summary>1-based line number.</summary>
    public int LineNumber { get; }

    /// <summary>Offset of the first character of the line.</summary>
    public int Offset { get; }

    /// <summary>Length without the line break.</summary>
    public int Length { get; }

    /// <summary>Offset just past the line's last character (before the line break).</summary>
    public int EndOffset => Offset + Length;

    /// <summary>Length of the line break (0 on the last line, 1 for \n or \r, 2 for \r\n).</summary>
    public int DelimiterLength { get; }

    public override string ToString() => $"[DocumentLine {LineNumber} Offset={Offset} Length={Length}]";
}
