using System.Windows;
using System.Windows.Input;
using MelraFen.Core.Input;

namespace MelraFen.UI.Input;

/// <summary>
/// Translates a window KeyDown into a command invocation via its current
/// <see cref="ShortcutRegistry"/> snapshot, with chord-prefix state.
/// Editor-reserved combos always pass through untouched.
/// </summary>
public sealed class ShortcutDispatcher
{
    private readonly ShortcutRegistry _registry;
    private readonly Action<string>? _setStatus;

    /// <summary>
    /// First stroke of a chord in progress; null when no chord is pending.
    /// </summary>
    private KeyStroke? _pendingFirst;
    private DateTime _pendingAt;
    /// <summary>
    /// A second stroke arriving more than 1.5 s after the first is treated as a fresh stroke.
    /// </summary>
    private static readonly TimeSpan ChordTimeout = TimeSpan.FromSeconds(1.5);

    /// <summary>Ctrl+A/C/V/X/Z/Y: left to the editor.</summary>
    private static readonly HashSet<KeyStroke> EditorReserved = new()
    {
        new KeyStroke(KeyMod.Ctrl, "A"), new KeyStroke(KeyMod.Ctrl, "C"),
        new KeyStroke(KeyMod.Ctrl, "V"), new KeyStroke(KeyMod.Ctrl, "X"),
        new KeyStroke(KeyMod.Ctrl, "Z"), new KeyStroke(KeyMod.Ctrl, "Y"),
    };

    public ShortcutDispatcher(ShortcutRegistry registry, Action<string>? setStatus)
    {
        _registry = registry;
        _setStatus = setStatus;
    }

    /// <summary>Routes one KeyDown; sets <c>e.Handled</c> when it claims the event.</summary>
    public void Dispatch(KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A lone modifier press must neither start nor cancel a chord.
        if (KeyTokenMap.IsModifierKey(key)) return;

        var modifiers = Keyboard.Modifiers;
        var stroke = KeyTokenMap.FromWpf(key, modifiers);
        // Reserved combos also drop any pending chord, so Ctrl+C after a prefix copies instead of
        // completing a chord.
        if (EditorReserved.Contains(stroke))
        {
            ClearPending();
            return; // editor keeps its native behaviour
        }

        if (_pendingFirst is { } first)
        {
            var expired = DateTime.UtcNow - _pendingAt > ChordTimeout;
            // Pending state is cleared before matching, so a failed second stroke never leaves a
            // stale prefix behind.
            ClearPending();
            if (!expired &&
                _registry.FindExact(new KeyChord(first, stroke)) is { } chordCommand &&
                _registry.TryInvoke(chordCommand))
            {
                e.Handled = true;
                return;
            }
            // timed out or unmatched second stroke: drop pending, fall through
        }

        // Exact single-stroke bindings win over chord prefixes sharing the same stroke.
        if (_registry.FindExact(new KeyChord(stroke)) is { } command &&
            _registry.TryInvoke(command))
        {
            e.Handled = true;
            return;
        }

        // Claims the prefix key so the editor does not also act on it while the chord waits.
        if (_registry.IsChordPrefix(stroke))
        {
            _pendingFirst = stroke;
            _pendingAt = DateTime.UtcNow;
            _setStatus?.Invoke(KeyGestureParser.Format(stroke) + " …");
            e.Handled = true;
            return;
        }
        // no match: let the default routing carry on
    }

    private void ClearPending()
    {
        if (_pendingFirst is null) return;
        _pendingFirst = null;
        // Null clears the status text set when the prefix was recorded.
        _setStatus?.Invoke(null!);
    }
}
