using System.Windows.Input;
using MelraFen.Core.Input;
using WpfKey = System.Windows.Input.Key;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;

namespace MelraFen.UI.Input;

/// <summary>
/// Translates between WPF input types and Core-layer key
/// strokes and modifiers. Key identity travel as <c>Key.ToString()</c>
/// uppercase tokens, which keep the Core layer free of any UI dependency.
/// </summary>
public static class KeyTokenMap
{
    /// <summary>
    /// Builds a Core stroke from a WPF key; every pressed modifier maps, and the key token is
    /// uppercased so "a" and "A" compare equal.
    /// </summary>
    public static KeyStroke FromWpf(WpfKey key, WpfModifierKeys modifiers)
    {
        var mod = KeyMod.None;
        if ((modifiers & WpfModifierKeys.Control) != 0) mod |= KeyMod.Ctrl;
        if ((modifiers & WpfModifierKeys.Alt) != 0) mod |= KeyMod.Alt;
        if ((modifiers & WpfModifierKeys.Shift) != 0) mod |= KeyMod.Shift;
        if ((modifiers & WpfModifierKeys.Windows) != 0) mod |= KeyMod.Win;
        // Tokens come from Key.ToString(), so digits stay as names like "D1", never "1".
        return new KeyStroke(mod, key.ToString().ToUpperInvariant());
    }

    /// <summary>
    /// False when the token names no WPF Key; modifiers are still filled in before the key is
    /// parsed.
    /// </summary>
    public static bool TryToWpf(KeyStroke stroke, out WpfKey key, out WpfModifierKeys modifiers)
    {
        modifiers = WpfModifierKeys.None;
        if ((stroke.Modifiers & KeyMod.Ctrl) != 0) modifiers |= WpfModifierKeys.Control;
        if ((stroke.Modifiers & KeyMod.Alt) != 0) modifiers |= WpfModifierKeys.Alt;
        if ((stroke.Modifiers & KeyMod.Shift) != 0) modifiers |= WpfModifierKeys.Shift;
        if ((stroke.Modifiers & KeyMod.Win) != 0) modifiers |= WpfModifierKeys.Windows;
        // IsDefined rejects numeric tokens such as "999" that Enum.TryParse would otherwise
        // accept.
        return Enum.TryParse(stroke.Key, true, out key) && Enum.IsDefined(typeof(WpfKey), key);
    }

    /// <summary>True for keys that by themselves do not form a stroke.</summary>
    public static bool IsModifierKey(WpfKey key)
        => key is WpfKey.None or WpfKey.LeftCtrl or WpfKey.RightCtrl
            or WpfKey.LeftAlt or WpfKey.RightAlt or WpfKey.LeftShift or WpfKey.RightShift
            or WpfKey.LWin or WpfKey.RWin or WpfKey.System;
}
