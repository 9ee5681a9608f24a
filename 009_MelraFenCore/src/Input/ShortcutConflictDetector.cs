/*
 * Holds one reported shortcut clash: the two command Ids involved, the gesture text, and the kind
 * of clash.
 */
namespace MelraFen.Core.Input;

public sealed class ShortcutConflict
{
    public string CommandIdA { get; }
    public string CommandIdB { get; }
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
