using System.Windows.Controls;

namespace MelraFen.UI.Input;

/// <summary>
/// Renders the registry's effective gestures onto the menu items bound to
/// each command. Display-only: <c>InputGestureText</c>
/// is never consulted for key matching — that stays with the dispatcher.
/// </summary>
public static class MenuGestureRenderer
{
    /// <summary>
    /// Unbound commands get an empty gesture text, which clears any stale text left on the item.
    /// </summary>
    public static void Apply(ShortcutRegistry registry, IReadOnlyDictionary<string, MenuItem> items)
    {
        foreach (var (commandId, item) in items)
            item.InputGestureText = registry.GestureText(commandId);
    }
}
