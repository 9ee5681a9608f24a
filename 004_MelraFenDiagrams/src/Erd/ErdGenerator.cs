/*
 * Builds Mermaid `erDiagram` text for the tables a parsed object accesses. Table names are
 * upper-cased, deduplicated and sorted ordinally. Relationship lines come first, taken from
 * foreign keys whose referenced table is in the same set. Each entity block then lists its known
 * columns, or falls back to key columns plus columns found in code. KeyInfoOf, TokenNameFor and
 * NoteFor together decide which attributes get a PK or FK token and which get a guessed-key note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.Diagrams.Erd;

public sealed class ErdGenerator
{
    /// <summary>
    /// Caps attribute lines per entity: with 30 known columns, 24 are written, followed by `etc
    /// more_6_columns`. In the fallback path it also caps PK and code columns together.
    /// </summary>
    private const int MaxAttributes = 24;
    private const int MaxPkColumns = 8;

    public string Generate(
        PlSqlObject obj,
        Dictionary<string, TableKeyInfo> keyInfos,
        Dictionary<string, List<ColumnInfo>> columnInfos,
        DiagramLabels labels) => Generate(obj, keyInfos, columnInfos, labels, null);

    /// <summary>
    /// When codeColumns is null, only key columns can appear for tables without column info.
    /// </summary>
    public string Generate(
        PlSqlObject obj,
        Dictionary<string, TableKeyInfo> keyInfos,
        Dictionary<string, List<ColumnInfo>> columnInfos,
        DiagramLabels labels,
        IReadOnlyDictionary<string, List<string>>? codeColumns)
    {
        var l = labels ?? new DiagramLabels();
        if (obj == null) return string.Empty;
        // Later lookups use these upper-cased names, so the dictionaries must hold upper-case keys
        // or compare keys case-insensitively.
        var tables = obj.TableAccesses
            .Select(t => t.TableName.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToList();
        if (tables.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine("erDiagram");
        var tableSet = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);

        var relLines = new List<string>();
        foreach (var table in tables)
        {
            if (keyInfos is null || !keyInfos.TryGetValue(table, out var topo)) continue;
            foreach (var fk in topo.FkColumns.OrderBy(f => f.Column, StringComparer.Ordinal))
            {
                var refTable = fk.RefTable.ToUpperInvariant();
                if (!tableSet.Contains(refTable)) continue;
                // Parent `||--o{` child means exactly one parent row to zero or more child rows,
                // labelled with the FK column; `{{` writes a literal brace.
                relLines.Add($"    {Ent(refTable)} ||--o{{ {Ent(table)} : \"{Safe(fk.Column)}\"");
            }
        }

        // Ordinal sorting keeps the output stable across runs, and Distinct drops repeated
        // table/column pairs.
        foreach (var line in relLines.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
            sb.AppendLine(line);

        foreach (var table in tables)
        {
            sb.AppendLine($"    {Ent(table)} {{");

            // KeyInfoOf always returns non-null lists, so a table without key info gets empty
            // lists and no tokens.
            KeyInfoOf(keyInfos, table, out var pkCols, out var pkInferred, out var fkCols);

            if (columnInfos is not null
                && columnInfos.TryGetValue(table, out var cols)
                && cols.Count > 0)
            {
                foreach (var c in cols.Take(MaxAttributes))
                {
                    Attr(sb, Type(c.DataType), c.Name, TokenNameFor(c.Name, pkCols, fkCols, pkInferred), NoteFor(c.Name, l, pkCols, pkInferred));
                }
                if (cols.Count > MaxAttributes)
                    sb.AppendLine($"        etc more_{cols.Count - MaxAttributes}_columns");
            }
            else
            {
                // One set for PK and code columns means a column listed in both is written only
                // once, whatever its case.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in pkCols.Take(MaxPkColumns))
                {
                    if (!seen.Add(c)) continue;
                    Attr(sb, "unknown", c, TokenNameFor(c, pkCols, fkCols, pkInferred), NoteFor(c, l, pkCols, pkInferred));
                }
                // ErdMorePk gets the overflow count, for example 10 PK columns gives 2.
                if (pkCols.Count > MaxPkColumns)
                    sb.AppendLine($"        {string.Format(l.ErdMorePk, pkCols.Count - MaxPkColumns)}");

                if (codeColumns is not null && codeColumns.TryGetValue(table, out var fromCode) && fromCode is not null)
                {
                    foreach (var c in fromCode)
                    {
                        // The cap counts PK columns already written, so with 8 PK columns at most
                        // 16 code columns follow.
                        if (seen.Count >= MaxAttributes) break;
                        if (!seen.Add(c)) continue;
                        Attr(sb, "unknown", c, TokenNameFor(c, pkCols, fkCols, pkInferred), l.ErdFromCodeMark);
                    }
                }

                // Writes a placeholder attribute so the entity block is never empty.
                if (seen.Count == 0)
                    Attr(sb, "unknown", "column_list", string.Empty, l.ErdColumnsUnread);
            }

            sb.AppendLine("    }");
        }

        return sb.ToString();
    }

    private static void Attr(StringBuilder sb, string type, string name, string key, string? note)
    {
        sb.Append("        ").Append(type).Append(' ').Append(Safe(name));
        if (key.Length > 0) sb.Append(' ').Append(key);
        if (!string.IsNullOrWhiteSpace(note))
        {
            sb.Append(" \"").Append(Note(note)).Append('"');
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Only PK columns of a table whose key is inferred get the guess mark; every other column gets
    /// no note.
    /// </summary>
    private static string? NoteFor(string name, DiagramLabels labels, List<string>? pk, bool inferredPk)
    {
        if (pk is not null && pk.Contains(name, StringComparer.OrdinalIgnoreCase) && inferredPk)
            return labels.ErdPkGuessMark;
        return null;
    }

    /// <summary>
    /// Swaps double quotes for single quotes and line breaks for spaces, so the note stays one
    /// quoted token on one line.
    /// </summary>
    private static string Note(string s) => s.Replace('"', '\'').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// Declared PK columns win over inferred candidates. The inferred flag is set when candidates
    /// are used, or whenever the source is Inferred, even if declared PK columns exist.
    /// </summary>
    private static void KeyInfoOf(Dictionary<string, TableKeyInfo>? keyInfos, string table, out List<string> pk, out bool inferred, out List<string> fk)
    {
        pk = new List<string>();
        fk = new List<string>();
        inferred = false;
        if (keyInfos is null || !keyInfos.TryGetValue(table, out var t)) return;
        if (t.PkColumns.Count > 0)
        {
            pk.AddRange(t.PkColumns);
        }
        else
        {
            pk.AddRange(t.InferredPkCandidates);
            inferred = t.InferredPkCandidates.Count > 0;
        }
        if (t.Source == KeySource.Inferred) inferred = true;
        fk.AddRange(t.FkColumns.Select(f => f.Column));
    }

    /// <summary>
    /// PK is checked before FK. A column in an inferred PK gets no token at all, not even FK, and
    /// is marked by its note instead.
    /// </summary>
    private static string TokenNameFor(string name, List<string> pkCols, List<string> fkCols, bool inferredPk)
    {
        if (pkCols.Contains(name, StringComparer.OrdinalIgnoreCase))
            return inferredPk ? string.Empty : "PK";
        if (fkCols.Contains(name, StringComparer.OrdinalIgnoreCase)) return "FK";
        return string.Empty;
    }

    /// <summary>
    /// Characters other than letters, digits and `_` become `_`. An empty result becomes "T", and a
    /// leading digit is prefixed, so "1ST-ORDER" becomes "T1ST_ORDER".
    /// </summary>
    private static string Ent(string name)
    {
        var s = new string(name.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        return s.Length == 0 ? "T" : char.IsDigit(s[0]) ? "T" + s : s;
    }

    /// <summary>
    /// A null type gives "unknown". Text is trimmed first, so whitespace-only also ends as
    /// "unknown". "NUMBER(10,2)" becomes "NUMBER_10_2_".
    /// </summary>
    private static string Type(string t)
    {
        var x = new string((t ?? "unknown").Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return x.Length == 0 ? "unknown" : x;
    }

    /// <summary>
    /// Same character mapping as Ent, but an empty result gives "unknown" and no leading-digit
    /// prefix is added.
    /// </summary>
    private static string Safe(string s)
    {
        var x = new string((s ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        return x.Length == 0 ? "unknown" : x;
    }
}
