using System.Text;

namespace MelraFen.Core.Services;

/// <summary>
/// Formateador estructural de SQL estilo SqlFormatter.com, propio y sin
/// dependencias. Sólo formatea SQL DML; los WITHIN GROUP quedan inline y
/// las subconsultas se indentan.
/// </summary>
public static class SqlPrettyFormatter
{
    // Palabras clave derivadas del diccionario canónico del editor: cada
    // entrada puede ser una palabra ("SELECT") o una frase multipalabra
    // ("GROUP BY"); aquí aplanamos todo a un único conjunto de palabras.
    private static readonly HashSet<string> KeywordWords = BuildKeywordWords();

    private static readonly HashSet<string> SpaceBeforeParen = new(StringComparer.OrdinalIgnoreCase)
    {
        "IN", "VALUES", "AND", "OR", "NOT", "ON", "WHERE", "HAVING", "BETWEEN",
        "EXISTS", "ALL", "ANY", "SOME", "SELECT", "FROM", "BY", "GROUP", "ORDER",
        "UNION", "MINUS", "INTERSECT", "WHEN", "THEN", "ELSE", "CASE", "INTO",
        "SET", "USING", "OVER", "PARTITION", "RETURNING", "CONNECT", "START",
        "WITH", "AS", "LIKE", "IS",
    };

    /// <summary>Cláusulas multipalabra (frase), más específicas primero.</summary>
    private static readonly (string[] Words, string Display, ClauseKind Kind)[] MultiWordClauses =
    {
        (new[] { "LEFT", "OUTER", "JOIN" }, "LEFT OUTER JOIN", ClauseKind.Join),
        (new[] { "RIGHT", "OUTER", "JOIN" }, "RIGHT OUTER JOIN", ClauseKind.Join),
        (new[] { "FULL", "OUTER", "JOIN" }, "FULL OUTER JOIN", ClauseKind.Join),
        (new[] { "LEFT", "JOIN" }, "LEFT JOIN", ClauseKind.Join),
        (new[] { "RIGHT", "JOIN" }, "RIGHT JOIN", ClauseKind.Join),
        (new[] { "INNER", "JOIN" }, "INNER JOIN", ClauseKind.Join),
        (new[] { "CROSS", "JOIN" }, "CROSS JOIN", ClauseKind.Join),
        (new[] { "FULL", "JOIN" }, "FULL JOIN", ClauseKind.Join),
        (new[] { "GROUP", "BY" }, "GROUP BY", ClauseKind.List),
        (new[] { "ORDER", "BY" }, "ORDER BY", ClauseKind.List),
        (new[] { "CONNECT", "BY" }, "CONNECT BY", ClauseKind.Inline),
        (new[] { "START", "WITH" }, "START WITH", ClauseKind.Inline),
        (new[] { "UNION", "ALL" }, "UNION ALL", ClauseKind.SetOp),
        (new[] { "INSERT", "INTO" }, "INSERT INTO", ClauseKind.Inline),
        (new[] { "DELETE", "FROM" }, "DELETE FROM", ClauseKind.Inline),
    };

