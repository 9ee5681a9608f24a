// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Text ranges and positions: ISegment, TextSegment, TextLocation.

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A range of a document: Offset, Length and EndOffset (= Offset + Length).</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>A plain settable segment given by its start and end offsets.</summary>
public class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int EndOffset { get; set; }

    public int Length => EndOffset - StartOffset;

    int ISegment.Offset => StartOffset;

    public override string ToString() => $"[TextSegment Start={StartOffset} End={EndOffset}]";
}

/// <summary>A 1-based line and column in a document.</summary>
public readonly struct TextLocation : IEquatable<TextLocation>
{
    public TextLocation(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }
    public int Column { get; }

    public bool Equals(TextLocation other) => Line == other.Line && Column == other.Column;
    public override bool Equals(object? obj) => obj is TextLocation other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Line, Column);
    public override string ToString() => $"(Line {Line}, Col {Column})";
}
