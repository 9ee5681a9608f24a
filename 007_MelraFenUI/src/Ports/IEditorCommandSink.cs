namespace MelraFen.UI.Ports;

/// <summary>Receives text to insert at the editor caret.</summary>
public interface IEditorCommandSink
{
    void InsertAtCaret(string text);
}
