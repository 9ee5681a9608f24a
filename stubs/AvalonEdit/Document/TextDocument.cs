// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// TextDocument: holds the editor text, finds lines by number or offset, converts offsets to and from
// line/column, applies Insert/Remove/Replace (reporting each change through Changed and TextChanged and
// recording it on the UndoStack), and hands out a new Version object after every change.

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>Marks one state of a document; a change gives the document a new, different instance.</summary>
public interface ITextSourceVersion
{
}

public sealed class TextDocument
{
    private sealed class SourceVersion : ITextSourceVersion
    {
    }

    private string _text;
    private List<int>? _lineStarts;

    public TextDocument() : this(string.Empty)
    {
    }

    public TextDocument(string text)
    {
        _text = text ?? string.Empty;
        UndoStack = new UndoStack(this);
    }

    /// <summary>Raised after every change, with what was removed and inserted where.</summary>
    public event EventHandler<DocumentChangeEventArgs>? Changed;

    /// <summary>Raised after every change, after <see cref="Changed"/>.</summary>
    public event EventHandler? TextChanged;

    /// <summary>The whole text. Setting it replaces everything in one change.</summary>
    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value ?? string.Empty);
    }

    public int TextLength => _text.Length;

    public int LineCount => LineStarts.Count;

    /// <summary>A new instance after every change.</summary>
    public ITextSourceVersion Version { get; private set; } = new SourceVersion();

    public UndoStack UndoStack { get; }

    public char GetCharAt(int offset)
    {
        if (offset < 0 || offset >= _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"0 <= offset < {_text.Length}");
        return _text[offset];
    }

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.Substring(offset, length);
    }

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    public void Replace(int offset, int length, string text)
    {
        text ??= string.Empty;
        CheckRange(offset, length);
        if (length == 0 && text.Length == 0)
            return;

        var removed = _text.Substring(offset, length);
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        _lineStarts = null;
        Version = new SourceVersion();

        var args = new DocumentChangeEventArgs(offset, removed, text);
        UndoStack.Record(args);
        Changed?.Invoke(this, args);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The line with the 1-based number <paramref name="number"/>.</summary>
    public DocumentLine GetLineByNumber(int number)
    {
        var starts = LineStarts;
        if (number < 1 || number > starts.Count)
            throw new ArgumentOutOfRangeException(nameof(number), number, $"1 <= number <= {starts.Count}");
        return CreateLine(number);
    }

    /// <summary>The line holding <paramref name="offset"/> (0 to TextLength).</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"0 <= offset <= {_text.Length}");
        var index = LineStarts.BinarySearch(offset);
        if (index < 0)
            index = ~index - 1;
        return CreateLine(index + 1);
    }

    /// <summary>The offset of 1-based <paramref name="line"/> and <paramref name="column"/>, clamped into the document.</summary>
    public int GetOffset(int line, int column)
    {
        var starts = LineStarts;
        line = Math.Clamp(line, 1, starts.Count);
        var docLine = CreateLine(line);
        return docLine.Offset + Math.Clamp(column - 1, 0, docLine.Length);
    }

    public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

    /// <summary>The 1-based line and column of <paramref name="offset"/>.</summary>
    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    private List<int> LineStarts => _lineStarts ??= ComputeLineStarts(_text);

    private DocumentLine CreateLine(int number)
    {
        var starts = LineStarts;
        var start = starts[number - 1];
        if (number == starts.Count)
            return new DocumentLine(number, start, _text.Length - start, 0);
        var nextStart = starts[number];
        var delimiter = nextStart - start >= 2 && _text[nextStart - 2] == '\r' && _text[nextStart - 1] == '\n' ? 2 : 1;
        return new DocumentLine(number, start, nextStart - start - delimiter, delimiter);
    }

    private static List<int> ComputeLineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                starts.Add(i + 1);
            }
            else if (c == '\n')
            {
                starts.Add(i + 1);
            }
        }
        return starts;
    }

    private void CheckRange(int offset, int length)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"0 <= offset <= {_text.Length}");
        if (length < 0 || offset + length > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(length), length, $"0 <= length, offset + length <= {_text.Length}");
    }
}
