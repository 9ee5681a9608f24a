/*
 * Turns a parsed PL/SQL object and an optional statement list into Mermaid sequenceDiagram text.
 * Participants are declared lazily the first time they are named, and each declaration goes
 * straight into the main builder. All messages are buffered in a second builder and appended at
 * the end, so every declaration precedes every message. The buffered messages are the caller's
 * call with its in-parameters, then table accesses, procedure calls and transaction or exception
 * notes sorted by source line, then the return with out-parameters. Folded records whether
 * anything was shortened and is only ever set to true, so a reused instance keeps it set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.Optimization.PlSql;

namespace MelraFen.Diagrams.Sequence;

/// <summary>
/// PL/SQL 프로시저/함수를 Mermaid sequenceDiagram 으로 생성하는 결정적 순차 다이어그램.
/// 참여자: 호출자, 객체, 알려진 테이블 ⚡동적 포함, 내부 프로시저.
/// 라벨은 DiagramLabels 로 i18n 주입.
/// </summary>
public sealed class SequenceDiagramGenerator
{
    /// <summary>
    /// Caps only the sorted body messages (table accesses, calls and notes); the opening call and
    /// the final return are always written.
    /// </summary>
    public const int MaxMessages = 300;
    /// <summary>
    /// Zero or less means parameter lists are never folded.
    /// </summary>
    public int ItemsPerNode { get; set; }
    /// <summary>
    /// Maximum length of exception-handler note text; zero or less disables trimming.
    /// </summary>
    public int TextLength { get; set; }
    public bool Folded { get; private set; }

    /// <summary>
    /// Returns the same instance so it can be chained before Generate.
    /// </summary>
    public SequenceDiagramGenerator WithLimits(int itemsPerNode, int textLength)
    {
        ItemsPerNode = itemsPerNode; TextLength = textLength; return this;
    }

    /// <summary>
    /// For example, with ItemsPerNode 3 and 5 parameters, 3 names are shown and FoldMore reports
    /// the remaining 2.
    /// </summary>
    private int Cap(int count) => ItemsPerNode > 0 ? ItemsPerNode : count;

    public string Generate(PlSqlObject? obj, IReadOnlyList<PlSqlStatement>? statements, DiagramLabels labels)
    {
        // Null labels are replaced with defaults before any label is read.
        labels ??= new DiagramLabels();
        if (obj is null) return string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("sequenceDiagram");
        sb.AppendLine("    autonumber");

        // Keys are case-insensitive, so "emp" and "EMP" share one participant, and ids run a0, a1,
        // … in first-seen order.
        var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Participant(string name, string kind)
        {
            if (ids.TryGetValue(name, out var id)) return id;
            // The id is derived from the count, and entries are never removed, so ids stay unique.
            var newId = "a" + ids.Count;
            ids[name] = newId;
            sb.AppendLine($"    participant {newId} as {Safe(name)}");
            return newId;
        }

        var caller = Participant(labels.DfdCaller, "actor");
        var self = Participant(obj.Name, "self");
        // InOut parameters appear in both lists: they are shown on the call and again on the
        // return.
        var inParams = obj.Parameters.Where(p => p.Direction is ParameterDirection.In or ParameterDirection.InOut).ToList();
        var outParams = obj.Parameters.Where(p => p.Direction is ParameterDirection.Out or ParameterDirection.InOut).ToList();

        // 호출 카드
        var sig = new StringBuilder();
        var inCap = Cap(inParams.Count);
        sig.AppendLine(inParams.Count <= 0
            ? $"    {caller}->>{self}: {Safe(obj.Name)}()"
            : $"    {caller}->>{self}: {Safe(obj.Name)}({Safe(string.Join(", ", inParams.Take(inCap).Select(p => p.Name)))}{(inParams.Count > inCap ? ", " + string.Format(labels.FoldMore, inParams.Count - inCap) : "")})");
        if (inParams.Count > inCap) Folded = true;

        // 테이블 접근
        var body = new List<(int line, int order, string text)>();
        foreach (var t in obj.TableAccesses)
        {
            // Table names are upper-cased so the same table reaches one participant whatever its
            // source casing.
            var tp = Participant(t.TableName.ToUpperInvariant(), "store");
            var label = t.AccessType.ToString().ToUpperInvariant();
            var dyn = t.IsDynamic ? "⚡" : string.Empty;
            body.Add((t.LineNumber, 0, $"    {self}->>{tp}: {dyn}{label} (L{t.LineNumber})"));
            // Only SELECT produces a reply arrow back to the object.
            if (t.AccessType == TableAccessType.Select) body.Add((t.LineNumber, 1, $"    {tp}-->>{self}: rows"));
        }

        // 내부 프로시저
        foreach (var c in obj.ProcedureCalls)
        {
            var cp = Participant(c.FullName, "proc");
            body.Add((c.LineNumber, 0, $"    {self}->>{cp}: call (L{c.LineNumber})"));
            body.Add((c.LineNumber, 1, $"    {cp}-->>{self}: return"));
        }

        // 트랜잭션 노트
        if (statements is not null)
        {
            // Statement kinds other than these three add nothing to the diagram.
            foreach (var st in statements)
            switch (st.Kind)
            {
                case PlSqlStatementKind.Commit: body.Add((st.Line, 2, $"    Note over {self}: ◆ {Safe(labels.Commit)} (L{st.Line})")); break;
                case PlSqlStatementKind.Rollback: body.Add((st.Line, 2, $"    Note over {self}: ◆ {Safe(labels.Rollback)} (L{st.Line})")); break;
                case PlSqlStatementKind.ExceptionHandler: body.Add((st.Line, 2, $"    Note over {self}: ⬥ {Safe(CfgTrim(st.Raw))} (L{st.Line})")); break;
            }
        }

        // The total is taken before truncation, so the overflow note can report the dropped count;
        // for example, 320 messages leaves 20.
        var total = body.Count;
        var fits = total <= MaxMessages;
        // OrderBy is stable, so entries with equal line and order keep their insertion order:
        // tables first, then calls, then notes.
        foreach (var m in body.OrderBy(b => b.line).ThenBy(b => b.order).Take(MaxMessages)) sig.AppendLine(m.text);

        var outCap = Cap(outParams.Count);
        if (outParams.Count > 0)
        {
            sig.AppendLine($"    {self}-->>{caller}: {Safe(string.Join(", ", outParams.Take(outCap).Select(p => p.Name)))}{(outParams.Count > outCap ? ", " + string.Format(labels.FoldMore, outParams.Count - outCap) : "")}");
        }
        else sig.AppendLine($"    {self}-->>{caller}: done");
        if (outParams.Count > outCap) Folded = true;
        if (!fits)
        {
            sig.AppendLine($"    Note over {self}: {Safe(string.Format(labels.FoldMore, total - MaxMessages))}");
            Folded = true;
        }
        sb.Append(sig);
        return sb.ToString();
    }

    /// <summary>
    /// Replaces characters that Mermaid treats as syntax with spaces, collapses runs of spaces and
    /// trims. For example, "a: b" becomes "a b". Empty input, or input made only of such
    /// characters, becomes "?".
    /// </summary>
    private static string Safe(string s)
    {
        if (string.IsNullOrEmpty(s)) return "?";
        var clean = new StringBuilder(s.Length);
        foreach (var ch in s)
            clean.Append(ch switch { '"' or '#' or ';' or ':' or '<' or '>' or '-' or '\n' or '\r' or '\t' => ' ', _ => ch });
        var t = clean.ToString();
        while (t.Contains("  ", StringComparison.Ordinal)) t = t.Replace("  ", " ", StringComparison.Ordinal);
        t = t.Trim();
        return t.Length > 0 ? t : "?";
    }

    private string CfgTrim(string raw)
    {
        var t = (raw ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The cut keeps TextLength−1 characters plus an ellipsis, so TextLength 10 turns a
        // 15-character text into 9 characters and "…", for 10 in all.
        if (TextLength > 0 && t.Length > TextLength) { Folded = true; return t[..(TextLength - 1)] + "…"; }
        return t;
    }
}
