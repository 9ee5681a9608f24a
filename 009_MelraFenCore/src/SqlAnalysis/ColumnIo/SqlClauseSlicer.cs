/*
 * Cuts a tokenized SQL query into clause ranges without building a syntax tree. Every search
 * counts parentheses and acts only at depth zero, so nested subqueries and function calls are
 * stepped over. SplitSetOperations divides a query at set operators, and SliceSelect finds the
 * select list, INTO target, FROM and trailing clauses of each part. ParseFrom turns a FROM range
 * into table references and join conditions, recursing into parenthesized joins and recording
 * subqueries by token range with their alias. ReadQualifiedName, ReadAlias and NameOf normalize
 * names: unquoted words are upper-cased, and quoted names keep their case with double quotes
 * trimmed.
 */
using System;
using System.Collections.Generic;
using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.Core.SqlAnalysis.ColumnIo;

public static class SqlClauseSlicer
{
    /// <summary>
    /// Words that end a table reference instead of naming an alias. When the word after a table is
    /// one of these, ReadAlias returns an empty alias, so in FROM EMP WHERE the table EMP gets no
    /// alias.
    /// </summary>
    public static readonly HashSet<string> AliasStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE","ON","USING","INNER","LEFT","RIGHT","FULL","OUTER","CROSS","NATURAL","JOIN","GROUP","ORDER","HAVING",
        "UNION","MINUS","INTERSECT","CONNECT","START","SET","VALUES","SELECT","FROM","WITH","AND","OR","NOT","PARTITION",
        "FETCH","OFFSET","FOR","INTO","AS","BY","LOOP","END","BEGIN","WHEN","THEN","ELSE","CASE","EXISTS","IN","IS",
        "NULL","DISTINCT","ALL","ASC","DESC","LIMIT","ROWS","ONLY","SAMPLE","PIVOT","UNPIVOT","RETURNING","MERGE",
        "MATCHED","UPDATE","INSERT","DELETE","BULK","COLLECT","MODEL"
    };

    /// <summary>
    /// Top-level words that can end the FROM clause in SliceSelect. ORDER, GROUP and CONNECT count
    /// only when followed by BY, START only before WITH, and FOR only before UPDATE.
    /// </summary>
    private static readonly HashSet<string> SelectClauseHeads = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE","GROUP","HAVING","ORDER","CONNECT","START","UNION","MINUS","INTERSECT","MODEL","FETCH","OFFSET","FOR","RETURNING"
    };

    /// <summary>
    /// Returns the index of the parenthesis that closes the one at open. It returns -1 if open is
    /// not a ( or if no match occurs before limit. The opening token itself raises depth to one, so
    /// for the tokens ( a ( b ) ) starting at 0, depth goes 1, 2, 1, 0 and the result is 5.
    /// </summary>
    public static int MatchParen(IReadOnlyList<RaToken> t, int open, int limit)
    {
        if (open < 0 || open >= t.Count || !t[open].IsSymbol("(")) return -1;
        int depth = 0;
        for (int i = open; i < limit && i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) depth++;
            else if (t[i].IsSymbol(")"))
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the first depth-zero token in the range that matches any of the words, or -1. An
    /// unmatched ) drives depth negative, and tokens are then skipped until a later ( brings depth
    /// back to zero.
    /// </summary>
    public static int FindTopLevelWord(IReadOnlyList<RaToken> t, TokenRange r, params string[] words)
    {
        int depth = 0;
        for (int i = r.Start; i < r.End && i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) { depth++; continue; }
            if (t[i].IsSymbol(")")) { depth--; continue; }
            if (depth != 0) continue;
            foreach (var w in words) if (t[i].Is(w)) return i;
        }
        return -1;
    }

    public static int FindTopLevelSymbol(IReadOnlyList<RaToken> t, TokenRange r, string symbol)
    {
        int depth = 0;
        for (int i = r.Start; i < r.End && i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) { depth++; continue; }
            if (t[i].IsSymbol(")")) { depth--; continue; }
            if (depth != 0) continue;
            if (t[i].IsSymbol(symbol)) return i;
        }
        return -1;
    }

    /// <summary>
    /// The operator token and any following ALL are excluded from both neighbouring parts. Empty
    /// segments, such as the gap between two consecutive operators, are dropped, and if nothing
    /// remains the whole range is returned as one part. For SELECT a FROM x UNION ALL SELECT b FROM
    /// y, the parts are the four tokens before UNION and the four after ALL.
    /// </summary>
    public static List<TokenRange> SplitSetOperations(IReadOnlyList<RaToken> t, TokenRange r)
    {
        var parts = new List<TokenRange>();
        int start = r.Start;
        int depth = 0;
        for (int i = r.Start; i < r.End && i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) { depth++; continue; }
            if (t[i].IsSymbol(")")) { depth--; continue; }
            if (depth != 0) continue;
            if (!(t[i].Is("UNION") || t[i].Is("MINUS") || t[i].Is("INTERSECT") || t[i].Is("EXCEPT"))) continue;
            if (i > start) parts.Add(new TokenRange(start, i));
            int next = i + 1; if (next < r.End && t[next].Is("ALL")) next++;
            start = next;
        }
        if (start < r.End) parts.Add(new TokenRange(start, r.End));
        if (parts.Count == 0) parts.Add(r);
        return parts;
    }

    public static SqlSelectBlock? SliceSelect(IReadOnlyList<RaToken> t, TokenRange r)
    {
        int i = r.Start;
        while (i < r.End && t[i].IsSymbol("(")) i++;
        if (i >= r.End || !t[i].Is("SELECT")) return null;

        var block = new SqlSelectBlock();
        i++;
        while (i < r.End && (t[i].Is("DISTINCT") || t[i].Is("ALL") || t[i].Is("UNIQUE"))) i++;
        int fromIdx = FindTopLevelWord(t, new TokenRange(i, r.End), "FROM");
        int selectEnd = fromIdx >= 0 ? fromIdx : r.End;
        // INTO and BULK are searched only before FROM. When both appear, the earlier one starts
        // the Into range, so with BULK COLLECT INTO the range begins at BULK and includes COLLECT
        // and INTO.
        int intoIdx = FindTopLevelWord(t, new TokenRange(i, selectEnd), "INTO");
        int bulk = FindTopLevelWord(t, new TokenRange(i, selectEnd), "BULK");
        int intoStart = intoIdx >= 0 ? intoIdx : -1;
        if (bulk >= 0 && (intoStart < 0 || bulk < intoStart)) intoStart = bulk;
        if (intoStart >= 0) { block.SelectList = new TokenRange(i, intoStart); block.Into = new TokenRange(intoStart, selectEnd); }
        else block.SelectList = new TokenRange(i, selectEnd);

        // Without a top-level FROM, only SelectList and possibly Into are set.
        if (fromIdx < 0) return block;
        int j = fromIdx + 1;
        var stops = new List<(int Index, string Kind)>();
        int d = 0;
        for (int k = j; k < r.End && k < t.Count; k++)
        {
            if (t[k].IsSymbol("(")) { d++; continue; }
            if (t[k].IsSymbol(")")) { d--; continue; }
            if (d != 0) continue;
            // Only word tokens can head a clause, so quoted names are ignored even when their text
            // matches.
            if (t[k].Kind != RaTokenKind.Word) continue;
            var upper = t[k].Text.ToUpperInvariant();
            if (!SelectClauseHeads.Contains(upper)) continue;
            if (upper == "ORDER" || upper == "GROUP" || upper == "CONNECT") { if (k + 1 >= r.End || !t[k+1].Is("BY")) continue; }
            if (upper == "START") { if (k + 1 >= r.End || !t[k+1].Is("WITH")) continue; }
            if (upper == "FOR") { if (k + 1 >= r.End || !t[k+1].Is("UPDATE")) continue; }
            stops.Add((k, upper));
        }

        // FROM runs to the first clause head, or to the end of the range when no head is found.
        int endOfFrom = stops.Count > 0 ? stops[0].Index : r.End;
        block.From = new TokenRange(j, endOfFrom);

        // Each clause runs up to the next head. Two-word heads skip both words with idx + 2. Heads
        // such as UNION, FETCH or FOR only end the preceding clause and get no range of their own.
        // A repeated head overwrites the earlier range.
        for (int s = 0; s < stops.Count; s++)
        {
            (int idx, string kind) = stops[s];
            int nextIdx = s + 1 < stops.Count ? stops[s + 1].Index : r.End;
            switch (kind)
            {
                case "WHERE": block.Where = new TokenRange(idx + 1, nextIdx); break;
                case "GROUP": block.GroupBy = new TokenRange(idx + 2, nextIdx); break;
                case "HAVING": block.Having = new TokenRange(idx + 1, nextIdx); break;
                case "ORDER": block.OrderBy = new TokenRange(idx + 2, nextIdx); break;
                case "CONNECT": block.ConnectBy = new TokenRange(idx + 2, nextIdx); break;
                case "START": block.StartWith = new TokenRange(idx + 2, nextIdx); break;
            }
        }
        return block;
    }

    /// <summary>
    /// Walks the FROM range token by token, skipping join keywords and commas, and each branch
    /// advances i past what it consumed. The result is marked Broken after 4000 iterations, and
    /// also when a parenthesis has no match.
    /// </summary>
    public static SqlFromClause ParseFrom(IReadOnlyList<RaToken> t, TokenRange r)
    {
        var frm = new SqlFromClause();
        int i = r.Start;
        int loop = 0;
        while (i < r.End && i < t.Count)
        {
            if (loop++ > 4000) { frm.Broken = true; break; }
            var tok = t[i];
            if (tok.Kind == RaTokenKind.Word && (tok.Is("INNER") || tok.Is("LEFT") || tok.Is("RIGHT") || tok.Is("FULL") || tok.Is("CROSS") || tok.Is("NATURAL") || tok.Is("OUTER") || tok.Is("JOIN") || tok.Is("LATERAL"))) { i++; continue; }
            if (tok.IsSymbol(",")) { i++; continue; }
            if (tok.Is("ON"))
            {
                // The ON condition extends to the next depth-zero comma or join keyword, so it may
                // contain parenthesized subexpressions.
                int nextOn = NextFromBreak(t, i + 1, r.End);
                frm.JoinConditions.Add(new TokenRange(i + 1, nextOn));
                i = nextOn;
                continue;
            }
            if (tok.Is("USING"))
            {
                int peekU = i + 1;
                // USING (cols) records the column list as a join condition, while a USING not
                // followed by ( is skipped as a single token.
                if (peekU < r.End && t[peekU].IsSymbol("("))
                {
                    int close = MatchParen(t, peekU, r.End);
                    if (close < 0) { frm.Broken = true; break; }
                    frm.JoinConditions.Add(new TokenRange(peekU + 1, close));
                    i = close + 1;
                    continue;
                }
                i++;
                continue;
            }
            if (tok.IsSymbol("("))
            {
                int close = MatchParen(t, i, r.End);
                if (close < 0) { frm.Broken = true; break; }
                int inner = i + 1;
                // A parenthesis that starts with SELECT, WITH or another ( is taken as a subquery.
                // Only its inner range and alias are kept, and its tables are not parsed here. Any
                // other parenthesis is a nested join whose tables and conditions are merged into
                // this clause.
                if (inner < close && (t[inner].Is("SELECT") || t[inner].Is("WITH") || t[inner].IsSymbol("(")))
                {
                    int k = close + 1;
                    var alias = ReadAlias(t, ref k, r.End);
                    frm.Tables.Add(new SqlTableRef { Alias = alias, Subquery = new TokenRange(inner, close) });
                    i = k;
                    continue;
                }
                var sub = ParseFrom(t, new TokenRange(inner, close));
                frm.Tables.AddRange(sub.Tables);
                frm.JoinConditions.AddRange(sub.JoinConditions);
                if (sub.Broken) frm.Broken = true;
                i = close + 1;
                continue;
            }
            if (tok.Kind == RaTokenKind.Word || tok.Kind == RaTokenKind.QuotedName)
            {
                int firstIsIdent = i + 1;
                // A name followed by ( is treated as a call. The name, its argument list and any
                // alias are skipped, and no table reference is added.
                if (firstIsIdent < r.End && t[firstIsIdent].IsSymbol("("))
                {
                    int close = MatchParen(t, firstIsIdent, r.End);
                    if (close < 0) { frm.Broken = true; break; }
                    int afterClose = close + 1;
                    ReadAlias(t, ref afterClose, r.End);
                    i = afterClose;
                    continue;
                }
                int k2 = i;
                var (own, name) = ReadQualifiedName(t, ref k2, r.End);
                if (name.Length == 0) { i++; continue; }
                var alias = ReadAlias(t, ref k2, r.End);
                frm.Tables.Add(new SqlTableRef { Owner = own, Table = name, Alias = alias });
                i = k2;
                continue;
            }
            i++;
        }
        return frm;
    }

    /// <summary>
    /// Returns the index of the next depth-zero comma or join keyword at or after from, or limit if
    /// none is found.
    /// </summary>
    private static int NextFromBreak(IReadOnlyList<RaToken> t, int from, int limit)
    {
        int depth = 0;
        for (int i = from; i < limit && i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) { depth++; continue; }
            if (t[i].IsSymbol(")")) { depth--; continue; }
            if (depth != 0) continue;
            if (t[i].IsSymbol(",")) return i;
            if (t[i].Is("JOIN") || t[i].Is("INNER") || t[i].Is("LEFT") || t[i].Is("RIGHT") || t[i].Is("FULL") || t[i].Is("CROSS") || t[i].Is("NATURAL")) return i;
        }
        return limit;
    }

    /// <summary>
    /// Reads one, two or three dot-separated parts and advances i past them. With two parts the
    /// first is the owner. With three, the middle part becomes the owner and the first is dropped,
    /// so A.B.C yields owner B and name C. A trailing @ and one following word are consumed but not
    /// returned. When the first token is not a name, empty strings are returned and i does not
    /// move.
    /// </summary>
    public static (string Owner, string Name) ReadQualifiedName(IReadOnlyList<RaToken> t, ref int i, int limit)
    {
        if (i >= limit || i >= t.Count) return (string.Empty, string.Empty);
        if (t[i].Kind != RaTokenKind.Word && t[i].Kind != RaTokenKind.QuotedName) return (string.Empty, string.Empty);
        var first = NameOf(t[i]);
        i++;
        string owner = string.Empty;
        string name = first;
        if (i + 1 < limit && t[i].IsSymbol(".") && (t[i + 1].Kind == RaTokenKind.Word || t[i + 1].Kind == RaTokenKind.QuotedName))
        {
            owner = first;
            name = NameOf(t[i + 1]);
            i += 2;
            if (i + 1 < limit && t[i].IsSymbol(".") && (t[i + 1].Kind == RaTokenKind.Word || t[i + 1].Kind == RaTokenKind.QuotedName))
            {
                owner = name;
                name = NameOf(t[i + 1]);
                i += 2;
            }
        }
        if (i < limit && t[i].IsSymbol("@"))
        {
            i++;
            if (i < limit && t[i].Kind == RaTokenKind.Word) i++;
        }
        return (owner, name);
    }

    /// <summary>
    /// An optional AS is consumed first. A quoted name is returned with its quotes trimmed, and a
    /// word is returned upper-cased. A stop word yields an empty alias with i left on that word, so
    /// the caller processes it next.
    /// </summary>
    public static string ReadAlias(IReadOnlyList<RaToken> t, ref int i, int limit)
    {
        if (i < limit && i < t.Count && t[i].Is("AS")) i++;
        if (i >= limit || i >= t.Count) return string.Empty;
        if (t[i].Kind == RaTokenKind.QuotedName)
        {
            var q = NameOf(t[i]);
            i++;
            return q;
        }
        if (t[i].Kind != RaTokenKind.Word) return string.Empty;
        if (AliasStopWords.Contains(t[i].Text)) return string.Empty;
        var a = t[i].Text.ToUpperInvariant();
        i++;
        return a;
    }

    /// <summary>
    /// Unquoted emp becomes EMP, while the quoted "emp" becomes emp with its case kept.
    /// </summary>
    public static string NameOf(RaToken tok) => tok.Kind == RaTokenKind.QuotedName ? tok.Text.Trim('"') : tok.Text.ToUpperInvariant();
}
