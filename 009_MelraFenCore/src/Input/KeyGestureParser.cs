/*
 * Turns gesture text such as 'Ctrl+Shift+S' or 'G, G' into a KeyChord, and back again. TryParse
 * splits on commas into at most two strokes and hands each one to TryParseStroke. It stops at the
 * first failure and reports it through the error out parameter instead of throwing. Format writes
 * modifiers in the fixed order Ctrl, Alt, Shift, Win, so parsing 'shift+ctrl+s' and formatting the
 * result gives 'Ctrl+Shift+S'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraFen.Core.Input;

/// <summary>
/// 단축키 문자열('Ctrl+Shift+S' · 'G, G')을 KeyChord 로 해석하는 파서.
/// 잘못된 입력은 예외 대신 false 와 오류 메시지로 알린다. 쉼표로 최대 2타건 시퀀스를 지원한다.
/// </summary>
public static class KeyGestureParser
{
    public static bool TryParse(string? input, out KeyChord? chord, out string? error)
    {
        chord = null;
        error = null;

        if (string.IsNullOrWhiteSpace(input))
        {
            error = "빈 단축키 문자열이에요.";
            return false;
        }

        // 쉼표로 타건을 나눈다 (각 토큰 앞뒤 공백 허용).
        var parts = input!.Split(',');
        // 'A, B, C' gives three parts and is rejected here; an empty part, as in 'G,', passes this
        // check and fails later as an empty token.
        if (parts.Length > 2)
        {
            error = "chord 는 최대 2타건까지 지원해요.";
            return false;
        }

        var strokes = new List<KeyStroke>(parts.Length);
        foreach (var part in parts)
        {
            // The failing stroke writes error directly, so its message reaches the caller
            // unchanged.
            if (!TryParseStroke(part, out var stroke, out error))
            {
                return false;
            }
            strokes.Add(stroke!);
        }

        chord = new KeyChord(strokes);
        return true;
    }

    private static bool TryParseStroke(string part, out KeyStroke? stroke, out string? error)
    {
        stroke = null;
        error = null;

        var tokens = part.Split('+');
        var modifiers = KeyMod.None;
        string? key = null;

        foreach (var raw in tokens)
        {
            var token = raw.Trim();
            // Catches 'Ctrl+' and '++', where splitting on '+' leaves empty tokens; it also means
            // the plus key itself cannot be written as a key token.
            if (token.Length == 0)
            {
                error = "'" + part.Trim() + "' 에 빈 토큰이 있어요 (예: 'Ctrl+' 처럼 키가 빠졌어요).";
                return false;
            }

            var asModifier = AsModifier(token);
            if (asModifier != KeyMod.None)
            {
                // Repeated modifiers merge through the OR: 'Ctrl+Ctrl+S' gives the same stroke as
                // 'Ctrl+S'.
                modifiers |= asModifier;
                continue;
            }

            if (key is not null)
            {
                error = "'" + part.Trim() + "' 에 키가 둘 이상 있어요 (한 타건에는 키 하나만 올 수 있어요).";
                return false;
            }

            key = token.ToUpperInvariant();
        }

        if (key is null)
        {
            error = "'" + part.Trim() + "' 에 수식자만 있고 키가 없어요.";
            return false;
        }

        stroke = new KeyStroke(modifiers, key);
        return true;
    }

    /// <summary>
    /// Matching ignores case. Meta, Windows and Win all map to the same flag, and any other token
    /// returns None, so the caller treats it as the key.
    /// </summary>
    private static KeyMod AsModifier(string token) => token.ToUpperInvariant() switch
    {
        "CTRL" or "CONTROL" => KeyMod.Ctrl,
        "ALT"               => KeyMod.Alt,
        "SHIFT"             => KeyMod.Shift,
        "META" or "WINDOWS" or "WIN" => KeyMod.Win,
        _                   => KeyMod.None,
    };

    public static string Format(KeyStroke stroke)
    {
        var sb = new System.Text.StringBuilder();
        if ((stroke.Modifiers & KeyMod.Ctrl) != 0) sb.Append("Ctrl+");
        if ((stroke.Modifiers & KeyMod.Alt) != 0) sb.Append("Alt+");
        if ((stroke.Modifiers & KeyMod.Shift) != 0) sb.Append("Shift+");
        if ((stroke.Modifiers & KeyMod.Win) != 0) sb.Append("Win+");
        sb.Append(stroke.Key);
        return sb.ToString();
    }

    public static string Format(KeyChord chord)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < chord.Strokes.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(Format(chord.Strokes[i]));
        }
        return sb.ToString();
    }
}
