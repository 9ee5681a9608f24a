/*
 * Turns a SpecDocument into one self-contained HTML string built in a StringBuilder, and never
 * writes a file. Render fills in default options and Korean labels when none are given, then
 * writes the head with inline CSS and the cover. Next come the complexity summary, legend and
 * provenance tables, then every other entry in document order, an empty-document message when
 * needed, and the notes. Each object subsection goes through OpenSection, which either leaves a
 * div open for the caller to fill and close, or writes a state line and closes it itself. Text
 * taken from the document is HTML-encoded through Esc before it reaches the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Core.Analysis.Complexity;
using MelraFen.Core.Report;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// 기능정의서 문서 모델 → 자기 완결 HTML 문자열.
///
/// 정적 렌더러 — 문자열 1개를 돌려줄 뿐 파일을 쓰지 않는다.
///
/// 방어 출력(규칙5): 문서에 항목이 0건이면 "행이 0건입니다 — 조립기 결함입니다" 를 직접
/// 보이게 한다(조용한 0건 금지).
/// </summary>
public static class SpecHtmlRenderer
{
    /// <summary>표 제목 행을 인쇄 페이지마다 반복하도록 요청하는 CSS 규칙.</summary>
    public const string RepeatTableHeaderCss = "thead{display:table-header-group}";

    /// <summary>HTML 폰트 스택 단일 소스.</summary>
    public const string SpecFontStack = "'Noto Sans KR','Noto Sans JP',sans-serif";

    /// <summary>
    /// Shown only when the document has neither entries nor figures; it is HTML-encoded like any
    /// other text.
    /// </summary>
    public const string EmptyDocumentMessage = "대상을 요청했으나 행이 0건입니다 — 조립기 결함입니다(조용한 0건).";

    /// <summary>
    /// 문서를 HTML 로 렌더링한다. 옵션·라벨이 없으면 기본값(한국어 라벨)을 쓴다.
    /// </summary>
    public static string Render(SpecDocument doc, SpecHtmlOptions? options = null)
    {
        // Only the document is required; null options and a null label set both fall back to
        // defaults below.
        ArgumentNullException.ThrowIfNull(doc);
        var opt = options ?? new SpecHtmlOptions();
        // The default labels are positional, so their order must match the SpecHtmlLabels
        // constructor exactly. Several strings repeat for different roles, so a swapped pair would
        // compile and render without error but put the wrong heading on a section.
        var t = opt.Labels ?? new SpecHtmlLabels(
            "컬럼", "인덱스", "외래키", "제약", "코멘트", "DDL 원문",
            "#", "이름", "자료형", "널", "키", "코멘트",
            "이름", "유일", "컬럼", "이름",
            "이 테이블", "가리키는 곳", "컬럼",
            "조건", "파티션", "이름", "상한값", "방식", "키 컬럼",
            "공간 잡음", "저장 공간", "테이블스페이스", "바이트", "LOB 바이트",
            "공간을 잡지 않았습니다.",
            "통계", "행 수(통계)", "마지막 분석", "모릅니다.",
            "출처", "만든 시각", "접속", "사용자가 뺀 항목", "못 읽은 칸",
            "없습니다.", "안 읽었습니다.",
            "읽을 권한이 없습니다 — 없는 것이 아닙니다.",
            "이 DB 에는 그 개념이 없습니다.",
            "아직 만들지 않았습니다 — 없는 것이 아닙니다.",
            "읽지 못했습니다 (우리 쪽 문제입니다).",
            "모릅니다 — 「없음」이 아닙니다.");

        // Starts at 16 KiB to avoid early regrowth; larger documents simply grow the builder.
        var sb = new StringBuilder(16 * 1024);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.Append("<title>").Append(Esc(doc.Title)).Append("</title>");
        // The CSS is inlined in a style element rather than linked, so the page carries its own
        // layout and print rules.
        sb.Append("<style>").Append(Css(opt)).Append("</style>");
        sb.Append("</head><body>");

        // The cover always comes first, ahead of any complexity or object section.
        AppendCover(sb, doc, opt, t);

        // Complexity entries are pulled out first so they form one summary table ahead of the
        // per-object sections. The legend and provenance tables appear only when at least one such
        // entry exists.
        var cx = doc.Entries.OfType<ComplexityEntry>().ToList();
        if (cx.Count > 0)
        {
            AppendComplexityList(sb, cx);
            AppendComplexityLegend(sb);
            AppendComplexityProvenance(sb);
        }

        // Second pass in document order; complexity entries are skipped because they were already
        // rendered above.
        foreach (var entry in doc.Entries)
        {
            if (entry is ComplexityEntry)
            {
                continue;
            }

            if (entry is TableSpec table)
            {
                AppendTable(sb, table, opt, t);
            }
            else
            {
                // Any entry that is neither a complexity entry nor a TableSpec still gets a
                // visible placeholder with its name and type, instead of being dropped.
                AppendUnknownEntry(sb, entry);
            }
        }

        // 방어 출력(규칙5) — 본문 행이 0건이면 보이게 한다(조용한 0건 금지).
        if (doc.Entries.Count == 0 && doc.Figures.Count == 0)
        {
            // Both counts must be zero, so a document that has figures but no entries does not get
            // this message; it sits in a notices-styled section before the notes.
            sb.Append("<section class=\"notices\"><p class=\"state\">")
              .Append(Esc(EmptyDocumentMessage)).Append("</p></section>");
        }

        // Notes always come last and add nothing at all when the list is empty.
        AppendNotices(sb, doc, t);

        sb.Append("</body></html>");
        return sb.ToString();
    }

    // ───────────────────────────── 표지 블록 ─────────────────────────────

    /// <summary>
    /// 사용자가 뺀 항목을 본문에서 숨기는 것이지, *지우는 것은 아니다* — 표지에 빠진 묶음 이름을
    /// 적어 산출물이 무엇을 뺐는지 스스로 밝힌다.
    /// </summary>
    private static void AppendCover(StringBuilder sb, SpecDocument doc, SpecHtmlOptions opt, SpecHtmlLabels t)
    {
        sb.Append("<header class=\"cover\">");
        sb.Append("<h1>").Append(Esc(doc.Title)).Append("</h1>");
        // The timestamp uses the invariant culture and a 24-hour pattern, so the text does not
        // change with the machine's locale.
        sb.Append("<p class=\"meta\">")
          .Append(Esc(t.GeneratedAt)).Append(": ")
          .Append(Esc(doc.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        // A null or blank connection label is left out together with its separator, so no empty
        // "label: " pair appears.
        if (!string.IsNullOrWhiteSpace(doc.ConnectionLabel))
        {
            sb.Append(" · ").Append(Esc(t.Connection)).Append(": ").Append(Esc(doc.ConnectionLabel));
        }

        // Provider is written by its enum name, followed by tool name and version joined by a
        // single space.
        sb.Append(" · ").Append(Esc(doc.Provider.ToString()))
          .Append(" · ").Append(Esc(doc.ToolName)).Append(' ').Append(Esc(doc.ToolVersion));
        sb.Append("</p>");

        // The excluded list comes from the options, not from the document. Turning off only
        // storage and DDL prints the Storage label, then the Ddl label, joined by ", ".
        var excluded = ExcludedNames(opt, t);
        if (excluded.Count > 0)
        {
            sb.Append("<p class=\"excluded\">")
              .Append(Esc(t.Excluded)).Append(": ").Append(Esc(string.Join(", ", excluded)))
              .Append("</p>");
        }

        sb.Append("</header>");
    }

    /// <summary>
    /// The order of these checks fixes the order of names on the cover. It differs from the section
    /// order in AppendTable, where Comment comes first and ForeignKeys precede Constraints.
    /// </summary>
    private static List<string> ExcludedNames(SpecHtmlOptions opt, SpecHtmlLabels t)
    {
        var names = new List<string>();
        if (!opt.IncludeColumns)
        {
            names.Add(t.Columns);
        }

        if (!opt.IncludeIndexes)
        {
            names.Add(t.Indexes);
        }

        if (!opt.IncludeConstraints)
        {
            names.Add(t.Constraints);
        }

        if (!opt.IncludeComments)
        {
            // The same Comment label heads the table-comment section in AppendTable, so the cover
            // names exactly the heading that was hidden.
            names.Add(t.Comment);
        }

        if (!opt.IncludeForeignKeys)
        {
            names.Add(t.ForeignKeys);
        }

        if (!opt.IncludePartitions)
        {
            names.Add(t.Partitions);
        }

        if (!opt.IncludeStorage)
        {
            names.Add(t.Storage);
        }

        if (!opt.IncludeStatistics)
        {
            names.Add(t.Statistics);
        }

        if (!opt.IncludeDdl)
        {
            names.Add(t.Ddl);
        }

        return names;
    }

    // ───────────────────────────── 객체별 스택 ─────────────────────────────

    private static void AppendTable(StringBuilder sb, TableSpec table, SpecHtmlOptions opt, SpecHtmlLabels t)
    {
        sb.Append("<section class=\"obj\">");
        // The heading is the table name's ToString text, encoded.
        sb.Append("<h2>").Append(Esc(table.Name.ToString())).Append("</h2>");

        // Each Include flag gates one subsection. A disabled subsection writes nothing at all, not
        // even a state line; the cover records its absence instead.
        if (opt.IncludeComments)
        {
            AppendTextSection(sb, t.Comment, table.TableComment, t);
        }

        if (opt.IncludeColumns)
        {
            AppendColumns(sb, table, t);
        }

        if (opt.IncludeIndexes)
        {
            AppendIndexes(sb, table, t);
        }

        if (opt.IncludeForeignKeys)
        {
            AppendForeignKeys(sb, table, t);
        }

        if (opt.IncludeConstraints)
        {
            AppendConstraints(sb, table, t);
        }

        if (opt.IncludePartitions)
        {
            AppendPartitions(sb, table, t);
        }

        if (opt.IncludeStorage)
        {
            AppendStorage(sb, table, t);
        }

        if (opt.IncludeStatistics)
        {
            AppendStatistics(sb, table, t);
        }

        if (opt.IncludeDdl)
        {
            AppendDdl(sb, table, t);
        }

        sb.Append("</section>");
    }

    private static void AppendUnknownEntry(StringBuilder sb, SpecEntry entry)
    {
        // Only the name and the entry type's enum name are shown; no content of the entry is
        // rendered.
        sb.Append("<section class=\"obj\"><h2>").Append(Esc(entry.Name.ToString())).Append("</h2>");
        sb.Append("<p class=\"state\">").Append(Esc(entry.Type.ToString())).Append("</p></section>");
    }

    /// <summary>
    /// 복잡도(난이도) 대상 요약 표 — 대상 하나에 한 행.
    /// 요약어는 <see cref="VerdictText"/> 를 쓴다.
    /// </summary>
    private static void AppendComplexityList(StringBuilder sb, IReadOnlyList<ComplexityEntry> entries)
    {
        // The heading carries the entry count, for example "(5)" for five entries.
        sb.Append("<section class=\"obj cx\"><h2>")
          .Append(Esc(ComplexityTitle))
          .Append(" (").Append(entries.Count).Append(")</h2>");
        sb.Append("<table class=\"cxlist\"><thead><tr>");
        foreach (var c in CxCols)
        {
            sb.Append("<th>").Append(Esc(c)).Append("</th>");
        }

        sb.Append("</tr></thead><tbody>");
        foreach (var e in entries)
        {
            // Only the first value of each result feeds the row. A result with no values gives
            // null, which produces an all-empty metric row.
            var row = e.Result.Values.Count > 0 ? e.Result.Values[0] : null;
            sb.Append("<tr>");
            // A null schema prints as an empty cell.
            Cell(sb, e.Name.Schema ?? string.Empty);
            Cell(sb, e.Name.Name);
            Cell(sb, e.Type.ToString());
            if (row is null)
            {
                // Pads from index 3 to the header length, so the row always has as many cells as
                // CxCols has headers (22): 3 written cells plus 19 empty ones. The bound comes
                // from CxCols, so adding a header keeps this branch aligned automatically.
                for (var i = 3; i < CxCols.Length; i++)
                {
                    Cell(sb, string.Empty);
                }

                sb.Append("</tr>");
            }
            else
            {
                // From here the cells must follow CxCols in order, one per header. Adding a column
                // needs a header and a matching Cell call here, or every later column shifts left.
                Cell(sb, VerdictText(row.Verdict));
                // A GradedLowerBound verdict means the grade is a lower bound, so " 이상" is appended. For
                // example, 12 becomes "12 이상". A missing grade prints an empty cell.
                Cell(sb, row.Grade is { } g
                    ? (row.Verdict == ComplexityVerdictKind.GradedLowerBound
                        ? g.ToString(CultureInfo.InvariantCulture) + " 이상"
                        : g.ToString(CultureInfo.InvariantCulture))
                    : string.Empty);
                Cell(sb, row.GradeBasis);
                Cell(sb, row.Cc);
                Cell(sb, row.Cog);
                Cell(sb, row.Nest);
                Cell(sb, row.Loc);
                Cell(sb, row.CcLexicalNote);
                Cell(sb, row.Recursion);
                Cell(sb, row.EmbeddedSqlCount);
                // MemberCount is the only numeric field formatted here, using the invariant
                // culture; the other metrics arrive as strings.
                Cell(sb, row.MemberCount.ToString(CultureInfo.InvariantCulture));
                Cell(sb, row.WorstMember);
                Cell(sb, row.ViewRefs);
                Cell(sb, row.SubqDepth);
                Cell(sb, row.PredCount);
                Cell(sb, row.SetOps);
                Cell(sb, row.ViewDepth);
                Cell(sb, row.Status);
                Cell(sb, row.ReasonText);
                sb.Append("</tr>");
            }
        }

        sb.Append("</tbody></table></section>");
    }

    private static void AppendComplexityLegend(StringBuilder sb)
    {
        sb.Append("<section class=\"obj cx\"><h2>")
          .Append(Esc("1~20 등급 범례"))
          .Append("</h2>");
        // The fixed legend text states the grade formula. Band 2 with sub-step 3 gives 4·2+3+1 =
        // 12; band 0 with sub-step 0 gives 1, and band 4 with sub-step 3 gives 20.
        sb.Append("<p class=\"meta\">")
          .Append(Esc("등급 = 4·밴드(B 0~4) + 세분(s 0~3) + 1 → 1~20. 아래 표는 각 밴드의 지표 경계와 그 밴드가 덮는 등급 범위예요. 여러 지표 중 가장 높은 밴드가 등급을 정해요(worst-of). 재귀/순환·GROUP BY 집계는 세분 +1, LOC>1000 은 등급 +4(상한 20)."))
          .Append("</p>");
        // Headers and band rows come from ComplexityLegend, so the boundaries shown here follow
        // that class rather than this text.
        AppendMetaTable(sb, ComplexityLegend.Headers, ComplexityLegend.BandRows());
        sb.Append("<h3>").Append(Esc("차이·한계")).Append("</h3><ul>");
        foreach (var limitation in ComplexityLegend.Limitations)
        {
            sb.Append("<li>").Append(Esc(limitation)).Append("</li>");
        }

        sb.Append("</ul>");
        sb.Append("</section>");
    }

    private static void AppendComplexityProvenance(StringBuilder sb)
    {
        sb.Append("<section class=\"obj cx\"><h2>")
          .Append(Esc("등급 전거"))
          .Append("</h2>");
        // Uses the same generic table writer as the legend, with provenance headers and rows from
        // ComplexityLegend.
        AppendMetaTable(sb, ComplexityLegend.ProvenanceHeaders, ComplexityLegend.ProvenanceRows());
        sb.Append("</section>");
    }

    private static void AppendMetaTable(
        StringBuilder sb,
        IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // No padding or length check is done, so each row shows exactly as many cells as it holds,
        // whatever the header count.
        sb.Append("<table><thead><tr>");
        foreach (var h in headers)
        {
            sb.Append("<th>").Append(Esc(h)).Append("</th>");
        }

        sb.Append("</tr></thead><tbody>");
        foreach (var r in rows)
        {
            sb.Append("<tr>");
            foreach (var v in r)
            {
                Cell(sb, v);
            }

            sb.Append("</tr>");
        }

        sb.Append("</tbody></table>");
    }

    private static void Cell(StringBuilder sb, string value)
    {
        // A null value becomes an empty cell instead of reaching the encoder.
        sb.Append("<td>").Append(Esc(value ?? string.Empty)).Append("</td>");
    }

    /// <summary>
    /// Public, so other renderers can reuse the same verdict words. Any value outside the four
    /// named cases, including an undefined cast, falls back to "모름".
    /// </summary>
    public static string VerdictText(Core.Analysis.Complexity.ComplexityVerdictKind verdict)
        => verdict switch
        {
            ComplexityVerdictKind.Graded => "정상",
            ComplexityVerdictKind.GradedLowerBound => "하한≥",
            ComplexityVerdictKind.Undetermined => "미판정",
            ComplexityVerdictKind.NotAnalyzable => "분석불가",
            _ => "모름",
        };

    private static void AppendColumns(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        var section = table.Columns;
        // When the section is not Ok, OpenSection has already written the state line and closed
        // the div, so returning is all that is left.
        if (!OpenSection(sb, t.Columns, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        sb.Append("<table><thead><tr>")
          .Append("<th>").Append(Esc(t.ColNo)).Append("</th>")
          .Append("<th>").Append(Esc(t.ColName)).Append("</th>")
          .Append("<th>").Append(Esc(t.ColType)).Append("</th>")
          .Append("<th>").Append(Esc(t.ColNullable)).Append("</th>")
          .Append("<th>").Append(Esc(t.ColKey)).Append("</th>")
          .Append("<th>").Append(Esc(t.ColComment)).Append("</th>")
          .Append("</tr></thead><tbody>");
        // The first cell is a 1-based counter in enumeration order, not a column position read
        // from the database.
        var n = 0;
        foreach (var column in section.Values)
        {
            n++;
            sb.Append("<tr>")
              .Append("<td>").Append(n).Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(column.Info.ColumnName)).Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(TypeText(column))).Append("</td>")
              .Append("<td>").Append(column.Info.IsNullable ? "Y" : "N").Append("</td>")
              .Append("<td>").Append(KeyText(column)).Append("</td>")
              .Append("<td>").Append(Esc(column.Comment ?? string.Empty)).Append("</td>")
              .Append("</tr>");
        }

        // The closing div matches the one OpenSection left open.
        sb.Append("</tbody></table></div>");
    }

    /// <summary>
    /// Precision wins over length. Precision 10 with scale 2 gives "NUMBER(10,2)"; with scale 0 or
    /// null it gives "NUMBER(10)". With no precision, a length of 50 gives "VARCHAR2(50)", and a
    /// null or zero length gives the bare type name.
    /// </summary>
    private static string TypeText(ColumnSpec c)
    {
        var info = c.Info;
        if (info.Precision is { } p)
        {
            return info.Scale is { } s and not 0
                ? $"{info.DataType}({p},{s})"
                : $"{info.DataType}({p})";
        }

        return info.Length is > 0 and { } len
            ? $"{info.DataType}({len})"
            : info.DataType;
    }

    /// <summary>
    /// Returns only fixed strings, which is why the caller appends it without encoding.
    /// </summary>
    private static string KeyText(ColumnSpec c)
    {
        if (c.IsPrimaryKey && c.IsForeignKey)
        {
            return "PK,FK";
        }

        if (c.IsPrimaryKey)
        {
            return "PK";
        }

        return c.IsForeignKey ? "FK" : string.Empty;
    }

    private static void AppendIndexes(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        var section = table.Indexes;
        if (!OpenSection(sb, t.Indexes, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        sb.Append("<table><thead><tr>")
          .Append("<th>").Append(Esc(t.IdxName)).Append("</th>")
          .Append("<th>").Append(Esc(t.IdxUnique)).Append("</th>")
          .Append("<th>").Append(Esc(t.IdxColumns)).Append("</th>")
          .Append("</tr></thead><tbody>");
        foreach (var index in section.Values)
        {
            // Key columns are sorted by Position. A column whose Descending is exactly true gets "
            // DESC"; null and false add nothing. Positions 2 for B (descending) and 1 for A give
            // "A, B DESC".
            var cols = string.Join(", ", index.Columns
                .OrderBy(c => c.Position)
                .Select(c => c.Descending == true ? c.ColumnName + " DESC" : c.ColumnName));
            sb.Append("<tr>")
              .Append("<td class=\"id\">").Append(Esc(index.IndexName)).Append("</td>")
              .Append("<td>").Append(index.IsUnique ? "Y" : "N").Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(cols)).Append("</td>")
              .Append("</tr>");
        }

        sb.Append("</tbody></table></div>");
    }

    private static void AppendForeignKeys(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        var section = table.OutgoingForeignKeys;
        if (!OpenSection(sb, t.ForeignKeys, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        sb.Append("<table><thead><tr>")
          .Append("<th>").Append(Esc(t.FkName)).Append("</th>")
          .Append("<th>").Append(Esc(t.FkFrom)).Append("</th>")
          .Append("<th>").Append(Esc(t.FkTo)).Append("</th>")
          .Append("</tr></thead><tbody>");
        foreach (var fk in section.Values)
        {
            // The pairs are sorted once and reused for both sides, so the from-list and to-list
            // line up position by position, for example "a, b" against "T(x, y)".
            var pairs = fk.Columns.OrderBy(p => p.Position).ToList();
            sb.Append("<tr>")
              .Append("<td class=\"id\">").Append(Esc(fk.ConstraintName)).Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(string.Join(", ", pairs.Select(p => p.FromColumn))))
              .Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(fk.ToTable.ToString()))
              .Append('(').Append(Esc(string.Join(", ", pairs.Select(p => p.ToColumn)))).Append(')')
              .Append("</td></tr>");
        }

        sb.Append("</tbody></table></div>");
    }

    private static void AppendConstraints(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        var section = table.UniqueAndCheckConstraints;
        if (!OpenSection(sb, t.Constraints, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        // The name and type columns reuse the ColName and ColType labels rather than labels of
        // their own.
        sb.Append("<table><thead><tr>")
          .Append("<th>").Append(Esc(t.ColName)).Append("</th>")
          .Append("<th>").Append(Esc(t.ColType)).Append("</th>")
          .Append("<th>").Append(Esc(t.ConstraintColumns)).Append("</th>")
          .Append("<th>").Append(Esc(t.ConstraintCondition)).Append("</th>")
          .Append("</tr></thead><tbody>");
        foreach (var c in section.Values)
        {
            // A null or empty column list gives an empty cell, as for check constraints without
            // columns.
            var cols = c.Columns is { Count: > 0 }
                ? string.Join(", ", c.Columns)
                : string.Empty;
            sb.Append("<tr><td class=\"id\">").Append(Esc(c.ConstraintName)).Append("</td>")
              .Append("<td>").Append(Esc(c.ConstraintType)).Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(cols)).Append("</td>")
              .Append("<td>").Append(Esc(c.SearchCondition ?? string.Empty)).Append("</td></tr>");
        }

        sb.Append("</tbody></table></div>");
    }

    private static void AppendPartitions(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        var section = table.Partitions;
        if (!OpenSection(sb, t.Partitions, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        sb.Append("<table><thead><tr>")
          .Append("<th>").Append(Esc(t.PartName)).Append("</th>")
          .Append("<th>").Append(Esc(t.PartHighValue)).Append("</th>")
          .Append("<th>").Append(Esc(t.PartMethod)).Append("</th>")
          .Append("<th>").Append(Esc(t.PartKeyColumns)).Append("</th>")
          .Append("<th>").Append(Esc(t.PartSegmentCreated)).Append("</th>")
          .Append("</tr></thead><tbody>");
        // Partitions with no position sort last through int.MaxValue. OrderBy is stable, so ties
        // keep their input order.
        foreach (var p in section.Values.OrderBy(p => p.Position ?? int.MaxValue))
        {
            sb.Append("<tr>")
              .Append("<td class=\"id\">").Append(Esc(p.PartitionName)).Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(p.HighValue ?? string.Empty)).Append("</td>")
              .Append("<td>").Append(Esc(p.Method ?? string.Empty)).Append("</td>")
              .Append("<td class=\"id\">").Append(Esc(p.KeyColumns ?? string.Empty)).Append("</td>")
              .Append("<td>")
              .Append(p.SegmentCreated is { } b ? (b ? "Y" : "N") : string.Empty)
              .Append("</td>")
              .Append("</tr>");
        }

        sb.Append("</tbody></table></div>");
    }

    private static void AppendStorage(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        var section = table.Storage;
        if (!OpenSection(sb, t.Storage, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        sb.Append("<table><thead><tr>")
          .Append("<th>").Append(Esc(t.StorageTablespace)).Append("</th>")
          .Append("<th>").Append(Esc(t.StorageBytes)).Append("</th>")
          .Append("<th>").Append(Esc(t.StorageLobBytes)).Append("</th>")
          .Append("</tr></thead><tbody>");
        foreach (var s in section.Values)
        {
            sb.Append("<tr>")
              .Append("<td class=\"id\">").Append(Esc(s.Tablespace ?? string.Empty)).Append("</td>")
              .Append("<td>")
              .Append(s.SpaceAllocated is false
                  ? Esc(t.StorageNotAllocated)
                  : s.Bytes is { } b ? b.ToString(CultureInfo.InvariantCulture) : string.Empty)
              .Append("</td>")
              .Append("<td>")
              .Append(s.LobBytes is { } lb ? lb.ToString(CultureInfo.InvariantCulture) : string.Empty)
              .Append("</td>")
              .Append("</tr>");
        }

        sb.Append("</tbody></table></div>");
    }

    private static void AppendStatistics(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        var section = table.Statistics;
        if (!OpenSection(sb, t.Statistics, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        sb.Append("<table><thead><tr>")
          .Append("<th>").Append(Esc(t.StatsNumRows)).Append("</th>")
          .Append("<th>").Append(Esc(t.StatsLastAnalyzed)).Append("</th>")
          .Append("</tr></thead><tbody>");
        foreach (var s in section.Values)
        {
            sb.Append("<tr>")
              .Append("<td>").Append(s.NumRows is { } r ? r.ToString(CultureInfo.InvariantCulture) : string.Empty).Append("</td>")
              .Append("<td>")
              .Append(s.LastAnalyzed is { } la
                  ? Esc(la.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                  : Esc(t.StatsLastAnalyzedUnknown))
              .Append("</td>")
              .Append("</tr>");
        }

        sb.Append("</tbody></table></div>");
    }

    private static void AppendDdl(StringBuilder sb, TableSpec table, SpecHtmlLabels t)
    {
        // DDL goes into pre blocks; the CSS sets pre-wrap so long lines wrap instead of widening
        // the page.
        AppendTextSection(sb, t.Ddl, table.Ddl, t, preformatted: true);
    }

    private static void AppendTextSection(
        StringBuilder sb,
        string title,
        SpecSection<string> section,
        SpecHtmlLabels t,
        bool preformatted = false)
    {
        if (!OpenSection(sb, title, section.State, section.Reason, section.SourceLabel,
            section.Values.Count, t))
        {
            return;
        }

        // Each value becomes its own paragraph, or pre block when preformatted, in the section's
        // order.
        foreach (var value in section.Values)
        {
            if (preformatted)
            {
                sb.Append("<pre>").Append(Esc(value)).Append("</pre>");
            }
            else
            {
                sb.Append("<p>").Append(Esc(value)).Append("</p>");
            }
        }

        // Closes the div that OpenSection left open on success.
        sb.Append("</div>");
    }

    /// <summary>
    /// 절 머리를 쓴다. 내용이 있는 절이면 열어 둔 채 true 를, 아니면 상태 문구와 이유를 쓰고
    /// 절을 닫은 뒤 false 를 돌려준다.
    /// </summary>
    private static bool OpenSection(
        StringBuilder sb,
        string title,
        SpecSectionState state,
        string? reason,
        string? source,
        int count,
        SpecHtmlLabels t)
    {
        // The div is opened here for every state; on the non-Ok path this method closes it, and on
        // the Ok path the caller must close it.
        sb.Append("<div class=\"sec\"><h3>").Append(Esc(title));
        if (state == SpecSectionState.Ok)
        {
            // The count appears only for Ok. An Ok section with zero values shows "(0)" and still
            // returns true, so the caller renders a header-only table. An Empty state instead gets
            // its state line.
            sb.Append(" (").Append(count).Append(')');
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            // The source label sits inside the heading, styled smaller by the src class.
            sb.Append("<span class=\"src\">").Append(Esc(t.Source)).Append(' ').Append(Esc(source)).Append("</span>");
        }

        sb.Append("</h3>");
        if (state == SpecSectionState.Ok)
        {
            return true;
        }

        // For any state other than Ok, the state text explains why there is no content. The
        // optional reason follows it in the same paragraph.
        sb.Append("<p class=\"state\">").Append(Esc(StateText(state, t)));
        if (!string.IsNullOrWhiteSpace(reason))
        {
            // The reason follows the state text after one space, in the same paragraph.
            sb.Append(' ').Append(Esc(reason));
        }

        sb.Append("</p></div>");
        return false;
    }

    /// <summary>
    /// 내용 없는 절의 <i>이유</i> — 여러 상태는 "행이 0건"으로 같아 보이지만 뜻이 다르다
    /// (규칙5·규칙6).
    /// </summary>
    public static string StateText(SpecSectionState state, SpecHtmlLabels labels)
    {
        // Ok and any state not listed map to an empty string. OpenSection never passes Ok, because
        // it returns before reaching this call.
        ArgumentNullException.ThrowIfNull(labels);
        return state switch
        {
            SpecSectionState.Empty => labels.StateEmpty,
            SpecSectionState.NotCollected => labels.StateNotCollected,
            SpecSectionState.NotPermitted => labels.StateNotPermitted,
            SpecSectionState.NotSupported => labels.StateNotSupported,
            SpecSectionState.NotImplemented => labels.StateNotImplemented,
            SpecSectionState.Failed => labels.StateFailed,
            SpecSectionState.Unknown => labels.StateUnknown,
            _ => string.Empty,
        };
    }

    private static void AppendNotices(StringBuilder sb, SpecDocument doc, SpecHtmlLabels t)
    {
        // No notes means no heading and no list.
        if (doc.Notes.Count == 0)
        {
            return;
        }

        sb.Append("<section class=\"notices\"><h2>")
          .Append(Esc(t.Notices)).Append(" (").Append(doc.Notes.Count).Append(")</h2><ul>");
        foreach (var note in doc.Notes)
        {
            // Each note is its item in bold, a dash, and its explanation; the basis is added in a
            // small span only when it is not blank.
            sb.Append("<li><b>").Append(Esc(note.Item)).Append("</b> — ").Append(Esc(note.Why));
            if (!string.IsNullOrWhiteSpace(note.Basis))
            {
                sb.Append(" <span class=\"src\">").Append(Esc(note.Basis)).Append("</span>");
            }

            sb.Append("</li>");
        }

        sb.Append("</ul></section>");
    }

    // ───────────────────────────── CSS / 공통 ─────────────────────────────

    public const string ComplexityTitle = "복잡도(난이도) 등급";
    /// <summary>
    /// Header order here must match the cell order in AppendComplexityList, and its length drives
    /// the padding for rows without values.
    /// </summary>
    private static readonly string[] CxCols =
    [
        "스키마","이름","종류","판정","등급","등급 근거","CC","COG","NEST","LOC","참고(어휘 추정)",
        "재귀/순환","내장 SQL 문 수","멤버 수","최악 멤버","T","SUBQ","PRED","SET","DEP","상태","비고",
    ];

    /// <summary>
    /// 폰트 정의 + @page + 표 인쇄(제목 행 반복 요청·행 분할 방지) 스타일.
    /// </summary>
    private static string Css(SpecHtmlOptions opt)
    {
        // The Landscape option only switches the A4 orientation in the page rule.
        var orient = opt.Landscape ? "A4 landscape" : "A4 portrait";
        // Font-face rules come first, then page, body and table styles. The header group display
        // repeats table headings on each printed page, and the print media rule keeps table rows
        // from splitting across pages.
        return
            ReportFonts.FontFaceCss(opt.FontBaseUrl) +
            "@page{size:" + orient + ";margin:14mm}" +
            "body{font-family:" + SpecFontStack + ";font-size:10pt;line-height:1.45;color:#000;background:#fff;margin:0}" +
            "h1{font-size:16pt;margin:0 0 6px}" +
            "h2{font-size:13pt;margin:18px 0 6px;border-bottom:1px solid #000;padding-bottom:3px}" +
            "h3{font-size:11pt;margin:12px 0 4px}" +
            ".meta,.excluded{font-size:9pt;margin:2px 0}" +
            ".excluded{font-weight:bold}" +
            ".src{font-size:8pt;font-weight:normal;margin-left:8px}" +
            ".state{margin:2px 0 8px}" +
            ".id{font-family:" + SpecFontStack + ";font-variant-numeric:tabular-nums}" +
            "table{border-collapse:collapse;width:100%;margin:4px 0 10px}" +
            "th,td{border:1px solid #000;padding:3px 5px;text-align:left;vertical-align:top;word-break:break-word}" +
            "pre{white-space:pre-wrap;word-break:break-all;border:1px solid #000;padding:6px}" +
            "section.obj{page-break-inside:auto}" +
            "h2,h3{page-break-after:avoid}" +
            "thead{display:table-header-group}" +
            "@media print{body{background:#fff;color:#000}th,td{border-color:#000}tr{page-break-inside:avoid}}";
    }

    /// <summary>
    /// Encodes characters such as &lt;, &gt;, &amp; and quotes, so document text is shown as text
    /// and cannot open or close tags.
    /// </summary>
    private static string Esc(string s) => WebUtility.HtmlEncode(s);
}
