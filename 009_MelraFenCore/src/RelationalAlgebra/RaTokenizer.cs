/*
 * Breaks SQL text into tokens that each record their start offset and length in the source.
 * BlankComments can run first: it replaces comment text with spaces but keeps newlines and the
 * total length, so token offsets from the blanked text still point into the original. Tokenize
 * recognises string literals, double-quoted names, numbers, words and one- or two-character
 * symbols. CanonicalKey joins tokens into an upper-cased key that leaves literal and quoted-name
 * text exactly as written.
 */
using System.Text;
using MelraFen.Core.RelationalAlgebra;
namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// SQL 토큰 하나. 원문에서의 위치(Start, Length)를 함께 가져요.
/// </summary>
public readonly struct RaToken
{
    public RaToken(RaTokenKind kind, string text, int start, int length)
    {
        Kind = kind;
        Text = text;
        Start = start;
        Length = length;
    }

    public RaTokenKind Kind { get; }
    public string Text { get; }
    public int Start { get; }
    public int Length { get; }

    /// <summary>
    /// Exclusive end: the offset just past the token.
    /// </summary>
    public int End => Start + Length;
    /// <summary>
    /// Only Word tokens match, compared without regard to case, so a string literal with the same
    /// text never does.
    /// </summary>
    public bool Is(string word) => Kind == RaTokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsSymbol(string s) => Kind == RaTokenKind.Symbol && Text == s;
    public override string ToString() => Text;
}

public static class RaTokenizer
{
    /// <summary>
    /// 주석은 문자 수를 그대로 지키며 공백으로 지워요. 줄 번호·오프셋은 원본과 어긋나지 않아요.
    /// </summary>
    public static string BlankComments(string sql)
    {
        var sb = new StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            // A line comment blanks each character up to the newline and keeps the newline; for
            // example "a --x\nb" becomes "a    \nb", the same length.
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') { sb.Append(' '); i++; }
                if (i < sql.Length) sb.Append('\n');
                continue;
            }
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                while (i < sql.Length && !(sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/'))
                {
                    sb.Append(sql[i] == '\n' ? '\n' : ' '); i++;
                }
                if (i < sql.Length) { sb.Append("  "); i++; }
                continue;
            }
            if (c == '\'')
            {
                sb.Append(c); i++;
                while (i < sql.Length)
                {
                    sb.Append(sql[i]);
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append(sql[i + 1]); i += 2; continue; }
                        i++; break;
                    }
                    i++;
                }
                i--;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static List<RaToken> Tokenize(string sql)
    {
        var list = new List<RaToken>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // A literal keeps its quotes and any doubled quotes in its text; an unclosed one runs
            // to the end of the input.
            if (c == '\'')
            {
                var start = i; i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { i += 2; continue; }
                        i++; break;
                    }
                    i++;
                }
                list.Add(new RaToken(RaTokenKind.String, sql.Substring(start, i - start), start, i - start));
                continue;
            }
            if (c == '"')
            {
                var start = i; i++;
                while (i < sql.Length && sql[i] != '"') i++;
                // The closing quote is included when present; otherwise the name runs to the end.
                if (i < sql.Length) i++;
                list.Add(new RaToken(RaTokenKind.QuotedName, sql.Substring(start, i - start), start, i - start));
                continue;
            }
            // A number starts with a digit and then takes digits and dots; a leading dot is read
            // as a separate symbol.
            if (char.IsDigit(c))
            {
                var start = i;
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                // 지수 표기도 숫자 한 토큰으로 읽어요.
                if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E'))
                {
                    // The exponent is kept only if digits follow the optional sign; for example
                    // 2E+5 is one token, while in 3e+x the scan resets and 3 stands alone.
                    var save = i;
                    i++;
                    if (i < sql.Length && (sql[i] == '+' || sql[i] == '-')) i++;
                    if (i < sql.Length && char.IsDigit(sql[i]))
                    {
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }
                    else i = save;
                }
                list.Add(new RaToken(RaTokenKind.Number, sql.Substring(start, i - start), start, i - start));
                continue;
            }
            // 한글도 글자예요.
            if (IsIdentStart(c))
            {
                var start = i;
                // ':' may start a word but not continue one, so it is consumed here; :id becomes a
                // single Word token.
                if (!IsIdentPart(c)) i++;
                while (i < sql.Length && IsIdentPart(sql[i])) i++;
                list.Add(new RaToken(RaTokenKind.Word, sql.Substring(start, i - start), start, i - start));
                continue;
            }
            // Two-character operators are tried before falling back to a one-character symbol.
            if (i + 1 < sql.Length)
            {
                var two = sql.Substring(i, 2);
                if (Array.IndexOf(TwoCharOps, two) >= 0)
                {
                    list.Add(new RaToken(RaTokenKind.Symbol, two, i, 2));
                    i += 2;
                    continue;
                }
            }
            list.Add(new RaToken(RaTokenKind.Symbol, c.ToString(), i, 1));
            i++;
        }
        return list;
    }

    private static readonly string[] TwoCharOps =
        { "<>", "!=", "<=", ">=", "||", "^=", "**", "=>", ":=" };

    public static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_' || c == '$' || c == '#' || c == ':';
    public static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';

    /// <summary>
    /// For example, the tokens select, 'Ab' and x give SELECT 'Ab' X.
    /// </summary>
    public static string CanonicalKey(IEnumerable<RaToken> tokens) =>
        string.Join(" ", tokens.Select(t =>
            t.Kind is RaTokenKind.String or RaTokenKind.QuotedName ? t.Text : t.Text.ToUpperInvariant()));
}
