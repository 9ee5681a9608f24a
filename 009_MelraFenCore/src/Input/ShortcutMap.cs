/*
 * Builds the shortcut map that is actually in effect. Defaults parses each catalog command's
 * default gesture into a chord keyed by command Id, skipping blank or unparseable ones.
 * BuildEffective copies that map and applies the user overrides one by one. An override can be
 * ignored because its Id is unknown, can unbind a command when its gesture is blank, or can
 * replace the chord. An override whose gesture fails to parse is recorded together with the
 * parser's error. The result pairs the final map with the list of ignored overrides.
 */
using System.Collections.Generic;

namespace MelraFen.Core.Input;

/// <summary>무시된 사용자 오버라이드 한 건과 그 이유예요.</summary>
public sealed class IgnoredOverride
{
    public IgnoredOverride(string commandId, string gesture, string reason)
    {
        CommandId = commandId;
        Gesture = gesture;
        Reason = reason;
    }

    public string CommandId { get; }
    public string Gesture { get; }
    public string Reason { get; }
}

/// <summary>유효 단축키 맵과 적용하지 못한 오버라이드 목록이에요.</summary>
public sealed class ShortcutMapResult
{
    public ShortcutMapResult(IReadOnlyDictionary<string, KeyChord> effective, IReadOnlyList<IgnoredOverride> ignored)
    {
        Effective = effective;
        Ignored = ignored;
    }

    public IReadOnlyDictionary<string, KeyChord> Effective { get; }
    public IReadOnlyList<IgnoredOverride> Ignored { get; }
}

/// <summary>
/// 유효 단축키 맵을 만들어요 — 카탈로그 기본 조합을 바탕으로, 사용자 오버라이드를 입혀요.
/// 읽기 전용 모델이지 실제 키 입력 가로채기가 아니에요.
/// </summary>
public static class ShortcutMap
{
    /// <summary>파싱된 기본 조합만 담은 맵이에요(커맨드 Id → 조합).</summary>
    public static IReadOnlyDictionary<string, KeyChord> Defaults(IReadOnlyList<ShortcutCommand> catalog)
    {
        Dictionary<string, KeyChord> map = new();

        foreach (ShortcutCommand command in catalog)
        {
            if (!string.IsNullOrWhiteSpace(command.DefaultGesture)
                && KeyGestureParser.TryParse(command.DefaultGesture, out KeyChord? chord, out _)
                && chord is not null)
            {
                // If the catalog repeats an Id, the later command's chord overwrites the earlier
                // one.
                map[command.Id] = chord;
            }
        }

        return map;
    }

    public static ShortcutMapResult BuildEffective(
        IReadOnlyList<ShortcutCommand> catalog,
        IReadOnlyDictionary<string, string>? userOverrides)
    {
        Dictionary<string, KeyChord> map = new(Defaults(catalog));
        List<IgnoredOverride> ignored = new();

        if (userOverrides is not null)
        {
            foreach (KeyValuePair<string, string> entry in userOverrides)
            {
                string commandId = entry.Key;
                string gesture = entry.Value;

                // An Id counts as known if either the global catalog lookup or the passed catalog
                // has it, so a known command with no usable default can still gain a binding here.
                if (ShortcutCommandCatalog.ById(commandId) is null && !ContainsId(catalog, commandId))
                {
                    // Null gestures are stored as an empty string so the record always has text.
                    ignored.Add(new IgnoredOverride(commandId, gesture ?? "", "알 수 없는 커맨드 Id 예요."));
                    continue;
                }

                if (string.IsNullOrWhiteSpace(gesture))
                {
                    // A blank override unbinds the command; for example, {"X": ""} drops X's
                    // default chord, and removing an absent Id does nothing.
                    map.Remove(commandId);
                    continue;
                }

                if (KeyGestureParser.TryParse(gesture, out KeyChord? chord, out string? error) && chord is not null)
                {
                    map[commandId] = chord;
                }
                else
                {
                    // On a parse failure the map is left alone, so the command keeps its default
                    // chord if it had one.
                    ignored.Add(new IgnoredOverride(commandId, gesture, error ?? "파싱 실패"));
                }
            }
        }

        return new ShortcutMapResult(map, ignored.AsReadOnly());
    }

    private static bool ContainsId(IReadOnlyList<ShortcutCommand> catalog, string id)
    {
        foreach (ShortcutCommand command in catalog)
        {
            // Case-sensitive ordinal match, as string equality does.
            if (command.Id == id)
            {
                return true;
            }
        }

        return false;
    }
}
