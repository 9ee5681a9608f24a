using System;
using System.Text;

namespace MelraFen.Core.Text;

/// <summary>
/// SQL의 주석을, 글자 수와 줄 수를 그대로 둔 채 공백으로 덮는다.
///
/// 주석을 <b>지워서는</b> 안 된다. 오프셋과 줄 번호로 원문 자리를 가리키는 코드가
/// 있으니, 지운 글자만큼 뒤가 당겨지면 그 자리가 틀어진다. 그래서 이 클래스는 주석을
/// <b>길이를 보존하며</b> 덮고, 주석 안의 줄바꿈은 살린다.
/// <code>--</code>는 줄바꿈까지, <code>/* */</code>는 통째로 덮고, 닫히지 않은
/// <code>/*</code>는 파일 끝까지 삼키지 않고 그 줄 끝에서 멈춘다.
///
/// <see cref="Strip(string)"/>은 문자열 리터럴도 같은 방식으로 덮는다 — 리터럴 안의
/// <c>--</c>나 <c>/*</c>를 주석으로 착각하지 않도록 리터럴을 통째로 건너뛰며 덮는다.
/// 리터럴 안을 그대로 두려면 <see cref="StripComments"/>를 쓴다.
/// </summary>
public static class SqlScrub
{
    /// <summary>
    /// Diagnostics are dropped here, so callers get only the blanked text.
    /// </summary>
    public static string Strip(string sql) => Strip(sql, out _);

