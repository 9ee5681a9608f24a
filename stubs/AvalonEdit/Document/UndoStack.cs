// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// UndoStack: remembers the changes of a TextDocument so they can be undone and redone. Characters typed
// one after another into the same word are merged into one undo step.

namespace ICSharpCode.AvalonEdit.Document;

public sealed class UndoStack
{
    private readonly TextDocument _document;
    private readonly List<DocumentChangeEventArgs> _undo = new();
    private readonly List<DocumentChangeEventArgs> _redo = new();
    private bool _replaying;

    internal UndoStack(TextDocument document) => _document = document;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public bool Undo()
    {
        if (!CanUndo)
            return false;
        var change = Pop(_undo);
        Replay(change.Offset, change.InsertionLength, change.RemovedText);
        _redo.Add(change);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo)
            return false;
        var change = Pop(_redo);
        Replay(change.Offset, change.RemovalLength, change.InsertedText);
        _undo.Add(change);
        return true;
    }

    /// <summary>Forgets all recorded changes.</summary>
    public void ClearAll()
    {
        _undo.Clear();
        _redo.Clear();
    }

    internal void Record(DocumentChangeEventArgs change)
    {
        if (_replaying)
            return;
        _redo.Clear();
        if (_undo.Count > 0 && ContinuesWord(_undo[^1], change))
        {
            var last = _undo[^1];
            _undo[^1] = new DocumentChangeEventArgs(last.Offset, string.Empty, last.InsertedText + change.InsertedText);
            return;
        }
        _undo.Add(change);
    }

    private static bool ContinuesWord(DocumentChangeEventArgs last, DocumentChangeEventArgs next)
        => last.RemovalLength == 0 && next.RemovalLength == 0
           && next.InsertionLength == 1 && IsWordChar(next.InsertedText[0])
           && last.InsertionLength > 0 && last.InsertedText.All(IsWordChar)
           && next.Offset == last.Offset + last.InsertionLength;

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private void Replay(int offset, int length, string text)
    {
        _replaying = true;
        try { _document.Replace(offset, length, text); }
        finally { _replaying = false; }
    }

    private static DocumentChangeEventArgs Pop(List<DocumentChangeEventArgs> list)
    {
        var item = list[^1];
        list.RemoveAt(list.Count - 1);
        return item;
    }
}
