using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelraFen.Core.Connection;

/// <summary>
/// tnsnames.ora — 선언된 서비스 별칭을 읽는 모듈.
/// Oracle Net 의 서비스 이름 해석 파일이며, TNS_ADMIN 아래의 표준 이름이다.
/// 읽는 일을 한 곳에 모아 창마다 주석·괄호 처리를 따로 하지 않게 한다.
/// </summary>
public static class TnsNamesReader
{
    /// <summary>드라이버와 Oracle Net 이 TNS_ADMIN 아래에서 찾는 파일 이름.</summary>
    public const string FileName = "tnsnames.ora";

    /// <summary>
    /// 선언된 별칭 이름만 뽑는다. 식별자의 표기는 바꾸지 않는다 —
    /// 표시 형식은 호출하는 쪽의 일이다.
    ///
    /// 괄호 깊이를 따라가므로 줄 나눔·들여쓰기에 무관하고, 별칭 아래 설정 그룹 안의 이름을
    /// 별칭으로 오인하지 않는다.
    /// </summary>
    public static IReadOnlyList<string> ParseAliases(string? content)
    {
        var result = new List<string>();
        // Null, empty or blank content gives an empty list, never an error.
        if (string.IsNullOrWhiteSpace(content)) return result;

        // Comments are stripped first so a parenthesis or = inside them cannot shift depth or
        // start a declaration.
        var text = StripComments(content);
        int depth = 0;
        var buffer = new StringBuilder();
        string? pendingEquals = null;
        bool toEndOfLine = false;
        var span = text.AsSpan();
        for (int i = 0; i < span.Length; i++)
        {
            char c = span[i];
            if (toEndOfLine)
            {
                if (c == '\n') toEndOfLine = false;
                continue;
            }
            // Only depth-0 text can name an alias; text inside a block is only counted for
            // nesting.
            if (depth == 0)
            {
                if (c == '(')
                {
                    depth = 1;
                    // 등호 뒤에 여는 괄호가 오면 별칭 선언이다.
                    if (pendingEquals != null) { CommitNames(pendingEquals, result); pendingEquals = null; }
                    // The buffer starts empty on entering a block, so text after the matching )
                    // begins a fresh name.
                    buffer.Clear();
                }
                else if (c == '=')
                {
                    // The text before = waits for the next non-space character. A ( commits it as
                    // aliases, and anything else drops the whole line.
                    pendingEquals = buffer.ToString();
                    buffer.Clear();
                }
                else if (pendingEquals != null)
                {
                    // 여는 괄호 자리에 다른 문자가 왔다 — 값이 괄호 없는 한 단어인 설정 행이다.
                    // 버리고 다음 행으로 넘어간다.
                    if (!char.IsWhiteSpace(c)) { pendingEquals = null; buffer.Clear(); toEndOfLine = true; }
                }
                else buffer.Append(c);
            }
            else if (c == '(') depth++;
            else if (c == ')')
            {
                depth--;
                // A stray ) is clamped to zero so later declarations are still read at top level.
                if (depth < 0) { depth = 0; }
            }
        }
        return result;
    }

    /// <summary>TNS_ADMIN 폴더의 tnsnames.ora 를 열어 선언된 별칭을 돌려준다.</summary>
    public static bool TryReadAliases(string? tnsAdminDir, out IReadOnlyList<string> aliases, out string? error)
    {
        // Set first so every false return leaves an empty list, not null.
        aliases = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(tnsAdminDir))
        {
            error = "TNS_ADMIN 경로가 비어 있어요.";
            return false;
        }

        try
        {
            if (!Directory.Exists(tnsAdminDir))
            {
                error = $"폴더를 찾을 수 없어요: {tnsAdminDir}";
                return false;
            }

            var filePath = Path.Combine(tnsAdminDir, FileName);
            if (!File.Exists(filePath))
            {
                error = $"tnsnames.ora 파일이 이 폴더에 없어요: {tnsAdminDir}";
                return false;
            }

            var content = File.ReadAllText(filePath);
            aliases = ParseAliases(content);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // Any read failure, such as denied access, is returned through error instead of
            // thrown.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>각 줄에서 주석 기호 # 부터 줄 끝까지 지운다.</summary>
    private static string StripComments(string content)
    {
        // CRLF and lone CR become \n, so the line split and the end-of-line skip see one
        // terminator.
        var normalized = content.Replace("\r\n", "\n").Replace('\r', '\n');
        var sb = new StringBuilder(normalized.Length);
        foreach (var line in normalized.Split('\n'))
        {
            var hash = line.IndexOf('#');
            sb.Append(hash >= 0 ? line.AsSpan(0, hash) : line.AsSpan());
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private static void CommitNames(string raw, List<string> result)
    {
        // 쉼표로 나열된 이름 중 유효한 식별자만 별칭으로 인정하고, 중복은 한 번만 넣는다.
        foreach (var part in raw.Split(','))
        {
            var name = part.Trim();
            // Example: "A, B, a = (" gives A, B and a. Contains is case-sensitive, so names
            // differing only in case are kept separately.
            if (name.Length > 0 && IsValidAlias(name) && !result.Contains(name)) result.Add(name);
        }
    }

    private static bool IsValidAlias(string alias)
    {
        foreach (var c in alias)
            if (!char.IsLetterOrDigit(c) && c != '.' && c != '_' && c != '-' && c != '$') return false;
        return true;
    }
}
