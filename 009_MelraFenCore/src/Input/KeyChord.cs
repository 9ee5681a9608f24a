/*
 * Represents shortcut keys as values. A KeyStroke pairs a set of modifier flags with an uppercased
 * key token, and a KeyChord holds one or more strokes in order. Both compare and hash by content,
 * so equal gestures can be dictionary keys or be matched against each other. Conversion to and
 * from text lives in KeyGestureParser, and ToString here calls its Format.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraFen.Core.Input;

/// <summary>키 수식자 비트 플래그 (UI 라이브러리 중립으로 정의).</summary>
[Flags]
public enum KeyMod
{
    None  = 0,
    /// <summary>
    /// Each modifier owns its own bit so that combinations OR together; for example, Ctrl|Shift is
    /// 5.
    /// </summary>
    Ctrl  = 1 << 0,
    Alt   = 1 << 1,
    Shift = 1 << 2,
    Win   = 1 << 3,
}

/// <summary>
/// 단축키 타건 하나 — 'Ctrl+Shift+S'. 플랫폼 중립.
/// </summary>
public sealed class KeyStroke : IEquatable<KeyStroke>
{
    public KeyMod Modifiers { get; }
    public string Key { get; }

    public KeyStroke(KeyMod modifiers, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("키 토큰이 비어 있어요.", nameof(key));
        }

        Modifiers = modifiers;
        // Trimming and uppercasing make ' s' and 'S' the same stroke, so Equals and GetHashCode
        // ignore case and surrounding spaces.
        Key = key.Trim().ToUpperInvariant();
    }

    public bool Equals(KeyStroke? other) =>
        other?.Modifiers == Modifiers && other.Key == Key;

    public override bool Equals(object? obj) => Equals(obj as KeyStroke);

    public override int GetHashCode() => HashCode.Combine(Modifiers, Key);

    public override string ToString() => KeyGestureParser.Format(this);
}

/// <summary>
/// 단축키 조합 — 1타건(Ctrl+Shift+S)이거나 여러 타건(G, G) 시퀀스.
/// 빈 타건 목록은 거부한다.
/// </summary>
public sealed class KeyChord : IEquatable<KeyChord>
{
    public IReadOnlyList<KeyStroke> Strokes { get; }

    public bool IsChord => Strokes.Count > 1;

    public KeyChord(IReadOnlyList<KeyStroke> strokes)
    {
        if (strokes is null || strokes.Count == 0)
        {
            throw new ArgumentException("적어도 한 타건이 필요해요.", nameof(strokes));
        }

        // ToList copies the input, so later changes to the caller's list do not alter this chord.
        Strokes = strokes.ToList().AsReadOnly();
    }

    public KeyChord(params KeyStroke[] strokes) : this((IReadOnlyList<KeyStroke>)strokes) { }

    /// <summary>이 조합이 다른 조합의 앞부분(진부분 시퀀스)인지 판정한다.</summary>
    public bool IsProperPrefixOf(KeyChord other)
    {
        // Equal length returns false, so a chord is not a proper prefix of itself: (G) is a prefix
        // of (G, G) but not of (G).
        if (other is null || Strokes.Count >= other.Strokes.Count) return false;
        for (var i = 0; i < Strokes.Count; i++)
        {
            if (!Strokes[i].Equals(other.Strokes[i])) return false;
        }
        return true;
    }

    public bool Equals(KeyChord? other)
    {
        if (other is null || Strokes.Count != other.Strokes.Count) return false;
        for (var i = 0; i < Strokes.Count; i++)
        {
            if (!Strokes[i].Equals(other.Strokes[i])) return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as KeyChord);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var stroke in Strokes)
        {
            hash.Add(stroke);
        }
        return hash.ToHashCode();
    }

    public override string ToString() => KeyGestureParser.Format(this);
}
