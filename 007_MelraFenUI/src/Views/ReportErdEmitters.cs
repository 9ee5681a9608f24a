/*
 * Turns an ErdModel into text: a Mermaid erDiagram and a PlantUML IE diagram through two
 * IErdEmitter classes, and erwin-oriented DDL through ErwinDdlWriter. Both diagram emitters name
 * boxes with ErdTokens, so token i always stands for entity i in model order, and they draw only
 * the relations DrawableRelations can map to two boxes. Each emitter returns the text with Info
 * notices for truncated column lists and the counts of boxes and drawn lines. ErwinDdlWriter.Plan
 * builds the DDL text, its encoded bytes and warnings; Save then writes exactly those planned
 * bytes.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MelraFen.Diagrams.Erd;

namespace MelraFen.UI.Views;

// 보고서 ERD 탭이 쓰는 글 만들기 — 미리보기용 Mermaid erDiagram, PlantUML IE 표기, erwin 역공학용 DDL.
// 모두 ErdModel 만 읽고 DB 에는 닿지 않는다.

/// <summary>
/// ErdModel → Mermaid erDiagram. 상자 토큰은 E1, E2 … (모델의 엔터티 순서) 이고 원래 이름은 상자 제목에 둔다 —
/// ErdBridge.TokensFromMermaid 가 이 줄 모양(네 칸 들여쓰기 + 토큰 + ["제목"] + " {")으로 토큰을 읽는다.
/// AsciiAlias 로 그리면 컬럼 이름도 c1, c2 … 로 바꾸고 원래 이름은 컬럼 설명에 적는다.
/// </summary>
public sealed class ErdMermaidEmitter : IErdEmitter
{
    /// <summary>
    /// Every character outside letters, digits, underscore, hyphen, parentheses and brackets
    /// becomes an underscore, e.g. NUMBER(10,2) gives NUMBER(10_2) and VARCHAR2(20 BYTE) gives
    /// VARCHAR2(20_BYTE).
    /// </summary>
    private static readonly Regex TypeUnsafe = new(@"[^A-Za-z0-9_\-\(\)\[\]]", RegexOptions.Compiled);
    /// <summary>
    /// A column name is written as-is only if it starts with an ASCII letter or underscore and
    /// continues with letters, digits, underscores or hyphens; a Korean name fails and gets a cN
    /// alias.
    /// </summary>
    private static readonly Regex NameSafe = new(@"^[A-Za-z_][A-Za-z0-9_\-]*$", RegexOptions.Compiled);

    public string Name => "Mermaid";

    public ErdEmitResult Emit(ErdModel model, ErdEmitOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A null options object falls back to the defaults, and null labels to
        // ErdEmitLabels.Default.
        options ??= new ErdEmitOptions();
        var labels = options.Labels ?? ErdEmitLabels.Default;
        var ascii = options.IdentifierStyle == ErdIdentifierStyle.AsciiAlias;
        var notices = new List<ErdNotice>();
        var tokens = ErdTokens.Of(model);

        var sb = new StringBuilder();
        sb.Append("erDiagram\n");
        for (int i = 0; i < model.Entities.Count; i++)
        {
            var e = model.Entities[i];
            sb.Append("    ").Append(tokens[i]).Append("[\"").Append(Quote(ErdTokens.Title(e))).Append("\"] {\n");
            if (options.ShowAttributes)
            {
                // A negative MaxAttributes counts as zero, so no columns are shown and any entity
                // with columns raises a truncation notice.
                var shown = e.Attributes.Take(Math.Max(0, options.MaxAttributes)).ToList();
                for (int j = 0; j < shown.Count; j++)
                {
                    var a = shown[j];
                    var name = string.IsNullOrWhiteSpace(a.Name) ? labels.ColumnNameMissing : a.Name;
                    // The alias number is the column's position among the shown columns, so the
                    // third one becomes c3; in AsciiAlias mode every column is aliased, otherwise
                    // only names that fail NameSafe.
                    var attr = !ascii && NameSafe.IsMatch(name) ? name : "c" + (j + 1).ToString();
                    var type = string.IsNullOrWhiteSpace(a.DataTypeText) ? "UNKNOWN" : TypeUnsafe.Replace(a.DataTypeText.Trim(), "_");
                    // type is never empty here, since it is either UNKNOWN or a trimmed non-blank
                    // string with characters swapped one for one; one starting with a digit or
                    // bracket gets a prefix, e.g. (X) becomes T_(X).
                    if (!char.IsAsciiLetter(type[0]) && type[0] != '_') type = "T_" + type;
                    var keys = new List<string>();
                    if (a.IsPrimaryKey) keys.Add("PK");
                    if (a.IsForeignKey) keys.Add("FK");
                    // IsUnique is nullable, so only an explicit true counts, and a primary-key
                    // column never also gets UK.
                    if (a.IsUnique == true && !a.IsPrimaryKey) keys.Add("UK");
                    var note = new List<string>();
                    // The original name leads the note when aliased, e.g. VARCHAR2 c2 "고객명 · NOT
                    // NULL".
                    if (attr != name) note.Add(name);
                    if (a.Nullable == false) note.Add("NOT NULL");
                    if (!string.IsNullOrWhiteSpace(a.Comment)) note.Add(a.Comment!);
                    sb.Append("        ").Append(type).Append(' ').Append(attr);
                    if (keys.Count > 0) sb.Append(' ').Append(string.Join(",", keys));
                    if (note.Count > 0) sb.Append(" \"").Append(Quote(string.Join(" · ", note))).Append('"');
                    sb.Append('\n');
                }
                // Truncation is reported only as a notice here; the Mermaid text carries no marker
                // for the hidden columns.
                if (shown.Count < e.Attributes.Count)
                    notices.Add(new ErdNotice(ErdNoticeLevel.Info, ErdNoticeCodes.Truncated,
                        ErdTokens.Title(e) + ": " + string.Format(labels.ColumnsShownPartialFmt, e.Attributes.Count, shown.Count)));
            }
            sb.Append("    }\n");
        }

        var relations = ErdTokens.DrawableRelations(model, tokens);
        foreach (var (r, parent, child) in relations)
        {
            // Only an explicit Identifying == false gives a dotted line; true or unknown draws a
            // solid one.
            var line = r.Cardinality.Identifying == false ? ".." : "--";
            var label = string.IsNullOrWhiteSpace(r.ConstraintName) ? labels.RelationDefaultName : r.ConstraintName!;
            // Enabled null counts as enabled; only false adds the disabled suffix.
            if (r.Enabled == false) label += labels.RelationDisabledSuffix;
            sb.Append("    ").Append(parent).Append(' ')
              .Append(ParentEnd(r.Cardinality.ParentSide)).Append(line).Append(ChildEnd(r.Cardinality.ChildSide))
              .Append(' ').Append(child).Append(" : \"").Append(Quote(label)).Append("\"\n");
        }

        // The relation count is the number of lines drawn, which can be below
        // model.Relations.Count.
        return new ErdEmitResult(sb.ToString(), notices, model.Entities.Count, relations.Count);
    }

    /// <summary>Mermaid's parent-side marker; an unknown side is drawn as exactly one.</summary>
    private static string ParentEnd(ErdSide side) => side switch
    {
        ErdSide.ZeroOrOne => "|o",
        ErdSide.ZeroOrMany => "}o",
        _ => "||",
    };

    /// <summary>Mermaid's child-side marker; an unknown side is drawn as zero or many.</summary>
    private static string ChildEnd(ErdSide side) => side switch
    {
        ErdSide.ExactlyOne => "||",
        ErdSide.ZeroOrOne => "o|",
        _ => "o{",
    };

    /// <summary>Double quotes end a Mermaid string, so they become single quotes.</summary>
    private static string Quote(string text) => text.Replace('"', '\'').Replace('\n', ' ').Replace('\r', ' ');
}

/// <summary>
/// ErdModel → PlantUML IE(Information Engineering) 표기. 엔터티는 원래 이름을 제목으로,
/// 별칭 E1, E2 … 로 잇는다. 기본키 컬럼은 구분선 위에, NOT NULL 컬럼은 * 를 붙인다.
/// </summary>
public sealed class PlantUmlIeEmitter : IErdEmitter
{
    public string Name => "PlantUML IE";

    public ErdEmitResult Emit(ErdModel model, ErdEmitOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        options ??= new ErdEmitOptions();
        var labels = options.Labels ?? ErdEmitLabels.Default;
        var notices = new List<ErdNotice>();
        var tokens = ErdTokens.Of(model);

        var sb = new StringBuilder();
        sb.AppendLine("@startuml");
        // The title appears only inside a PlantUML comment line (starting with '), with newlines
        // flattened so the header stays one line.
        var title = string.IsNullOrWhiteSpace(model.Title) ? labels.DefaultTitle : model.Title;
        sb.AppendLine("' " + string.Format(labels.PlantUmlHeaderFmt, title).Replace('\n', ' '));
        sb.AppendLine("hide circle");
        sb.AppendLine("skinparam linetype ortho");
        if (options.DarkTheme) sb.AppendLine("skinparam backgroundColor #1E1E1E");
        sb.AppendLine();

        for (int i = 0; i < model.Entities.Count; i++)
        {
            var e = model.Entities[i];
            sb.AppendLine($"entity \"{Quote(ErdTokens.Title(e))}\" as {tokens[i]} {{");
            if (options.ShowAttributes)
            {
                // A box whose columns were never read is marked differently from one read with
                // zero columns; the markers print before any column lines.
                if (e.ColumnSource == ErdColumnSource.NotRead)
                    sb.AppendLine("  .. " + labels.ColumnsNotRead + " ..");
                else if (e.Attributes.Count == 0)
                    sb.AppendLine("  .. " + labels.ColumnsZero + " ..");

                var shown = e.Attributes.Take(Math.Max(0, options.MaxAttributes)).ToList();
                // Keys are chosen only among shown columns and ordered by PrimaryKeyPosition,
                // missing positions last, so a key column past MaxAttributes is not listed.
                var keys = shown.Where(a => a.IsPrimaryKey).OrderBy(a => a.PrimaryKeyPosition ?? int.MaxValue).ToList();
                foreach (var a in keys) sb.AppendLine("  " + Member(a, labels));
                // The IE separator is written only when the box has at least one key column above
                // it.
                if (keys.Count > 0) sb.AppendLine("  --");
                foreach (var a in shown.Where(a => !a.IsPrimaryKey)) sb.AppendLine("  " + Member(a, labels));
                if (shown.Count < e.Attributes.Count)
                {
                    var text = string.Format(labels.ColumnsShownPartialFmt, e.Attributes.Count, shown.Count);
                    sb.AppendLine("  .. " + text + " ..");
                    notices.Add(new ErdNotice(ErdNoticeLevel.Info, ErdNoticeCodes.Truncated, ErdTokens.Title(e) + ": " + text));
                }
            }
            sb.AppendLine("}");
            // The entity comment becomes a note attached by token, placed after the closing brace.
            if (!string.IsNullOrWhiteSpace(e.Comment))
                sb.AppendLine($"note bottom of {tokens[i]} : {Quote(e.Comment!)}");
        }
        sb.AppendLine();

        var relations = ErdTokens.DrawableRelations(model, tokens);
        foreach (var (r, parent, child) in relations)
        {
            var line = r.Cardinality.Identifying == false ? ".." : "--";
            var label = string.IsNullOrWhiteSpace(r.ConstraintName) ? labels.RelationDefaultName : r.ConstraintName!;
            if (r.Enabled == false) label += labels.RelationDisabledSuffix;
            sb.AppendLine($"{parent} {ParentEnd(r.Cardinality.ParentSide)}{line}{ChildEnd(r.Cardinality.ChildSide)} {child} : {Quote(label)}");
        }

        if (options.IncludeLegend)
        {
            sb.AppendLine();
            sb.AppendLine("legend right");
            sb.AppendLine("  " + labels.ConstraintBasedOnly);
            // The legend's second line depends on ShowAttributes, matching whether column markers
            // appear at all.
            if (options.ShowAttributes) sb.AppendLine("  " + labels.NotNullLegend);
            else sb.AppendLine("  " + labels.AttributesHidden);
            sb.AppendLine("endlegend");
        }
        sb.AppendLine("@enduml");
        return new ErdEmitResult(sb.ToString(), notices, model.Entities.Count, relations.Count);
    }

    private static string Member(ErdAttribute a, ErdEmitLabels labels)
    {
        var name = string.IsNullOrWhiteSpace(a.Name) ? labels.ColumnNameMissing : a.Name;
        var type = string.IsNullOrWhiteSpace(a.DataTypeText) ? labels.DataTypeUnknown : a.DataTypeText;
        // Key columns always get the mandatory star, even when Nullable is null or true.
        var mark = a.Nullable == false || a.IsPrimaryKey ? "* " : string.Empty;
        var tags = new List<string>();
        if (a.IsPrimaryKey) tags.Add("<<PK>>");
        if (a.IsForeignKey) tags.Add("<<FK>>");
        var text = $"{mark}{Quote(name)} : {Quote(type)}";
        if (tags.Count > 0) text += " " + string.Join(" ", tags);
        // Unknown nullability adds a suffix to every such column, key columns included.
        if (a.Nullable is null) text += " " + labels.NullabilityUnknownSuffix;
        if (!string.IsNullOrWhiteSpace(a.Comment)) text += " — " + Quote(a.Comment!);
        return text;
    }

    private static string ParentEnd(ErdSide side) => side switch
    {
        ErdSide.ZeroOrOne => "|o",
        ErdSide.ZeroOrMany => "}o",
        _ => "||",
    };

    private static string ChildEnd(ErdSide side) => side switch
    {
        ErdSide.ExactlyOne => "||",
        ErdSide.ZeroOrOne => "o|",
        _ => "o{",
    };

    private static string Quote(string text) => text.Replace('"', '\'').Replace('\n', ' ').Replace('\r', ' ');
}

/// <summary>토큰(E1, E2 …)·상자 제목·그릴 수 있는 관계 — 두 표기가 같은 규칙을 쓴다.</summary>
internal static class ErdTokens
{
    /// <summary>One token per entity, in model order (ErdBridge reads tokens by that order).</summary>
    public static IReadOnlyList<string> Of(ErdModel model)
        => Enumerable.Range(1, model.Entities.Count).Select(i => "E" + i.ToString()).ToList();

    /// <summary>
    /// With an owner the title is qualified, e.g. HR.EMP; an empty or null owner gives just EMP.
    /// </summary>
    public static string Title(ErdEntity e) => string.IsNullOrEmpty(e.Owner) ? e.Name : e.Owner + "." + e.Name;

    /// <summary>
    /// Relations whose both ends are boxes in the model, as (relation, parent token, child token).
    /// Owners compare ordinally; a relation end without an owner matches a box of that name.
    /// </summary>
    public static List<(ErdRelation Relation, string Parent, string Child)> DrawableRelations(
        ErdModel model, IReadOnlyList<string> tokens)
    {
        // Linear scan returning the first match; when an end has no owner and two owners hold a
        // table of that name, the earlier box in model order wins.
        int IndexOf(ErdRef end)
        {
            for (int i = 0; i < model.Entities.Count; i++)
            {
                var e = model.Entities[i];
                if (string.Equals(e.Name, end.Table, StringComparison.Ordinal)
                    && (string.IsNullOrEmpty(end.Owner) || string.Equals(e.Owner, end.Owner, StringComparison.Ordinal)))
                    return i;
            }
            return -1;
        }

        var list = new List<(ErdRelation, string, string)>();
        foreach (var r in model.Relations)
        {
            // Only relations backed by a constraint are drawn as lines.
            if (r.Trust != ErdRelationTrust.Constraint) continue;
            // From is the referencing (child) table and To the referenced (parent) table, so
            // parent is looked up from To.
            int parent = IndexOf(r.To), child = IndexOf(r.From);
            if (parent < 0 || child < 0) continue;
            list.Add((r, tokens[parent], tokens[child]));
        }
        return list;
    }
}

/// <summary>
/// erwin 역공학용 DDL — CREATE TABLE(기본키 포함), 외래키 ALTER TABLE, COMMENT ON. 고른 인코딩으로 바이트를 만들고,
/// 그 인코딩에 없는 글자는 ? 로 바꿔 알린다. 큰따옴표가 든 이름은 DDL 에 쓸 수 없어 그 표를 빼고 알린다.
/// </summary>
public static class ErwinDdlWriter
{
    /// <summary>
    /// Stub entities are skipped silently, tables with unwritable names are reported and skipped,
    /// and the rest become CREATE TABLE, then ALTER TABLE foreign keys, then COMMENT ON statements.
    /// </summary>
    public static ErwinDdlPlan Plan(ErdModel model, ErwinDdlOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        options ??= new ErwinDdlOptions();
        var encoding = EncodingOf(options.Encoding);
        var notices = new List<ErdNotice>();
        var blocked = new List<string>();

        // A name holding a double quote cannot be written as an identifier at all.
        static bool Writable(string? name) => !string.IsNullOrEmpty(name) && !name.Contains('"');
        var tables = new List<ErdEntity>();
        foreach (var e in model.Entities)
        {
            if (e.Role == ErdEntityRole.Stub) continue;
            // One unwritable column name drops the whole table; a null owner is allowed, but an
            // empty non-null owner also blocks it.
            if (!Writable(e.Name) || (e.Owner is not null && !Writable(e.Owner)) || e.Attributes.Any(a => !Writable(a.Name)))
            {
                blocked.Add(ErdTokens.Title(e));
                continue;
            }
            tables.Add(e);
        }
        if (blocked.Count > 0)
            notices.Add(new ErdNotice(ErdNoticeLevel.Warn, ErdNoticeCodes.ErwinBlocked,
                "이름에 큰따옴표가 있어 DDL 에 쓰지 못한 표: " + string.Join(", ", blocked)));
        // Only tables that will actually be written are listed, since their CREATE TABLE comes out
        // with no column lines.
        var leftOut = model.Entities.Where(e => e.Role != ErdEntityRole.Stub && e.ColumnSource == ErdColumnSource.NotRead && tables.Contains(e)).ToList();
        if (leftOut.Count > 0)
            notices.Add(new ErdNotice(ErdNoticeLevel.Warn, ErdNoticeCodes.ErwinLeftOut,
                "컬럼을 읽지 않은 표는 컬럼 없이 나갑니다: " + string.Join(", ", leftOut.Select(ErdTokens.Title))));

        // Names are wrapped without escaping, which is why Writable rejects any name containing a
        // double quote.
        static string Q(string name) => "\"" + name + "\"";
        string Target(ErdEntity e) => string.IsNullOrEmpty(e.Owner) ? Q(e.Name) : Q(e.Owner) + "." + Q(e.Name);
        // Single quotes are doubled for SQL string literals, e.g. it's becomes 'it''s'.
        static string Literal(string text) => "'" + text.Replace("'", "''") + "'";

        var sb = new StringBuilder();
        sb.AppendLine("-- erwin reverse engineering DDL (MelraFen)");
        if (!string.IsNullOrWhiteSpace(options.SourceLabel)) sb.AppendLine("-- source: " + options.SourceLabel!.Replace('\n', ' '));
        if (options.GeneratedAt is { } at) sb.AppendLine("-- generated: " + at.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();

        int comments = 0;
        foreach (var e in tables)
        {
            var cols = e.Attributes.Select(a =>
            {
                // A column with no type text is written as VARCHAR2(4000).
                var line = "    " + Q(a.Name) + " " + (string.IsNullOrWhiteSpace(a.DataTypeText) ? "VARCHAR2(4000)" : a.DataTypeText);
                if (!string.IsNullOrWhiteSpace(a.DefaultText)) line += " DEFAULT " + a.DefaultText!.Trim();
                // Key columns get NOT NULL even when their nullability is unknown.
                if (a.Nullable == false || a.IsPrimaryKey) line += " NOT NULL";
                return line;
            }).ToList();
            // The primary key is an unnamed inline clause, with columns in PrimaryKeyPosition
            // order and missing positions last.
            var pk = e.Attributes.Where(a => a.IsPrimaryKey).OrderBy(a => a.PrimaryKeyPosition ?? int.MaxValue).Select(a => Q(a.Name)).ToList();
            if (pk.Count > 0) cols.Add("    PRIMARY KEY (" + string.Join(", ", pk) + ")");
            sb.AppendLine("CREATE TABLE " + Target(e));
            sb.AppendLine("(");
            // Joining with comma plus newline leaves no comma after the last column or key line.
            sb.AppendLine(string.Join("," + Environment.NewLine, cols));
            sb.AppendLine(");");
            sb.AppendLine();
        }

        int fks = 0;
        foreach (var r in model.Relations)
        {
            if (r.Trust != ErdRelationTrust.Constraint) continue;
            // Both ends are searched only among written tables, so a key pointing at a stub or a
            // blocked table is left out.
            var child = tables.FirstOrDefault(e => e.Name == r.From.Table && (string.IsNullOrEmpty(r.From.Owner) || e.Owner == r.From.Owner));
            var parent = tables.FirstOrDefault(e => e.Name == r.To.Table && (string.IsNullOrEmpty(r.To.Owner) || e.Owner == r.To.Owner));
            // Column lists must be non-empty and equally long, since they are paired by position
            // in the FOREIGN KEY and REFERENCES lists.
            if (child is null || parent is null || r.From.Columns.Count == 0 || r.From.Columns.Count != r.To.Columns.Count) continue;
            if (r.From.Columns.Concat(r.To.Columns).Any(c => !Writable(c)) || (r.ConstraintName is not null && !Writable(r.ConstraintName))) continue;
            var name = string.IsNullOrWhiteSpace(r.ConstraintName) ? string.Empty : " CONSTRAINT " + Q(r.ConstraintName!);
            // Delete rules other than Cascade and SetNull add no ON DELETE clause.
            var onDelete = r.DeleteRule switch
            {
                ErdDeleteRule.Cascade => " ON DELETE CASCADE",
                ErdDeleteRule.SetNull => " ON DELETE SET NULL",
                _ => string.Empty,
            };
            sb.AppendLine($"ALTER TABLE {Target(child)} ADD{name} FOREIGN KEY ({string.Join(", ", r.From.Columns.Select(Q))}) " +
                          $"REFERENCES {Target(parent)} ({string.Join(", ", r.To.Columns.Select(Q))}){onDelete};");
            fks++;
        }
        // The blank separator line appears only when at least one foreign key was written.
        if (fks > 0) sb.AppendLine();

        foreach (var e in tables)
        {
            if (!string.IsNullOrWhiteSpace(e.Comment))
            {
                sb.AppendLine($"COMMENT ON TABLE {Target(e)} IS {Literal(e.Comment!)};");
                comments++;
            }
            foreach (var a in e.Attributes.Where(a => !string.IsNullOrWhiteSpace(a.Comment)))
            {
                sb.AppendLine($"COMMENT ON COLUMN {Target(e)}.{Q(a.Name)} IS {Literal(a.Comment!)};");
                comments++;
            }
        }

        var text = sb.ToString();
        // Characters the encoding cannot hold come out as '?'; each distinct one is reported.
        var replaced = text.Where(ch => !char.IsSurrogate(ch) && encoding.GetString(encoding.GetBytes(ch.ToString())) != ch.ToString())
                           .Distinct().Select(ch => ch.ToString()).ToList();
        // The notice counts every distinct replaced character but quotes only the first 20.
        if (replaced.Count > 0)
            notices.Add(new ErdNotice(ErdNoticeLevel.Warn, ErdNoticeCodes.ErwinCharsReplaced,
                $"{encoding.WebName} 에 없는 글자 {replaced.Count}종을 ? 로 바꿨습니다: {string.Join(" ", replaced.Take(20))}"));
        // This Info notice is added on every UTF-8 plan, whether or not anything was replaced.
        if (options.Encoding == ErwinDdlEncoding.Utf8)
            notices.Add(new ErdNotice(ErdNoticeLevel.Info, ErdNoticeCodes.ErwinUtf8,
                "UTF-8 파일은 erwin 역공학이 빈 모델로 끝날 수 있습니다. 권장은 CP949 입니다."));

        var bytes = encoding.GetBytes(text);
        // CanSave is false when no table survived the filters; the counts cover written tables,
        // foreign keys and comment statements.
        return new ErwinDdlPlan(text, bytes, CanSave: tables.Count > 0, notices, blocked, replaced,
            tables.Count, fks, comments, encoding.WebName);
    }

    /// <summary>Writes the planned bytes; the size on disk is checked against what was planned.</summary>
    public static ErwinDdlSaveResult Save(ErwinDdlPlan plan, string path)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A plan with nothing to save returns a failure without touching the file system.
        if (!plan.CanSave || plan.Bytes.Length == 0)
            return new ErwinDdlSaveResult(false, 0, "DDL 로 쓸 표가 없습니다.");
        try
        {
            // GetFullPath gives a relative path a directory, so missing folders are created;
            // CreateDirectory does nothing if the folder exists.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, plan.Bytes);
            // Success needs the length on disk to equal the planned byte count.
            var written = new FileInfo(path).Length;
            return written == plan.Bytes.Length
                ? new ErwinDdlSaveResult(true, written, string.Empty)
                : new ErwinDdlSaveResult(false, written, $"쓴 크기({written})가 만든 크기({plan.Bytes.Length})와 다릅니다.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only I/O, access, path-argument and unsupported-path errors become a failed result;
            // any other exception propagates to the caller.
            return new ErwinDdlSaveResult(false, 0, ex.Message);
        }
    }

    /// <summary>CP949 comes from the code-page provider; the replacement character is '?' for all three.</summary>
    private static Encoding EncodingOf(ErwinDdlEncoding encoding)
    {
        switch (encoding)
        {
            case ErwinDdlEncoding.Utf8:
                // The false argument leaves out the byte-order mark.
                return new UTF8Encoding(false);
            case ErwinDdlEncoding.Ascii:
                return Encoding.GetEncoding("us-ascii", new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));
            default:
                // The code-pages provider is registered on every call before code page 949 is
                // requested, since .NET does not include that code page by default.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(949, new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));
        }
    }
}
