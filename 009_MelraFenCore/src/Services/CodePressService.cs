using System.Text;
using System.Text.RegularExpressions;

namespace MelraFen.Core.Services;

public class CodePressService : ICodePressService
{
    // --- 압축 (CodePress) -----------------------------------------------------
    // 파서가 아니라 '토큰 단위' 스캐너다.
    // 원본의 공백·줄바꿈·탭·들여쓰기·-- 주석·블록 주석(*+ 힌트 제외)을 단 한 칸으로 접고,
    // 문자열('…') · 따옴표 식별자("…") · 대체 인용(q'[…]') 는 바이트 하나도 건드리지 않는다.
    // AND a='x'  ←  연산자 양쪽 공백은 의미를 바꾸지 않으므로 제거되지만 'x' 는 그대로 남는다.

    public CodePressResult Compress(string sql)
    {
        // Null becomes an empty string. Blank input is returned as is, with all counts zero.
        if (string.IsNullOrWhiteSpace(sql))
            return new CodePressResult(sql ?? "", 0, 0, 0);

        var original = sql.Length;
        var output = new StringBuilder(sql.Length);
        var code = new StringBuilder(sql.Length);   // 아직 접히지 않은 '코드' 구간

        void FlushCode()
        {
            if (code.Length == 0) return;
            output.Append(CompressCode(code.ToString()));
            code.Clear();
        }
        void Keep(int start, int length)
        {
            FlushCode();
            output.Append(sql, start, length);
        }

        int i = 0;
        while (i < sql.Length)
        {
            var ch = sql[i];

            // 최적화기 힌트 /*+ … */ — 제거하면 실행계획이 달라지므로 그대로 둔다
            if (ch == '/' && i + 2 < sql.Length && sql[i + 1] == '*' && sql[i + 2] == '+')
            {
                // This test must come before the plain block-comment test, which would otherwise
                // take hints as ordinary comments.
                int end = EndOfBlockComment(sql, i);
                Keep(i, end - i);
                i = end;
                continue;
            }
            // 일반 블록 주석 — 칸 하나로 바꾼다
            if (ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                i = EndOfBlockComment(sql, i);
                code.Append(' ');
                continue;
            }
            // 한 줄 주석 — 버린다 (줄바꿈은 앞 문자가 처리한다)
            if (ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n' && sql[i] != '\r') i++;
                continue;
            }
            // 대체 인용 q'[ … ]' — 안쪽에 따옴표가 마음대로 들어 있으니 구분자까지 한 번에 통과시킨다
            if ((ch == 'q' || ch == 'Q') && i + 2 < sql.Length && sql[i + 1] == '\''
                && !IsIdentifierChar(i > 0 ? sql[i - 1] : ' '))
            {
                // The previous-character check keeps a q that ends an identifier from being read
                // as the start of an alternative quote.
                int end = EndOfAlternativeQuote(sql, i);
                Keep(i, end - i);
                i = end;
                continue;
            }
            // 문자열 리터럴 · 따옴표 식별자 — 쌍따옴표('') 도 그대로 통과시킨다
            if (ch == '\'' || ch == '"')
            {
                int end = EndOfDelimited(sql, i, ch);
                Keep(i, end - i);
                i = end;
                continue;
            }
            code.Append(ch);
            i++;
        }
        FlushCode();

        // Trimming drops the spaces left by comments at either end.
        var compressed = output.ToString().Trim();
        // Literals and hints count toward the compressed length. For example, 200 characters
        // pressed to 150 gives 25.
        var ratio = original > 0 ? (1 - (double)compressed.Length / original) * 100 : 0;
        return new CodePressResult(compressed, original, compressed.Length, ratio);
    }

    private static string CompressCode(string code)
    {
        // 줄바꿈 포함 모든 공백 런 → 칸 하나
        var s = WhitespaceRun.Replace(code, " ");
        // 연산자·괄호·구두점 양쪽 공백 제거  ( ,(3) → ,(3) / DECODE(a , 'x') → DECODE(a,'x') )
        s = AroundOperators.Replace(s, "$1");
        return DoubleSpaces.Replace(s, " ");
    }