    public static string Strip(string sql, out SqlScrubDiagnostics diagnostics)
    {
        diagnostics = new SqlScrubDiagnostics();
        // Null or empty input returns an empty string, and diagnostics keeps its default values
        // with zero counts.
        if (string.IsNullOrEmpty(sql)) return string.Empty;

        // 개수는 출력 길이가 못 말한다 — 지운 것을 공백으로 채우니 둘은 언제나 같다.
        diagnostics.BlockCommentOpenCount = CountOccurrences(sql, "/*");
        // Both counts scan the raw text, so markers inside literals or -- comments are counted
        // too.
        diagnostics.BlockCommentCloseCount = CountOccurrences(sql, "*/");
        var d = diagnostics;

        var sb = new StringBuilder(sql.Length);
        for (int i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                // 줄바꿈은 남겨 둔다. 글자 수도 줄 수도 그대로다.
                while (i < sql.Length && sql[i] != '\n') { sb.Append(' '); i++; }
                // The loop stops on '\n' without copying it, and the outer i++ steps past it. A
                // '\r' before it became a space, so the length still holds.
                if (i < sql.Length) sb.Append('\n');
            }
            else if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int stop = ScanBlockComment(sql, i, out bool closed);
                // Only the first unclosed comment is reported, and later ones don't move the line
                // number.
                if (!closed && !d.UnclosedBlockComment)
                {
                    d.UnclosedBlockComment = true;
                    d.UnclosedBlockCommentLine = LineOf(sql, i);
                }
                Blank(sb, sql, i, stop);
                // stop is exclusive and the for loop adds one. When the comment is unclosed, stop
                // is the newline, so the next line is scanned as SQL again.
                i = stop - 1;
            }
            else if (sql[i] == '\'')
            {
                // 리터럴 안의 --나 /*를 주석으로 착각하지 않도록 리터럴을 통째로 건너뛰며 덮는다.
                int stop = ScanQuoted(sql, i, out bool closed);
                if (!closed && !d.UnclosedQuote)
                {
                    d.UnclosedQuote = true;
                    d.UnclosedQuoteLine = LineOf(sql, i);
                }
                // The quote characters are blanked too. A closed literal may span lines and keeps
                // its newlines.
                Blank(sb, sql, i, stop);
                i = stop - 1;
            }
            else
            {
                sb.Append(sql[i]);
            }
        }
        return sb.ToString();
    }

    // 글자 수도 줄 수도 지우지 않는다 — 오프셋과 줄 번호가 그대로 유효하도록
    // 빈칸으로 덮되 줄바꿈만은 남긴다.
    static void Blank(StringBuilder sb, string sql, int from, int to)
    {
        for (int i = from; i < to; i++)
            sb.Append(sql[i] == '\n' ? '\n' : ' ');
    }

    // Oracle은 /* 를 중첩해서 해석하지 않아서, 첫 */까지가 주석이다.
    // 닫히지 않으면 파일 끝까지 삼키지 않고 그 줄에서 멈춘다.
    static int ScanBlockComment(string sql, int open, out bool closed)
    {
        int end = sql.IndexOf("*/", open + 2, StringComparison.Ordinal);
        closed = end >= 0;
        return closed ? end + 2 : UnclosedStop(sql, open);
    }

    // 만난 곳부터 닫히지 않은 것이다 — 그 뒤에 무엇이 있든 삼키지 않고 사는 줄에서 멈춘다.
    static int UnclosedStop(string sql, int from)
    {
        int nl = sql.IndexOf('\n', from);
        // Without a newline, the rest of the input is taken. Callers start on '/' or a quote,
        // never on '\n', so the result is always past from and the scan moves forward.
        return nl < 0 ? sql.Length : nl;
    }

    // 문자열 리터럴 하나 — 끝나면 뒤를 이어 다음 리터럴로 연결된다.
    // Oracle은 '…' 안의 ''가 홑따옴표 하나다.
    static int ScanQuoted(string sql, int quote, out bool closed)
    {
        // 대체 리터럴 q'[…]' — 안의 홑따옴표는 닫는 짝이 아니다.
        // 닫는 문자 바로 뒤의 '까지가 리터럴이다.
        if (quote > 0 && (sql[quote - 1] == 'q' || sql[quote - 1] == 'Q')
            && (quote - 2 < 0 || !IsIdentPart(sql[quote - 2])))
        {
            // A q' at the very end has no delimiter and falls through to the plain scan, which
            // reports it unclosed.
            if (quote + 1 < sql.Length)
            {
                // 여는 문자: [ { ( < 이면 각각 짝을 이루어 닫고, 나머지(공백 포함)는 자기 자신이 닫는다.
                char op = sql[quote + 1];
                char cl = op switch { '[' => ']', '{' => '}', '(' => ')', '<' => '>', _ => op };
                // The search starts after the delimiter, so in q'!a!' the opening ! can't close
                // it, and q'[it's]' ends just after ]'.
                int end = sql.IndexOf(cl + "'", quote + 2, StringComparison.Ordinal);
                closed = end >= 0;
                return closed ? end + 2 : UnclosedStop(sql, quote);
            }
        }
        // A doubled '' ends this scan at its first quote, and the second quote opens the next
        // scan, so 'it''s' is still blanked whole.
        int nl = sql.IndexOf('\'', quote + 1);
        closed = nl >= 0;
        return closed ? nl + 1 : UnclosedStop(sql, quote);
    }

    // q 앞이 식별자 글자면(예: seq'…') q'는 대체 리터럴의 시작이 아니다.
    static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';

    static int CountOccurrences(string s, string needle)
    {
        int n = 0, i = 0;
        // Matches don't overlap because i skips the whole needle. The needle must not be empty, or
        // i never advances.
        while ((i = s.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { n++; i += needle.Length; }
        return n;
    }

    // pos 앞의 줄바꿈 수 + 1.
    static int LineOf(string sql, int pos)
    {
        int line = 1;
        // Only '\n' counts, so \r\n endings still give the right line. A pos past the end counts
        // every line.
        for (int i = 0; i < pos && i < sql.Length; i++)
            if (sql[i] == '\n') line++;
        return line;
    }

    /// <summary>
    /// 주석만 공백으로 덮은 <paramref name="sql"/>의 사본 — 문자열 리터럴 안은 그대로 둔다.
    /// </summary>
    public static string StripComments(string sql)
    {
        if (string.IsNullOrEmpty(sql)) return string.Empty;

        var sb = new StringBuilder(sql.Length);
        for (int i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                // --만 지우고 그 줄의 줄바꿈은 남겨 둔다. 그 줄의 나머지 SQL은 보존.
                while (i < sql.Length && sql[i] != '\n') { sb.Append(' '); i++; }
                if (i < sql.Length) sb.Append('\n');
                continue;
            }

            if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                // /* */ — 여러 줄이어도 통째로 공백. 안의 줄바꿈도 살린다.
                int stop = ScanBlockComment(sql, i, out _);
                Blank(sb, sql, i, stop);
                i = stop - 1;
                continue;
            }

            if (sql[i] == '\'')
            {
                // 문자열 리터럴: 'ABC--DEF'의 --는 주석이 아니다. ' 안은 보존.
                sb.Append('\'');
                i++;
                // Literal text is copied unchanged. A '' pair ends one literal and starts the
                // next, so all of 'it''s' is kept.
                for (; i < sql.Length && sql[i] != '\''; i++) sb.Append(sql[i]);
                // The closing quote is written here and skipped by the loop's i++.
                if (i < sql.Length) sb.Append('\'');
                continue;
            }

            sb.Append(sql[i]);
        }
        return sb.ToString();
    }
}
