// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Describes one document change (a replacement; insert and remove are its special cases) and maps
// offsets from before the change to after it.

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>Where an offset standing exactly at an insertion point goes.</summary>
public enum AnchorMovementType
{
    /// <summary>Same as <see cref="BeforeInsertion"/>.</summary>
    Default,
    /// <summary>Stays in front of the inserted text.</summary>
    BeforeInsertion,
    /// <summary>Moves behind the inserted text.</summary>
    AfterInsertion,
}

public class DocumentChangeEventArgs : EventArgs
{
    public DocumentChangeEventArgs(int offset, string removedText, string insertedText)
    {
        Offset = offset;
        RemovedText = removedText ?? string.Empty;
        InsertedText = insertedText ?? string.Empty;
    }

    public int Offset { get; }
    public string RemovedText { get; }
    public string InsertedText { get; }
    public int RemovalLength => RemovedText.Length;
    public int InsertionLength => InsertedText.Length;

    /// <summary>
    /// The offset after this change of what stood at <paramref name="offset"/> before it. Offsets in front of the
    /// change stay; offsets behind the removed text shift by the length difference; offsets inside (or at either
    /// edge of) the removed text collapse to the change offset, then go before or after the inserted text as
    /// <paramref name="movement"/> says.
    /// </summary>
    public int GetNewOffset(int offset, AnchorMovementType movement = AnchorMovementType.Default)
    {
        if (offset < Offset)
            return offset;
        if (offset > Offset + RemovalLength)
            return offset - RemovalLength + InsertionLength;
        return movement == AnchorMovementType.AfterInsertion ? Offset + InsertionLength : Offset;
    }
}