    /// <summary>Cláusulas de una palabra; el resto de tokens quedan inline.</summary>
    private static readonly Dictionary<string, ClauseKind> SingleWordClauses =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SELECT"] = ClauseKind.List,
            ["FROM"] = ClauseKind.Inline,
            ["WHERE"] = ClauseKind.Cond,
            ["HAVING"] = ClauseKind.Cond,
            ["JOIN"] = ClauseKind.Join,
            ["SET"] = ClauseKind.List,
            ["VALUES"] = ClauseKind.List,
            ["RETURNING"] = ClauseKind.List,
            ["UPDATE"] = ClauseKind.Inline,
            ["MERGE"] = ClauseKind.Inline,
            ["UNION"] = ClauseKind.SetOp,
            ["MINUS"] = ClauseKind.SetOp,
            ["INTERSECT"] = ClauseKind.SetOp,
        };

    /// <summary>
    /// Formatea <paramref name="sql"/> con el formateador estructural propio.
    /// Las expresiones PL/SQL en bloque no se formatean; el llamador puede
    /// delegar en el motor de texto.
    /// </summary>
    public static SqlFormatOutcome Format(string sql, SqlFormatOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            // Null comes back as an empty string, so callers always get non-null text.
            return new SqlFormatOutcome(sql ?? string.Empty, false);
        }

        options ??= SqlFormatOptions.Default;

        try
        {
            IReadOnlyList<SqlToken> tokens = Tokenize(sql);

            // PL/SQL (bloques BEGIN/DECLARE, CREATE ... PROCEDURE/FUNCTION/
            // PACKAGE/TRIGGER): se deja tal cual para que el motor de texto o
            // el llamador lo trate.
            if (IsPlSqlBlock(tokens))
            {
                // The second value true tells the caller this text was left unformatted. The same
                // flag comes back from the catch below, but not for empty input or normal output.
                return new SqlFormatOutcome(sql, true);
            }

            List<List<SqlToken>> statements = SplitStatements(tokens);
            if (statements.Count == 0)
            {
                // Reached when the input holds only semicolons, for example ";;". The text is
                // returned untouched.
                return new SqlFormatOutcome(sql, false);
            }

            // A single statement keeps its semicolon only if the input ended with one. With two or
            // more statements, all of them get one.
            bool hadTrailingSemi = statements.Count > 1 || sql.TrimEnd().EndsWith(";");
            List<string> rendered = new(statements.Count);
            foreach (List<SqlToken> statement in statements)
            {
                rendered.Add(FormatStatement(statement, options));
            }

            string result;
            if (hadTrailingSemi)
            {
                // With a semicolon present, every statement gets its own ";" and statements are
                // split by a blank line. For example, "a;b" gives "a;\n\nb;" even though b had no
                // semicolon.
                result = string.Join("\n\n", rendered.Select((s, k) =>
                    s + (statements[k][^1].Kind == SqlTokenKind.LineComment ? "\n;" : ";")));
            }
            else
            {
                // This path runs only with exactly one statement and no trailing ";". Any extra
                // statements would have set hadTrailingSemi.
                result = rendered[0];
            }

            return new SqlFormatOutcome(result, false);
        }
        catch
        {
            // Cualquier defecto del formateador no debe romper al cliente.
            return new SqlFormatOutcome(sql, true);
        }
    }

    private static HashSet<string> BuildKeywordWords()
    {
        HashSet<string> words = new(StringComparer.OrdinalIgnoreCase);
        // Phrases are split into single words, so "GROUP BY" adds both GROUP and BY. Duplicates
        // collapse in the case-insensitive set.
        foreach (string entry in SqlFormatterService.EditorKeywords)
        {
            foreach (string word in entry.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                words.Add(word);
            }
        }

        return words;
    }

    /// <summary>
    /// Parte el SQL en lexemas. Nunca lanza; los caracteres desconocidos
    /// pasan como <see cref="SqlTokenKind.Punct"/> para no truncar el
    /// resto del script.
    /// </summary>
    public static IReadOnlyList<SqlToken> Tokenize(string sql)
    {
        List<SqlToken> tokens = new();
        if (string.IsNullOrEmpty(sql))
        {
            return tokens;
        }

        int i = 0;
        int n = sql.Length;

        while (i < n)
        {
            char c = sql[i];

            // Espacios en blanco se omiten.
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // Comentario de línea.
            if (c == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                int start = i;
                while (i < n && sql[i] != '\n')
                {
                    i++;
                }

                // A trailing "\r" from CRLF input is stripped so the comment text carries no stray
                // carriage return.
                tokens.Add(new SqlToken(SqlTokenKind.LineComment, sql[start..i].TrimEnd('\r')));
                continue;
            }

            // Comentario de bloque.
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int start = i;
                i += 2;
                while (i < n && !(sql[i] == '*' && i + 1 < n && sql[i + 1] == '/'))
                {
                    i++;
                }

                // An unterminated block comment or quoted identifier runs to the end of input.
                // Math.Min keeps the slice in range.
                i = Math.Min(n, i + 2);
                tokens.Add(new SqlToken(SqlTokenKind.BlockComment, sql[start..i]));
                continue;
            }

            // Literal entre comillas simples (admite las '' escapadas).
            if (c == '\'')
            {
                int start = i;
                i++;
                while (i < n)
                {
                    if (sql[i] == '\'')
                    {
                        // A doubled quote is an escaped quote inside the literal. An unterminated
                        // literal simply swallows the rest of the input.
                        if (i + 1 < n && sql[i + 1] == '\'')
                        {
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }

                tokens.Add(new SqlToken(SqlTokenKind.StringLiteral, sql[start..i]));
                continue;
            }

            // Identificador entre comillas dobles.
            if (c == '"')
            {
                int start = i;
                i++;
                while (i < n && sql[i] != '"')
                {
                    i++;
                }

                i = Math.Min(n, i + 1);
                tokens.Add(new SqlToken(SqlTokenKind.QuotedId, sql[start..i]));
                continue;
            }

            // Outer join Oracle (+) como un único punct.
            if (c == '(' && i + 2 < n && sql[i + 1] == '+' && sql[i + 2] == ')')
            {
                tokens.Add(new SqlToken(SqlTokenKind.Punct, "(+)"));
                i += 3;
                continue;
            }

            // Dos puntos: operador :: (cast), bind :name o dos puntos sueltos.
            if (c == ':')
            {
                if (i + 1 < n && sql[i + 1] == ':')
                {
                    tokens.Add(new SqlToken(SqlTokenKind.Punct, "::"));
                    i += 2;
                    continue;
                }

                // ":1" and ":name" become a single bind token, so no space is inserted after the
                // colon.
                if (i + 1 < n && (IsIdentStart(sql[i + 1]) || char.IsDigit(sql[i + 1])))
                {
                    int start = i;
                    i++;
                    while (i < n && IsIdentPart(sql[i]))
                    {
                        i++;
                    }

                    tokens.Add(new SqlToken(SqlTokenKind.Bind, sql[start..i]));
                    continue;
                }

                tokens.Add(new SqlToken(SqlTokenKind.Punct, ":"));
                i++;
                continue;
            }

            // Número (admite fracción y notación exponencial).
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                int start = i;
                i++;
                // Digits and dots are consumed greedily. For example, "1.2.3" becomes one number
                // token.
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.'))
                {
                    i++;
                }

                if (i < n && (sql[i] == 'e' || sql[i] == 'E'))
                {
                    i++;
                    if (i < n && (sql[i] == '+' || sql[i] == '-'))
                    {
                        i++;
                    }

                    while (i < n && char.IsDigit(sql[i]))
                    {
                        i++;
                    }
                }

                tokens.Add(new SqlToken(SqlTokenKind.Number, sql[start..i]));
                continue;
            }

            // Identificador / palabra clave (devuelto tal cual).
            if (IsIdentStart(c))
            {
                int start = i;
                while (i < n && IsIdentPart(sql[i]))
                {
                    i++;
                }

                tokens.Add(new SqlToken(SqlTokenKind.Word, sql[start..i]));
                continue;
            }

            // Signo de puntuación individual: paréntesis, coma, punto y coma,
            // asterisco, punto (no decimal), '+' y '-' sueltos.
            bool single = c is '(' or ')' or ',' or '.' or ';' or '*' or '+' or '-';
            // These characters come before the operator scan, so "+", "-" and "*" are always
            // single tokens and never merge into compound operators like "*=".
            if (single)
            {
                tokens.Add(new SqlToken(SqlTokenKind.Punct, c.ToString()));
                i++;
                continue;
            }

            // Operador compuesto.
            if (IsOperatorChar(c))
            {
                int start = i;
                while (i < n && IsOperatorChar(sql[i]))
                {
                    i++;
                }

                tokens.Add(new SqlToken(SqlTokenKind.Operator, sql[start..i]));
                continue;
            }

            // Cualquier otro carácter: se consume como signo suelto.
            tokens.Add(new SqlToken(SqlTokenKind.Punct, c.ToString()));
            i++;
        }

        return tokens;
    }

    private static bool IsIdentStart(char c) =>
        char.IsLetter(c) || c == '_' || c == '$' || c == '#';

    private static bool IsIdentPart(char c) =>
        char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';

    private static bool IsOperatorChar(char c) =>
        "=<>!+-*/%|&^~".IndexOf(c) >= 0;

    /// <summary>
    /// Parte el script por cada punto y coma y descarta los segmentos
    /// vacíos, para que entradas como <c>;;</c> no generen un ";" huérfano
    /// en la salida.
    /// </summary>
    private static List<List<SqlToken>> SplitStatements(IReadOnlyList<SqlToken> tokens)
    {
        List<List<SqlToken>> statements = new();
        List<SqlToken> current = new();

        // Un ";" cierra la sentencia (incluidos los anidados en subconsultas:
        // errores de usuario); los comentarios sólo se añaden a la sentencia
        // en curso.
        foreach (SqlToken token in tokens)
        {
            // Every ";" ends a statement, including one inside parentheses. A nested ";" closes
            // the statement, and the parens of the two halves are tracked separately.
            if (token.Kind == SqlTokenKind.Punct && token.Text == ";")
            {
                // Only completely empty segments are dropped. For example, "a;;b" yields two
                // statements, and a comment-only segment is kept.
                if (HasContent(current))
                {
                    statements.Add(current);
                }

                current = new List<SqlToken>();
                continue;
            }

            current.Add(token);
        }

        if (HasContent(current))
        {
            statements.Add(current);
        }

        return statements;
    }

    private static bool HasContent(List<SqlToken> tokens)
    {
        // Un segmento que sólo aporte un comentario debe sobrevivir; se
        // descarta sólo cuando está vacío por completo.
        return tokens.Count > 0;
    }

    private static bool IsPlSqlBlock(IReadOnlyList<SqlToken> tokens)
    {
        bool createSeen = false;
        foreach (SqlToken token in tokens)
        {
            if (token.Kind != SqlTokenKind.Word)
            {
                continue;
            }

            // BEGIN or DECLARE anywhere in the script, even inside a string-free comment-free
            // later statement, makes the whole script pass through unformatted.
            if (token.Text.Equals("BEGIN", StringComparison.OrdinalIgnoreCase) ||
                token.Text.Equals("DECLARE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (token.Text.Equals("CREATE", StringComparison.OrdinalIgnoreCase))
            {
                createSeen = true;
            }

            // PROCEDURE, FUNCTION, PACKAGE or TRIGGER counts only after a CREATE has been seen
            // somewhere earlier in the script, not necessarily right before it.
            if (createSeen)
            {
                if (token.Text.Equals("PROCEDURE", StringComparison.OrdinalIgnoreCase) ||
                    token.Text.Equals("FUNCTION", StringComparison.OrdinalIgnoreCase) ||
                    token.Text.Equals("PACKAGE", StringComparison.OrdinalIgnoreCase) ||
                    token.Text.Equals("TRIGGER", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Intenta reconocer una cláusula multipalabra o de una palabra que
    /// empiece en <paramref name="i"/>. Devuelve los tokens consumidos.
    /// </summary>
    private static bool TryMatchClause(
        IReadOnlyList<SqlToken> t,
        int i,
        out string display,
        out int consumed,
        out ClauseKind kind)
    {
        display = "";
        consumed = 0;
        kind = ClauseKind.None;

        if (i >= t.Count || t[i].Kind != SqlTokenKind.Word)
        {
            return false;
        }

        // Frases multipalabra (LEFT OUTER JOIN antes que LEFT JOIN, etc.).
        foreach ((string[] words, string text, ClauseKind clause) in MultiWordClauses)
        {
            if (i + words.Length > t.Count)
            {
                continue;
            }

            bool matched = true;
            for (int k = 0; k < words.Length; k++)
            {
                if (t[i + k].Kind != SqlTokenKind.Word ||
                    !t[i + k].Text.Equals(words[k], StringComparison.OrdinalIgnoreCase))
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
            {
                display = text;
                consumed = words.Length;
                kind = clause;
                return true;
            }
        }

        // Cláusula de una sola palabra.
        if (SingleWordClauses.TryGetValue(t[i].Text, out ClauseKind ck))
        {
            display = t[i].Text.ToUpperInvariant();
            consumed = 1;
            kind = ck;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reparte los tokens de una sentencia según el estilo formateador.
    /// </summary>
    private static string FormatStatement(IReadOnlyList<SqlToken> tokens, SqlFormatOptions opt)
    {
        if (tokens.Count == 0)
        {
            return string.Empty;
        }

        string unit = opt.Unit;
        List<string> lines = new();
        StringBuilder sb = new();
        bool lineHasContent = false;
        SqlToken? last = null;

        int depth = 0;
        Stack<ParenFrame> parens = new();
        ClauseKind current = ClauseKind.None;
        string lastBreakIndent = "";

        // En el estilo C las palabras-cláusula se alinean a la derecha como
        // un "río"; el ancho es el de la cláusula más larga de la sentencia.
        int riverWidth = opt.Style == SqlFormatStyle.C ? ComputeRiverWidth(tokens) : 0;

        // Profundidad inline = no-subconsultas abiertas. Cada nivel de
        // subconsulta aporta 1 de indentación, pero los paréntesis de una
        // función de agregado WITHIN GROUP (u otra llamada a función) no lo
        // hacen: su contenido debe ir en línea.
        int InlineParenDepth() => parens.Count - parens.Count(pf => pf.IsSubquery);

        void Flush()
        {
            // A line holding only indentation is dropped, so consecutive breaks never leave blank
            // lines.
            if (lineHasContent)
            {
                lines.Add(sb.ToString());
            }

            sb.Clear();
        }

        void BreakTo(string indent)
        {
            Flush();
            sb.Clear();
            sb.Append(indent);
            lineHasContent = false;
            // `last` is cleared so the first token on a new line gets no leading space beyond the
            // indent.
            last = null;
            lastBreakIndent = indent;
        }

        // Texto sin lexema: no añade espacio previo ni actualiza last.
        void AppendRaw(string text)
        {
            sb.Append(text);
            if (!string.IsNullOrWhiteSpace(text))
            {
                lineHasContent = true;
            }
        }

        void AppendToken(SqlToken tok)
        {
            string display = Display(tok, opt);
            if (lineHasContent && NeedSpaceBefore(last, tok))
            {
                sb.Append(' ');
            }

            sb.Append(display);
            if (display.Length > 0)
            {
                lineHasContent = true;
            }

            last = tok;
        }

        // Indentación de una palabra-cláusula: en river se completa hasta
        // que su último carácter quede alineado con el de la más larga.
        string ClauseIndent(string display)
        {
            string baseIndent = Repeat(unit, depth);
            if (opt.Style == SqlFormatStyle.C)
            {
                // Right-aligns the clause words. For example, with riverWidth 6 (SELECT), "FROM"
                // gets 2 spaces and "WHERE" gets 1. A wider header gets no padding.
                int pad = Math.Max(0, riverWidth - display.Length);
                return baseIndent + new string(' ', pad);
            }

            return baseIndent;
        }

        // Indentación de un campo/condición: un nivel más que la cláusula.
        string ItemIndent() => Repeat(unit, depth + 1);

        BreakTo(Repeat(unit, depth));

        int idx = 0;
        while (idx < tokens.Count)
        {
            SqlToken tok = tokens[idx];

            if (tok.Kind == SqlTokenKind.Word
                && (parens.Count == 0 || parens.Peek().IsSubquery)
                && TryMatchClause(tokens, idx, out string display, out int consumed, out ClauseKind kind))
            {
                string original = OriginalDisplay(tokens, idx, consumed);
                string hdr = CaseClause(display, original, opt);
                // The clause header goes in with AppendRaw, so it never gets a leading space and
                // `last` is not set by it. A clause therefore always starts its own line at
                // ClauseIndent.
                BreakTo(ClauseIndent(hdr));
                AppendRaw(hdr);
                // Terminar con el último lexema de la cláusula, no con el
                // separador: si el SELECT continúa en línea ("distinct a,b")
                // el separador extra ensanchaba el hueco entre la palabra y
                // su primer campo.
                last = new SqlToken(SqlTokenKind.Word, LastWord(display));

                current = kind;
                idx += consumed;

                if (kind == ClauseKind.List)
                {
                    // display is the canonical upper-case form, so this compare works whatever
                    // case the input used. Only one modifier word is pulled onto the SELECT line.
                    if (display == "SELECT" && idx < tokens.Count
                        && tokens[idx].Kind == SqlTokenKind.Word
                        && IsSelectModifier(tokens[idx].Text))
                    {
                        AppendToken(tokens[idx]);
                        idx++;
                    }

                    // Fuera del estilo C los campos de la lista empiezan en
                    // la línea siguiente; en el C el primer campo comparte
                    // línea con la cláusula (river alineado).
                    if (opt.Style != SqlFormatStyle.C)
                    {
                        // Styles A and B put the first field on its own line one level below the
                        // clause. The clause line then holds only the keyword, plus any
                        // DISTINCT/ALL/UNIQUE appended just above.
                        BreakTo(ItemIndent());
                    }
                }

                continue;
            }

            if (tok.Kind == SqlTokenKind.Punct && tok.Text == "(")
            {
                // The frame remembers the clause and depth from before the paren. The matching ")"
                // restores them, so a subquery's own SELECT/WHERE does not leak into the outer
                // list or condition handling.
                bool subquery = IsSubqueryOpen(tokens, idx);
                ParenFrame frame = new()
                {
                    IsSubquery = subquery,
                    SavedClause = current,
                    SavedDepth = depth,
                };

                parens.Push(frame);
                AppendToken(tok);

                if (subquery)
                {
                    depth++;
                }

                idx++;
                continue;
            }

            if (tok.Kind == SqlTokenKind.Punct && tok.Text == ")")
            {
                // An unmatched ")" with an empty stack is emitted in place, so unbalanced input
                // never throws here.
                if (parens.Count > 0)
                {
                    ParenFrame frame = parens.Pop();
                    if (frame.IsSubquery)
                    {
                        // Restoring from the frame, rather than decrementing, keeps depth correct
                        // even if the subquery left other frames unbalanced.
                        depth = frame.SavedDepth;
                        current = frame.SavedClause;

                        // The closing paren of a subquery goes on its own line at the outer depth.
                        // In style C it is padded like a one-character clause word to sit on the
                        // river.
                        BreakTo(ClauseIndent(")"));
                        AppendToken(tok);
                    }
                    else
                    {
                        AppendToken(tok);
                    }
                }
                else
                {
                    AppendToken(tok);
                }

                idx++;
                continue;
            }

            // Coma de una lista: se parte de forma estructural, también
            // dentro de subconsultas, pero no dentro de paréntesis de
            // función ni WITHIN GROUP.
            if (tok.Kind == SqlTokenKind.Punct && tok.Text == ","
                && current == ClauseKind.List && InlineParenDepth() == 0)
            {
                switch (opt.Style)
                {
                    case SqlFormatStyle.A:
                        AppendToken(tok);
                        BreakTo(ItemIndent());
                        break;

                    case SqlFormatStyle.B:
                        // Coma al inicio de la línea siguiente.
                        BreakTo(LeadingCommaIndent(unit, depth + 1));
                        AppendToken(tok);
                        break;

                    default:
                        // Simple: coma en línea, sin salto.
                        AppendToken(tok);
                        break;
                }

                idx++;
                continue;
            }

            // Style C keeps AND/OR inline. The other styles start each top-level AND/OR on a new
            // line one level below WHERE/HAVING. A BETWEEN x AND y also breaks here, because it is
            // not told apart.
            if (tok.Kind == SqlTokenKind.Word && current == ClauseKind.Cond
                && InlineParenDepth() == 0 && opt.Style != SqlFormatStyle.C
                && (tok.Text.Equals("AND", StringComparison.OrdinalIgnoreCase)
                    || tok.Text.Equals("OR", StringComparison.OrdinalIgnoreCase)))
            {
                BreakTo(ItemIndent());
                AppendToken(tok);
                idx++;
                continue;
            }

            if (tok.Kind == SqlTokenKind.LineComment)
            {
                AppendToken(tok);
                // Tras un comentario de línea siempre hay salto de línea
                // (capturaría lo que le siguiera).
                BreakTo(lastBreakIndent);
                idx++;
                continue;
            }

            AppendToken(tok);
            idx++;
        }

        Flush();

        // Recorta los espacios finales de cada línea.
        for (int k = 0; k < lines.Count; k++)
        {
            // Trailing spaces are trimmed. This matters because a leading-comma or river indent
            // can leave a line ending in padding.
            lines[k] = lines[k].TrimEnd();
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Ancho efectivo de la columna river: la cláusula más larga de la
    /// sentencia ("CONNECT BY", "FULL OUTER JOIN"…), incluidas las de
    /// subconsultas.
    /// </summary>
    private static int ComputeRiverWidth(IReadOnlyList<SqlToken> tokens)
    {
        int width = 0;
        int idx = 0;
        while (idx < tokens.Count)
        {
            SqlToken tok = tokens[idx];
            if (tok.Kind == SqlTokenKind.Word
                && TryMatchClause(tokens, idx, out string display, out int consumed, out _))
            {
                if (display.Length > width)
                {
                    width = display.Length;
                }

                idx += consumed;
            }
            else
            {
                idx++;
            }
        }

        return width;
    }

    private static bool IsSelectModifier(string w) =>
        w.Equals("DISTINCT", StringComparison.OrdinalIgnoreCase)
        || w.Equals("ALL", StringComparison.OrdinalIgnoreCase)
        || w.Equals("UNIQUE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Una apertura de paréntesis es subconsulta cuando el primer token no
    /// comentario dentro de ella es SELECT o WITH. Si no, son argumentos de
    /// función (o nivel inline de una lista) y no suben indentación.
    /// </summary>
    private static bool IsSubqueryOpen(IReadOnlyList<SqlToken> tokens, int openIndex)
    {
        for (int k = openIndex + 1; k < tokens.Count; k++)
        {
            SqlTokenKind kind = tokens[k].Kind;
            if (kind == SqlTokenKind.LineComment || kind == SqlTokenKind.BlockComment)
            {
                continue;
            }

            if (kind != SqlTokenKind.Word)
            {
                return false;
            }

            return tokens[k].Text.Equals("SELECT", StringComparison.OrdinalIgnoreCase)
                   || tokens[k].Text.Equals("WITH", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private static string Repeat(string unit, int times)
    {
        if (times <= 0)
        {
            return "";
        }

        StringBuilder sb = new(unit.Length * times);
        for (int k = 0; k < times; k++)
        {
            sb.Append(unit);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Indentación de una coma inicial (estilo B): la del campo menos dos
    /// caracteres, para que la coma y su espacio queden a la izquierda del
    /// campo.
    /// </summary>
    private static string LeadingCommaIndent(string unit, int level)
    {
        string full = Repeat(unit, level);
        // Two characters are removed so that ", " lines up with the field column. For example, a
        // four-space unit at level 1 gives two spaces before the comma. Units shorter than 2 give
        // no indent.
        return full.Length >= 2 ? full[..^2] : "";
    }

    /// <summary>
    /// Heurística de espacio entre dos tokens. No se distingue el +/- unario
    /// del binario: ambos llevan espacio.
    /// </summary>
    private static bool NeedSpaceBefore(SqlToken? prev, SqlToken cur)
    {
        if (prev is not SqlToken p)
        {
            return false;
        }

        if (cur.Kind == SqlTokenKind.Punct
            && cur.Text is "," or ";" or "." or ")")
        {
            return false;
        }

        // Nothing is inserted after "." or "(", so "a.b" and "f(x" stay tight.
        if (p.Kind == SqlTokenKind.Punct && p.Text is "." or "(")
        {
            return false;
        }

        if (cur.Kind == SqlTokenKind.Punct && cur.Text == "(")
        {
            // Tras una palabra el paréntesis va pegado (llamada a función),
            // salvo tras las palabras clave de SpaceBeforeParen.
            if (p.Kind == SqlTokenKind.Word)
            {
                // A paren after a keyword in SpaceBeforeParen gets a space ("IN ("). After any
                // other word it stays attached as a call ("NVL(").
                return SpaceBeforeParen.Contains(p.Text);
            }

            // Tras un identificador entrecomillado, pegado.
            if (p.Kind == SqlTokenKind.QuotedId)
            {
                return false;
            }

            // ")(" stays tight. After an operator, number or literal, "(" gets a space.
            if (p.Kind == SqlTokenKind.Punct && p.Text == ")")
            {
                return false;
            }

            return true;
        }

        return true;
    }

    /// <summary>
    /// Capitaliza las palabras clave listadas en KeywordWords según el
    /// ajuste KeywordCase; el resto de tokens conserva su lexema original.
    /// </summary>
    private static string Display(SqlToken tok, SqlFormatOptions opt)
    {
        // Only bare words listed in the editor keyword set change case. Identifiers, quoted names,
        // literals and binds always keep their text as written.
        if (tok.Kind != SqlTokenKind.Word || !KeywordWords.Contains(tok.Text))
        {
            return tok.Text;
        }

        return opt.KeywordCase switch
        {
            SqlKeywordCase.Upper => tok.Text.ToUpperInvariant(),
            SqlKeywordCase.Lower => tok.Text.ToLowerInvariant(),
            _ => tok.Text,
        };
    }

    /// <summary>
    /// Presentación de una cláusula según KeywordCase: en
    /// mayúscula/minúscula siempre forma canónica (independiente del
    /// lexema de entrada); en Preservar, los lexemas tal cual los escribió
    /// el usuario, unidos por un espacio.
    /// </summary>
    private static string CaseClause(string canonicalUpper, string original, SqlFormatOptions opt) =>
        opt.KeywordCase switch
        {
            SqlKeywordCase.Upper => canonicalUpper,
            SqlKeywordCase.Lower => canonicalUpper.ToLowerInvariant(),
            _ => original,
        };

    /// <summary>Lexemas tal cual aparecen en la entrada, unidos por un espacio.</summary>
    private static string OriginalDisplay(IReadOnlyList<SqlToken> tokens, int start, int count)
    {
        string[] slice = new string[count];
        for (int k = 0; k < count; k++)
        {
            slice[k] = tokens[start + k].Text;
        }

        return string.Join(" ", slice);
    }

    /// <summary>
    /// Último lexema de la forma display ("LEFT OUTER JOIN" → "JOIN"), que es
    /// con quien termina la línea de la cláusula.
    /// </summary>
    private static string LastWord(string display)
    {
        int sp = display.LastIndexOf(' ');
        return sp < 0 ? display : display[(sp + 1)..];
    }

    private sealed class ParenFrame
    {
        public bool IsSubquery;
        public ClauseKind SavedClause;
        public int SavedDepth;
    }

    private enum ClauseKind
    {
        None,
        /// <summary>Lista de campos; en estilo C el primero comparte línea con la palabra.</summary>
        List,
        /// <summary>Parte en AND/OR de primer nivel (WHERE/HAVING).</summary>
        Cond,
        /// <summary>Permanece en línea (FROM/CONNECT BY/UPDATE/MERGE/INSERT INTO).</summary>
        Inline,
        /// <summary>Join: la palabra-join inicia línea y su contenido sigue en ella.</summary>
        Join,
        /// <summary>
        /// Set operators only start a new line at clause indent. No list or condition rule applies
        /// after them.
        /// </summary>
        SetOp,
    }
}