    private static int EndOfBlockComment(string sql, int start)
    {
        int e = sql.IndexOf("*/", start + 2, StringComparison.Ordinal);
        // An unterminated comment runs to the end of the input. Unterminated literals and
        // alternative quotes do the same below.
        return e < 0 ? sql.Length : e + 2;
    }

    private static int EndOfDelimited(string sql, int start, char delimiter)
    {
        for (int i = start + 1; i < sql.Length; i++)
        {
            if (sql[i] == delimiter)
            {
                // 연속된 구분 문자는 '이스케이프' 다 — 'a''b' 의 '' 와 TO_CHAR('A')||" 의 "" 모두
                if (i + 1 < sql.Length && sql[i + 1] == delimiter) { i++; continue; }
                return i + 1;
            }
        }
        return sql.Length;
    }

    private static int EndOfAlternativeQuote(string sql, int start)
    {
        // q'#text#'   q'[text]'   q'{text}'   q'(text)'   q'<text>'
        char open = sql[start + 2];
        // Compress only calls this when start+2 is in range. Any opener without a pair closes with
        // itself.
        char delim = open switch { '[' => ']', '{' => '}', '(' => ')', '<' => '>', _ => open };
        // The loop stops one short of the end so that sql[i + 1] stays in range.
        for (int i = start + 3; i < sql.Length - 1; i++)
            if (sql[i] == delim && sql[i + 1] == '\'') return i + 2;
        return sql.Length;
    }

    private static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_' || ch == '$' || ch == '#';

    // --- 푸는 쪽 --------------------------------------------------------------
    // 압축본은 한 줄이라 줄번호가 전부 '1행' 을 가리킨다.
    // 공백 런을 칸 하나로 접은 뒤 주요 키워드 앞에 줄바꿈을 넣고 키워드 뒤 공백을 정리한다.

    public string Beautify(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return sql ?? "";
        // Keywords match only with whitespace on both sides, so one at the very start or right
        // after a parenthesis stays on its line. Matched keywords are written in upper case from
        // this list.
        var output = new StringBuilder(sql.Length);
        int i = 0, codeStart = 0;
        while (i < sql.Length)
        {
            var ch = sql[i];
            int end;
            if ((ch == 'q' || ch == 'Q') && i + 2 < sql.Length && sql[i + 1] == '\''
                && !IsIdentifierChar(i > 0 ? sql[i - 1] : ' '))
                end = EndOfAlternativeQuote(sql, i);
            else if (ch == '\'' || ch == '"')
                end = EndOfDelimited(sql, i, ch);
            else { i++; continue; }
            output.Append(BeautifyCode(sql.Substring(codeStart, i - codeStart)));
            output.Append(sql, i, end - i);
            i = codeStart = end;
        }
        output.Append(BeautifyCode(sql.Substring(codeStart)));
        return output.ToString().Trim();
    }

    private static string BeautifyCode(string code)
    {
        var s = Regex.Replace(code, @"[\r\n\t ]+", " ");
        foreach (var kw in new[] { "SELECT", "FROM", "WHERE", "AND", "OR", "ORDER BY", "GROUP BY",
                                   "HAVING", "JOIN", "LEFT JOIN", "INNER JOIN", "INSERT", "UPDATE",
                                   "DELETE", "SET", "VALUES" })
        {
            s = Regex.Replace(s, $@"\s+{kw}\s+",
                              m => "\n" + kw + " ", RegexOptions.IgnoreCase);
        }
        return s;
    }

    private static readonly Regex WhitespaceRun    = new(@"[\r\n\t ]+",            RegexOptions.Compiled);
    private static readonly Regex AroundOperators  = new(@"\s*([,;=<>!+\-*/()])\s*", RegexOptions.Compiled);
    private static readonly Regex DoubleSpaces     = new(@"\s{2,}",                RegexOptions.Compiled);
}
