using System.Text;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// A small, lexer-ish SQL name resolver. Gathers the aliases declared in FROM/JOIN clauses
/// (including schema-qualified tables and subquery aliases) so a `alias.` prefix can be mapped
/// back to the real table/column. Comments and string literals are blanked out first so they
/// don't produce false aliases or confuse the scope parse.
/// </summary>
public static class SqlAliasResolver
{
    /// <summary>Aliases in declaration order (later declarations shadow earlier ones).</summary>
    public static Dictionary<string, string> ExtractAliases(string sql)
    {
        // Lookups ignore case, so E and e reach the same table.
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(sql)) return aliases;

        var tokens = Tokenize(StripNoise(sql));
        for (var i = 0; i < tokens.Count; i++)
        {
            var isFrom = tokens[i].Equals("FROM", StringComparison.OrdinalIgnoreCase);
            var isJoin = tokens[i].Equals("JOIN", StringComparison.OrdinalIgnoreCase);
            if (!isFrom && !isJoin) continue;

            var j = i + 1;
            while (true)
            {
                var name = ReadQualifiedName(tokens, ref j);
                if (name is null) break;

                // Optional: AS alias  |  alias
                if (j < tokens.Count && tokens[j].Equals("AS", StringComparison.OrdinalIgnoreCase)) j++;
                string? alias = null;
                // Stop words are rejected here so that FROM emp WHERE does not record WHERE as an
                // alias of emp.
                if (j < tokens.Count && IsIdentifier(tokens[j])
                                     && !StopWords.Contains(tokens[j]))
                {
                    alias = tokens[j];
                    j++;
                }

                if (alias is not null) aliases[alias] = name;
                // A table/view is addressable by its own unqualified name and by the
                // full qualified name the writer typed.
                var shortName = ShortName(name);
                // The short and full names are added only when absent, so an explicit alias
                // already declared under that spelling keeps its mapping. For FROM hr.emp e this
                // gives e, emp and hr.emp, all mapped to hr.emp.
                if (!aliases.ContainsKey(shortName)) aliases[shortName] = name;
                if (!aliases.ContainsKey(name)) aliases[name] = name;

                // Only FROM accepts a comma-separated list; JOIN/ON would swallow the rest.
                if (isFrom && j < tokens.Count && tokens[j] == ",") { j++; continue; }
                break;
            }
        }

