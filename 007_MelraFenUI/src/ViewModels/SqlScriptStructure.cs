using MelraFen.Core.Text;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// 스크립트 SQL 의 구조를 판정하는 모듈: 절차형 블록 여부, 단독 / 줄 안내 필요 여부,
/// 주석만 있는 문장 여부, 실행 대상 SQL 선택.
/// </summary>
internal static class SqlScriptStructure
{
    /// <summary>
    /// 주석을 지운 문장의 첫 단어가 DECLARE / BEGIN 이거나, CREATE [OR REPLACE] [EDITIONABLE|NONEDITIONABLE]
    /// 뒤에 PROCEDURE / FUNCTION / PACKAGE / TRIGGER / TYPE 이 오면 PL/SQL 블록으로 본다.
    /// </summary>
    internal static bool StartsProceduralBlock(string statement)
    {
        // A null separator splits on any whitespace, so newlines and tabs between keywords count
        // as word breaks.
        var words = CommentsBlanked(statement)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return false;
        }

        if (SameWord(words[0], "DECLARE") || SameWord(words[0], "BEGIN"))
        {
            return true;
        }

        if (!SameWord(words[0], "CREATE"))
        {
            return false;
        }

        // Modifier words are skipped in any order and any number; the first other word decides, so
        // "CREATE OR REPLACE VIEW" is not a block.
        for (var i = 1; i < words.Length; i++)
        {
            var word = words[i];
            if (SameWord(word, "OR") || SameWord(word, "REPLACE")
                || SameWord(word, "EDITIONABLE") || SameWord(word, "NONEDITIONABLE"))
            {
                continue;
            }
            return SameWord(word, "PROCEDURE") || SameWord(word, "FUNCTION")
                || SameWord(word, "PACKAGE") || SameWord(word, "TRIGGER") || SameWord(word, "TYPE");
        }
        // Reached when CREATE is followed only by modifiers, as in "CREATE OR REPLACE".
        return false;
    }

    private static bool SameWord(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 주석 안의 ';' 나 키워드는 세면 안 되므로 주석을 지운 본문을 돌려준다.
    /// </summary>
    private static string CommentsBlanked(string statement)
        => SqlScrub.StripComments(statement.Replace('\r', '\n'));

    /// <summary>
    /// 앞뒤 공백을 뺀 내용이 "/" 하나뿐인 줄이 있는지. 있으면 블록 경계가 이미 명시된 것이다.
    /// </summary>
    private static bool HasLoneSlashLine(string script)
    {
        foreach (var line in script.Split('\n'))
        {
            // Trim also drops the '\r' left by CRLF line ends, so "/\r" still matches.
            if (line.Trim() == "/")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 문장이 하나뿐이고 그것이 절차형 블록인데 단독 / 줄이 없고, 주석을 지운 본문에 ';' 가
    /// 둘 이상이면 안내가 필요하다.
    /// </summary>
    internal static bool NeedsSlashTerminatorNotice(string script, IReadOnlyList<string> statements)
    {
        // With two or more statements the splitter already found boundaries, so no notice is
        // given.
        if (statements.Count != 1)
        {
            return false;
        }
        if (!StartsProceduralBlock(statements[0]) || HasLoneSlashLine(script))
        {
            return false;
        }
        var blanked = CommentsBlanked(statements[0]);
        var count = 0;
        foreach (var ch in blanked)
        {
            if (ch == ';')
            {
                count++;
            }
        }
        // One ';' may just end a single statement. Two or more inside one procedural block means
        // the body and the statements after it were merged into one, for example "BEGIN x; END;"
        // followed by more SQL.
        return count >= 2;
    }

    /// <summary>
    /// 문장에서 주석을 지우고 나면 공백만 남는지.
    /// </summary>
    internal static bool IsCommentsOnly(string statement)
        => string.IsNullOrWhiteSpace(CommentsBlanked(statement));

    /// <summary>
    /// FromSelection 이 false 면 선택이 없다, true 인데 SelectionWasBlank 가 true 면 공백만 선택했다.
    /// </summary>
    internal readonly record struct ExecutionTarget(
        string Sql,
        bool FromSelection,
        bool SelectionWasBlank);

    /// <summary>
    /// 스크립트 실행·검토의 SQL 원천을 고른다.
    /// 선택이 없으면 앞뒤 공백을 뺀 전체 텍스트, 공백만 선택했으면 빈 SQL 과 SelectionWasBlank,
    /// 그 밖에는 선택한 텍스트 그대로.
    /// </summary>
    internal static ExecutionTarget ResolveExecutionTarget(string? selectedText, string fullText)
    {
        // Null means no selection, which is different from an empty selection; only null falls
        // back to the full text.
        if (selectedText is null)
        {
            return new ExecutionTarget(fullText.Trim(), FromSelection: false, SelectionWasBlank: false);
        }
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            // 공백만 선택됐다. 전체 텍스트로 넘어가지 않도록 빈 SQL 과 함께 플래그를 세운다.
            return new ExecutionTarget(string.Empty, FromSelection: true, SelectionWasBlank: true);
        }
        // A real selection is passed on untrimmed, unlike the full-text path.
        return new ExecutionTarget(selectedText, FromSelection: true, SelectionWasBlank: false);
    }
}
