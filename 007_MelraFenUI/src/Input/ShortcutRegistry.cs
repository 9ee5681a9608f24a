using MelraFen.Core.Input;
using MelraFen.UI.Settings;

namespace MelraFen.UI.Input;

/// <summary>
/// Binds command Ids (Core catalog) to UI invocation actions and exposes
/// the current effective chord per command. Reload() recomputes the
/// effective map from AppSettings.ShortcutOverrides; consumers (dispatcher,
/// menu renderer) hold a snapshot read, so the swap is a single reference
/// assignment.
/// </summary>
public sealed class ShortcutRegistry
{
    /// <summary>
    /// Actions survive Reload; only the chord map is rebuilt from settings.
    /// </summary>
    private readonly Dictionary<string, Action> _actions = new();
    private IReadOnlyDictionary<string, KeyChord> _effective = new Dictionary<string, KeyChord>();
    private IReadOnlyList<IgnoredOverride> _ignored = Array.Empty<IgnoredOverride>();

    public ShortcutRegistry()
    {
        // The effective map is built at construction, so lookups never see an empty map unless the
        // catalog is empty.
        Reload();
    }

    /// <summary>Binds the UI action a command invokes.</summary>
    public void Register(string commandId, Action invoke) => _actions[commandId] = invoke;

    /// <summary>Recomputes the effective map from AppSettings.ShortcutOverrides.</summary>
    public void Reload()
    {
        var result = ShortcutMap.BuildEffective(
            ShortcutCommandCatalog.All,
            AppSettings.Instance.ShortcutOverrides);
        // Each field swap is a single reference assignment; the two fields are not updated
        // atomically together.
        _effective = result.Effective;
        _ignored = result.Ignored;
    }

    public IReadOnlyDictionary<string, KeyChord> Effective => _effective;
    public IReadOnlyList<IgnoredOverride> Ignored => _ignored;

    public bool TryGetChord(string commandId, out KeyChord chord)
        => _effective.TryGetValue(commandId, out chord);

    /// <summary>Gesture string for display (empty when the command is unbound).</summary>
    public string GestureText(string commandId)
        => _effective.TryGetValue(commandId, out var chord) ? KeyGestureParser.Format(chord) : string.Empty;

    /// <summary>Invokes the bound UI action. False when the command has no binding.</summary>
    public bool TryInvoke(string commandId)
    {
        // A command with a chord but no registered action returns false, letting the dispatcher
        // fall through to other handling.
        if (_actions.TryGetValue(commandId, out var action))
        {
            action();
            return true;
        }
        return false;
    }

    /// <summary>The command whose full effective chord is <paramref name="chord"/>, if any.</summary>
    public string? FindExact(KeyChord chord)
    {
        // Linear scan over all commands; when several share a chord, the first in enumeration
        // order wins.
        foreach (var (commandId, effective) in _effective)
            if (effective.Equals(chord)) return commandId;
        return null;
    }

    /// <summary>True when some command's effective chord begins with <paramref name="first"/> as a chord prefix.</summary>
    public bool IsChordPrefix(KeyStroke first)
    {
        foreach (var effective in _effective.Values)
            if (effective.IsChord && effective.Strokes[0].Equals(first)) return true;
        return false;
    }
}