        return aliases;
    }

    /// <summary>
    /// The identifier chain immediately before a dot — <c>emp.</c> gives <c>emp</c>,
    /// <c>hr.emp.</c> gives <c>hr.emp</c>.
    /// </summary>
    public static string ExtractQualifier(string text, int dotOffset)
    {
        // dotOffset is the index of the dot, so it must lie between 1 and text.Length.
        if (string.IsNullOrEmpty(text) || dotOffset <= 0 || dotOffset > text.Length) return string.Empty;

        var end = dotOffset;
        var start = end;
        while (start > 0 && IsNamePart(text[start - 1])) start--;

        var qualifier = text[start..end].Trim();
        // A doubled dot such as hr..emp gives no qualifier; otherwise leading or trailing dots
        // picked up by the scan are trimmed off.
        return qualifier.Contains("..") ? string.Empty : qualifier.Trim('.');
    }

    public static string? Resolve(string? qualifier, string sql)
    {
        if (string.IsNullOrWhiteSpace(qualifier)) return null;
        var q = qualifier.Trim();
        // An unknown qualifier is returned unchanged, so a bare table name typed before the dot
        // still resolves.
        return ExtractAliases(sql).TryGetValue(q, out var name) ? name : q;
    }

    public static string ShortName(string name)
    {
        var dot = name.LastIndexOf('.');
        // A trailing dot keeps the whole name: hr. stays hr..
        return dot < 0 || dot >= name.Length - 1 ? name : name[(dot + 1)..];
    }

    // ---- name predicates ----

    private static bool IsNamePart(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' or '#' or '.';

    private static bool IsIdentStart(char c) => char.IsLetter(c) || c is '_' or '$' or '#';

    private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' or '#';

    private static bool IsIdentifier(string token) => token.Length > 0 && IsIdentStart(token[0]);

    // ---- stripping and tokenizing ----

    /// <summary>
    /// Blanks out comments and string literals (replacing non-newline chars with spaces)
    /// so that clause parsing treats them as whitespace.
    /// </summary>
    private static string StripNoise(string sql)
    {
        var sb = new StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                for (; i < sql.Length && sql[i] != '\n'; i++) sb.Append(' ');
                // The newline itself is kept, so the blanked text keeps its line structure.
                if (i < sql.Length) sb.Append('\n');
            }
            else if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                for (; i < sql.Length && (sql[i] != '*' || i + 1 >= sql.Length || sql[i + 1] != '/'); i++)
                    sb.Append(sql[i] == '\n' ? '\n' : ' ');
                sb.Append("  ");
                // This steps onto the closing slash, and the outer loop's increment moves past it.
                i++;
            }
            else if (sql[i] == '\'')
            {
                sb.Append(' ');
                i++;
                // A doubled quote inside a literal closes and immediately reopens it, so 'it''s'
                // is still blanked completely.
                for (; i < sql.Length && sql[i] != '\''; i++) sb.Append(sql[i] == '\n' ? '\n' : ' ');
                sb.Append(' ');
            }
            else
            {
                sb.Append(sql[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splits into identifiers (quoted identifiers without their quotes) and the
    /// punctuation the clause parse cares about: <c>( ) , . ;</c>. Everything else is skipped.
    /// </summary>
    private static List<string> Tokenize(string sql)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '"')
            {
                var start = ++i;
                while (i < sql.Length && sql[i] != '"') i++;
                // An unterminated quoted identifier runs to the end of the text.
                tokens.Add(sql[start..Math.Min(i, sql.Length)]);
                i++;
            }
            else if (IsIdentStart(c))
            {
                var start = i;
                while (i < sql.Length && IsIdentPart(sql[i])) i++;
                tokens.Add(sql[start..i]);
            }
            else
            {
                // Operators and any other characters are dropped, so they never reach the clause
                // parse.
                if (c is '(' or ')' or ',' or '.' or ';') tokens.Add(c.ToString());
                i++;
            }
        }
        return tokens;
    }

    /// <summary>
    /// Reads <c>name</c> or <c>schema.name</c> (with quoted parts) starting at <paramref name="j"/>.
    /// Advances <paramref name="j"/> past it. Returns null when the token at j isn't a name.
    /// </summary>
    private static string? ReadQualifiedName(List<string> tokens, ref int j)
    {
        if (j >= tokens.Count || !IsIdentifier(tokens[j])) return null;

        var name = tokens[j];
        j++;
        // Only one dot is joined, so a.b.c reads as a.b. The leftover ". c" is not an identifier,
        // so it is not taken as an alias.
        if (j + 1 < tokens.Count && tokens[j] == "." && IsIdentifier(tokens[j + 1]))
        {
            name += "." + tokens[j + 1];
            j += 2;
        }
        return name;
    }

    /// <summary>
    /// Clause keywords and piping words: when the first bare identifier after a table name
    /// is one of these, it is NOT an alias (e.g. <c>FROM t JOIN ...</c>, <c>FROM (x) WHERE ...</c>).
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "ON", "USING", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "NATURAL", "JOIN",
        "GROUP", "ORDER", "HAVING", "UNION", "MINUS", "INTERSECT", "CONNECT", "START", "SET", "VALUES",
        "SELECT", "FROM", "WITH", "AND", "OR", "NOT", "PARTITION", "FETCH", "OFFSET", "FOR", "INTO",
        "AS", "BY", "LOOP", "END", "BEGIN", "WHEN", "THEN", "ELSE", "CASE", "EXISTS", "IN", "IS", "NULL",
        "DISTINCT", "ALL", "ASC", "DESC", "LIMIT", "ROWS", "ONLY", "SAMPLE", "PIVOT", "UNPIVOT",
    };
}
