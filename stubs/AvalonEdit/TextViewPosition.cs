// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// A 1-based line/column position in the text view.

using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit;

public struct TextViewPosition : IEquatable<TextViewPosition>
{
    public TextViewPosition(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public TextViewPosition(TextLocation location) : this(location.Line, location.Column)
    {
    }

    public int Line { get; }
    public int Column { get; }
    public TextLocation Location => new(Line, Column);

    public bool Equals(TextViewPosition other) => Line == other.Line && Column == other.Column;
    public override bool Equals(object? obj) => obj is TextViewPosition other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Line, Column);
    public override string ToString() => $"[TextViewPosition Line={Line} Column={Column}]";
}
