using System.Collections.Generic;

namespace MelraFen.Core.Input;

/// <summary>
/// 유효 단축키 맵의 충돌(같은 조합을 두 커맨드가 차지)과 2단 시작 간섭(한 조합이 다른 조합의 앞부분)을 찾아요.
/// 읽기 전용 — 진단만 하고 스스로 해소하지 않아요.
/// </summary>
public static class ShortcutConflictChecker
{
    /// <summary>쌍마다 한 번씩만 나와요.</summary>
    public static IReadOnlyList<ShortcutConflict> Find(IReadOnlyDictionary<string, KeyChord> map)
    {
        List<ShortcutConflict> found = new();
        // The map is copied to a list so pairs can be indexed. Starting j at i + 1 visits each
        // unordered pair once, so n commands cost n(n-1)/2 comparisons.
        List<KeyValuePair<string, KeyChord>> list = new(map);

        for (int i = 0; i < list.Count; i++)
        {
            for (int j = i + 1; j < list.Count; j++)
            {
                KeyValuePair<string, KeyChord> a = list[i];
                KeyValuePair<string, KeyChord> b = list[j];

                if (a.Value.Equals(b.Value))
                {
                    found.Add(new ShortcutConflict(a.Key, b.Key, KeyGestureParser.Format(a.Value), ShortcutConflictKind.Duplicate));
                }
                else if (a.Value.IsProperPrefixOf(b.Value))
                {
                    found.Add(new ShortcutConflict(a.Key, b.Key, KeyGestureParser.Format(a.Value), ShortcutConflictKind.ChordPrefix));
                }
                else if (b.Value.IsProperPrefixOf(a.Value))
                {
                    // The operands are swapped so the command with the shorter chord is always
                    // listed first in a ChordPrefix entry.
                    found.Add(new ShortcutConflict(b.Key, a.Key, KeyGestureParser.Format(b.Value), ShortcutConflictKind.ChordPrefix));
                }
            }
        }

        return found.AsReadOnly();
    }
}
