namespace MelraFen.Core.Input;

/// <summary>chord 충돌 종류 — 같은 시퀀스(DuplicateChord) 또는 한쪽이 다른 쪽의 앞부분(PrefixChord, 예: Ctrl+K vs Ctrl+K, S).</summary>
public enum ShortcutConflictKind { DuplicateChord, PrefixChord }

public sealed class ShortcutConflict
{
    public string CommandIdA { get; }
    public string CommandIdB { get; }
    /// <summary>
    /// Gesture is kept as the given text. Kind says whether A and B share a chord or one chord
    /// prefixes the other.
    /// </summary>
    public string Gesture { get; }
    public ShortcutConflictKind Kind { get; }

    public ShortcutConflict(string commandIdA, string commandIdB, string gesture, ShortcutConflictKind kind)
    {
        CommandIdA = commandIdA;
        CommandIdB = commandIdB;
        Gesture = gesture;
        Kind = kind;
    }
}
