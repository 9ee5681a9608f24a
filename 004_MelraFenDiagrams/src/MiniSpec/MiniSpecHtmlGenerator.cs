/*
 * Builds one self-contained HTML "mini spec" page, with inline CSS and small scripts, from a
 * parsed PL/SQL object and optional column and key metadata. Generate writes the head and a stats
 * header, then chooses one of two layouts. An object with members gets a whole-package CRUD
 * matrix, a declaration table and a tab per member. Any other object gets a CRUD matrix, a call
 * flow, non-literal dynamic SQL and collapsible table details. Sections append to the builder in
 * call order, so the order of calls is the order on the page, and names and SQL text are escaped
 * with H before they enter the markup.
 */
using System.Text;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// 분석 결과 -> Mini Spec HTML 생성기
/// 패키지: 전체 CRUD 매트릭스 + 패키지 선언 + 멤버별 탭
/// 단독 객체: CRUD 매트릭스 + 흐름 + 테이블 상세
/// </summary>
public class MiniSpecHtmlGenerator
{
    /// <summary>
    /// Returns the complete HTML document as one string. columnInfos is used only by the standalone
    /// layout, and the key data is read only there as well.
    /// </summary>
    public string Generate(
        PlSqlObject obj,
        Dictionary<string, List<ColumnInfo>>? columnInfos = null,
        Dictionary<string, TableKeyInfo>? keyInfos = null)
    {
        // Reserves 65536 characters up front, so a large report resizes the buffer fewer times.
        var sb = new StringBuilder(65536);
        // HtmlHead opens html, body and main, so it must be written first; the closing tags come
        // at the end of this method.
        sb.Append(HtmlHead(obj.Name));
        AppendObjHeader(sb, obj);

        // Having any member is what selects the package layout. An object with zero members, such
        // as a single procedure, takes the standalone layout instead.
        if (obj.Members.Count > 0)
            GeneratePackage(sb, obj, keyInfos);
        else
            GenerateStandalone(sb, obj, columnInfos, keyInfos);

        // Closes the main, body and html elements that HtmlHead left open.
        sb.Append("</main></body></html>");
        return sb.ToString();
    }

    // ===== 헤더 =====
    private static void AppendObjHeader(StringBuilder sb, PlSqlObject obj)
    {
        // Distinct compares the table names exactly as given, with no uppercasing, before counting
        // them.
        var tables  = obj.TableAccesses.Select(t => t.TableName).Distinct().Count();
        // The dynamic SQL and call counts are shown only when they are above zero, as the
        // conditional spans below show.
        var dynamic = obj.DynamicSqlAccesses.Count;
        var calls   = obj.ProcedureCalls.Count;

        // The SELECT and DML figures split every table access in two: any access type other than
        // Select is counted as DML. For example, two Selects and one Update give SELECT 2건 and DML
        // 1건.
        sb.Append($@"<header class=""obj-hdr"">
  <div class=""obj-title"">
    <span class=""obj-icon"">⬡</span>
    <span class=""obj-name"">{H(obj.Name)}</span>
    <span class=""obj-badge"">{obj.Type}</span>
  </div>
  <div class=""obj-stats"">
    <span class=""stat""><span class=""dot dot-blue""></span>테이블 {tables}개</span>
    <span class=""stat""><span class=""dot dot-green""></span>SELECT {obj.TableAccesses.Count(t => t.AccessType == TableAccessType.Select)}건</span>
    <span class=""stat""><span class=""dot dot-red""></span>DML {obj.TableAccesses.Count(t => t.AccessType != TableAccessType.Select)}건</span>
    {(dynamic > 0 ? $"<span class='stat'><span class='dot dot-purple'></span>동적SQL {dynamic}건</span>" : "")}
    {(calls   > 0 ? $"<span class='stat'><span class='dot dot-amber'></span>호출 {calls}건</span>" : "")}
  </div>
</header>");
    }

    // ===== 패키지 =====
    private static void GeneratePackage(
        StringBuilder sb,
        PlSqlObject pkg,
        Dictionary<string, TableKeyInfo>? keyInfos)
    {
        // 전체 CRUD 매트릭스
        AppendCrudSection(sb, pkg.TableAccesses, "패키지 전체 CRUD 매트릭스");

        // 패키지 선언
        if (pkg.PackageDeclarations.Count > 0)
        {
            // The declarations table is written only when the package has at least one
            // declaration. Kind is uppercased for display, and rows are numbered from 1.
            sb.Append(@"<section class=""card"">
  <div class=""card-hdr""><span class=""card-icon"">§</span>
    <span class=""card-title"" style=""color:#FDE68A"">패키지 선언</span>
  </div>
  <table>
    <thead><tr><th>#</th><th>이름</th><th>종류</th><th>데이터 타입</th></tr></thead>
    <tbody>");
            int di = 1;
            foreach (var d in pkg.PackageDeclarations)
                sb.Append($"<tr><td class='idx'>{di++}</td><td class='col-name'>{H(d.Name)}</td><td style='color:#94A3B8'>{H(d.Kind.ToString().ToUpper())}</td><td class='col-type'>{H(d.DataType)}</td></tr>");
            sb.Append("</tbody></table></section>");
        }

        // 멤버 탭
        var allMembers = pkg.Members;
        // Buttons and panels are collected in two separate builders and joined later. Their i-th
        // entries must stay paired, because showTab matches them by position.
        var tabBtns  = new StringBuilder();
        var tabPanels = new StringBuilder();

        for (int i = 0; i < allMembers.Count; i++)
        {
            var m = allMembers[i];
            // Functions get the ƒ icon and a violet accent, and other members get ⚙ and blue. The
            // accent is passed to the CSS as the --tc variable.
            var icon = m.IsFunction  ? "ƒ" : "⚙";
            // A member with a return type shows it, for example "→ NUMBER". Otherwise it shows its
            // parameter count, for example "2p" for two parameters.
            var typeLabel = !string.IsNullOrEmpty(m.ReturnType) ? "→ " + m.ReturnType : $"{m.Parameters.Count}p";
            var accentColor = m.IsFunction ? "#C4B5FD" : "#93C5FD";

            // Only the first button and the first panel get the active class, so the first member
            // is visible when the page opens.
            tabBtns.Append($@"<button class=""tab-btn{(i == 0 ? " active" : "")}"" onclick=""showTab({i})"" style=""--tc:{accentColor}"">
  <span class=""t-icon"">{icon}</span>
  <span class=""t-name"">{H(m.Name)}</span>
  <span class=""t-det"">{H(typeLabel)}</span>
</button>");

            // 패널 내용
            var panel = new StringBuilder();

            // The parameter table appears only when the member has parameters. Rows are numbered
            // from 1 in declaration order.
            if (m.Parameters.Count > 0)
            {
                panel.Append(@"<div class=""sub-sec"">
  <div class=""sub-hdr"">PARAMETERS</div>
  <table><thead><tr><th>#</th><th>파라미터</th><th>방향</th><th>데이터 타입</th></tr></thead><tbody>");
                int pi = 1;
                foreach (var p in m.Parameters)
                {
                    // Out parameters are shown in red, InOut in yellow, and every other direction
                    // in blue.
                    var dc = p.Direction == ParameterDirection.Out   ? "#FCA5A5"
                           : p.Direction == ParameterDirection.InOut ? "#FDE68A"
                           : "#9CDCFE";
                    panel.Append($"<tr><td class='idx'>{pi++}</td><td class='col-name'>{H(p.Name)}</td>" +
                                 $"<td><span style='color:{dc};font-weight:700;font-family:var(--code)'>{H(p.DirectionLabel)}</span></td>" +
                                 $"<td class='col-type'>{H(p.DataType)}</td></tr>");
                }
                panel.Append("</tbody></table></div>");
            }

            // Each panel gets its own CRUD card built from the member's own accesses. With no
            // accesses, the card shows the "접근 테이블 없음" message.
            AppendCrudSection(panel, m.TableAccesses, "CRUD 매트릭스");

            // Calls are sorted by source line, so the flow list reads in the order the calls
            // appear in the code.
            var calls = m.ProcedureCalls.OrderBy(c => c.LineNumber).ToList();
            if (calls.Count > 0)
                AppendFlowSection(panel, calls);

            // This note is added only when the member has no table accesses, no calls and no
            // parameters at all.
            if (m.TableAccesses.Count == 0 && calls.Count == 0 && m.Parameters.Count == 0)
                panel.Append("<div class='no-col'>테이블 접근 및 프로시저 호출 없음</div>");

            // Panel ids are tp0, tp1 and so on, in the same order as the buttons.
            tabPanels.Append($@"<div class=""tab-panel{(i == 0 ? " active" : "")}"" id=""tp{i}"">{panel}</div>");
        }

        // showTab(i) activates the i-th button and the i-th panel across the whole document. This
        // works because the page holds one tab layout, and its buttons and panels were appended in
        // matching order.
        sb.Append($@"<div class=""tab-layout"">
  <div class=""tab-sidebar"">{tabBtns}</div>
  <div class=""tab-content"">{tabPanels}</div>
</div>
<script>
function showTab(i){{
  document.querySelectorAll('.tab-btn').forEach((b,j)=>b.classList.toggle('active',j===i));
  document.querySelectorAll('.tab-panel').forEach((p,j)=>p.classList.toggle('active',j===i));
}}
</script>");
    }

    // ===== 단독 객체 =====
    private static void GenerateStandalone(
        StringBuilder sb,
        PlSqlObject obj,
        Dictionary<string, List<ColumnInfo>>? columnInfos,
        Dictionary<string, TableKeyInfo>? keyInfos)
    {
        // The standalone layout is made of the CRUD matrix, then the call flow, then dynamic SQL,
        // then the table details.
        AppendCrudSection(sb, obj.TableAccesses, "CRUD 매트릭스");

        // Ordered by line number, so the flow numbering 1, 2, 3 follows source position.
        var calls = obj.ProcedureCalls.OrderBy(p => p.LineNumber).ToList();
        if (calls.Count > 0)
            AppendFlowSection(sb, calls);

        // 동적 SQL
        var dynamicNonLiteral = obj.DynamicSqlAccesses.Where(d => !d.IsLiteral).ToList();
        // Only dynamic SQL whose IsLiteral is false is listed here. Each row shows the line and
        // the fragment, marked as decided at run time.
        if (dynamicNonLiteral.Count > 0)
        {
            sb.Append(@"<section class=""card"" style=""border-color:#7C3AED44"">
  <div class=""card-hdr""><span class=""card-icon"">⚡</span>
    <span class=""card-title"">동적 SQL — 런타임 결정</span>
    <span class=""badge badge-dyn"">EXECUTE IMMEDIATE</span>
  </div>
  <table><thead><tr><th>LINE</th><th>변수 / 구문</th><th>비고</th></tr></thead><tbody>");
            foreach (var d in dynamicNonLiteral)
                sb.Append($"<tr><td class='idx'>{d.LineNumber}</td><td class='col-name'><code>{H(d.SqlFragment)}</code></td><td class='val-none'>런타임 결정</td></tr>");
            sb.Append("</tbody></table></section>");
        }

        // Table details follow the other sections; when there are no table accesses they add
        // nothing at all, not even the toggle script.
        AppendTableDetails(sb, obj, columnInfos, keyInfos);
    }

    // ===== CRUD 매트릭스 =====
    private static void AppendCrudSection(StringBuilder sb,
        IEnumerable<TableAccess> accesses, string title)
    {
        // Accesses are grouped by the uppercased table name, so "emp" and "EMP" merge into one
        // row. For example, one Insert and two Selects on EMP give C=1 and R=2. The DYN mark
        // appears if any access in the group is dynamic, and the rows are sorted by name.
        var groups = accesses
            .GroupBy(t => t.TableName.ToUpper())
            .Select(g => new {
                Name = g.Key,
                C    = g.Count(x => x.AccessType == TableAccessType.Insert),
                R    = g.Count(x => x.AccessType == TableAccessType.Select),
                U    = g.Count(x => x.AccessType == TableAccessType.Update),
                D    = g.Count(x => x.AccessType == TableAccessType.Delete),
                IsDyn = g.Any(x => x.IsDynamic),
            })
            .OrderBy(g => g.Name)
            .ToList();

        sb.Append($@"<section class=""card crud-card"">
  <div class=""card-hdr"">
    <span class=""card-icon"">⊞</span>
    <span class=""card-title"">{H(title)}</span>
    {(groups.Count > 0 ? $"<span class='badge-cnt'>{groups.Count}개 테이블</span>" : "")}
  </div>");

        // With no groups, the card still renders with its header and a "no tables" note, and the
        // section is closed before returning.
        if (groups.Count == 0)
        {
            sb.Append("<div class='no-col'>접근 테이블 없음</div></section>");
            return;
        }

        sb.Append(@"<div class=""col-wrap"">
<table class=""crud-tbl"">
  <thead>
    <tr>
      <th class=""th-tbl"">테이블명</th>
      <th class=""th-c"">C<div class=""th-sub"">INSERT</div></th>
      <th class=""th-r"">R<div class=""th-sub"">SELECT</div></th>
      <th class=""th-u"">U<div class=""th-sub"">UPDATE</div></th>
      <th class=""th-d"">D<div class=""th-sub"">DELETE</div></th>
      <th class=""th-dyn"">DYN</th>
    </tr>
  </thead>
  <tbody>");

        foreach (var g in groups)
        {
            sb.Append($@"<tr>
  <td class=""tbl-nm"">{H(g.Name)}</td>
  <td class=""crud-c"">{CrudCell(g.C, "#FCA5A5", "#3B0A0A")}</td>
  <td class=""crud-r"">{CrudCell(g.R, "#7DD3FC", "#0C1F35")}</td>
  <td class=""crud-u"">{CrudCell(g.U, "#FDE68A", "#302000")}</td>
  <td class=""crud-d"">{CrudCell(g.D, "#F87171", "#400000")}</td>
  <td class=""crud-dyn"">{(g.IsDyn ? "<span class='dyn-mark'>⚡</span>" : "")}</td>
</tr>");
        }

        sb.Append("</tbody></table></div></section>");
    }

    /// <summary>
    /// A nonzero count becomes a colored pill, for example 3 on a tinted background, and zero
    /// becomes an em dash.
    /// </summary>
    private static string CrudCell(int count, string fg, string bg)
        => count > 0
            ? $"<span class='crud-cnt' style='color:{fg};background:{bg}'>{count}</span>"
            : "<span class='crud-empty'>—</span>";

    // ===== 흐름 제어 =====
    private static void AppendFlowSection(StringBuilder sb, IEnumerable<ProcedureCall> calls)
    {
        // Calls are numbered from 1 in the order they are given. The callers pass them already
        // sorted by line.
        sb.Append(@"<section class=""card"">
  <div class=""card-hdr""><span class=""card-icon"">▶</span>
    <span class=""card-title"">흐름 제어 — 프로시저 호출 순서</span>
  </div>
  <div class=""flow-list"">");
        int i = 1;
        foreach (var c in calls)
            sb.Append($@"<div class=""flow-row"">
  <span class=""flow-idx"">{i++}</span>
  <span class=""flow-line"">LINE {c.LineNumber}</span>
  <span class=""flow-arrow"">→</span>
  <span class=""flow-name"">{H(c.FullName)}</span>
</div>");
        sb.Append("</div></section>");
    }

    // ===== 테이블 상세 =====
    private static void AppendTableDetails(StringBuilder sb, PlSqlObject obj,
        Dictionary<string, List<ColumnInfo>>? columnInfos,
        Dictionary<string, TableKeyInfo>? keyInfos)
    {
        // Again groups by the uppercased name, but here the groups are sorted by first line of use
        // rather than by name. Each group keeps its distinct access types, whether any access is
        // dynamic, and its fragments in line order.
        var groups = obj.TableAccesses
            .GroupBy(t => t.TableName.ToUpper())
            .Select(g => new {
                Name    = g.Key,
                Types   = g.Select(x => x.AccessType).Distinct().OrderBy(x => x).ToList(),
                MinLine = g.Min(x => x.LineNumber),
                IsDynamic = g.Any(x => x.IsDynamic),
                Fragments = g.OrderBy(x => x.LineNumber)
                             .Select(x => (x.AccessType, x.SqlFragment, x.LineNumber, x.IsDynamic))
                             .ToList(),
            })
            .OrderBy(g => g.MinLine)
            .ToList();

        // Returning here skips both the section and the togD script. No header calls togD unless a
        // group exists.
        if (groups.Count == 0) return;

        sb.Append(@"<section class=""card"">
  <div class=""card-hdr"">
    <span class=""card-icon"">⬛</span>
    <span class=""card-title"">테이블 상세</span>
    <span style=""font-size:10px;color:var(--txt2);margin-left:auto"">▾ 클릭으로 펼치기</span>
  </div>");

        foreach (var g in groups)
        {
            // Lookups use the uppercased group name. An entry stored under another casing is found
            // only if the dictionary's comparer ignores case.
            var keyInfo    = keyInfos != null && keyInfos.TryGetValue(g.Name, out var ki) ? ki : null;
            var columns    = columnInfos != null && columnInfos.TryGetValue(g.Name, out var cols) ? cols : null;

            // Key flags are written onto the ColumnInfo objects from the caller's dictionary, so
            // those objects keep them after the call. When either the columns or the key info is
            // missing, any flags already on the columns are left as they were.
            if (columns != null && keyInfo != null)
            {
                foreach (var col in columns)
                {
                    // A column counts as PK when it is in the declared PK list. When the key
                    // source is Inferred, matching an inferred candidate also counts. Both checks
                    // ignore case.
                    col.IsPk = keyInfo.PkColumns.Contains(col.Name, StringComparer.OrdinalIgnoreCase)
                               || (keyInfo.Source == KeySource.Inferred && keyInfo.InferredPkCandidates.Contains(col.Name, StringComparer.OrdinalIgnoreCase));
                    // The first FK entry for the column supplies the referenced table. With no
                    // match, FkRefTable becomes an empty string, which the table below treats as
                    // "not a foreign key".
                    var fkInfo    = keyInfo.FkColumns.FirstOrDefault(
                                        f => string.Equals(f.Column, col.Name, StringComparison.OrdinalIgnoreCase));
                    col.FkRefTable = fkInfo?.RefTable ?? "";
                }
            }

            // The badge combines the access types: Select alone gives READ, Select plus any other
            // type gives READ/WRITE, and only non-Select types give WRITE. Any dynamic access
            // overrides all of these with the dynamic badge.
            var hasRead  = g.Types.Any(t => t == TableAccessType.Select);
            var hasWrite = g.Types.Any(t => t != TableAccessType.Select);
            var badge    = g.IsDynamic  ? "⚡ 동적" :
                           hasRead && hasWrite ? "READ/WRITE" :
                           hasRead  ? "READ" : "WRITE";
            var badgeCss = g.IsDynamic  ? "badge-dyn" :
                           hasRead && hasWrite ? "badge-rw" :
                           hasRead  ? "badge-r" : "badge-w";
            // The id is built from the table's position in the list. It has to match between the
            // onclick handler and the detail body id for togD to find the element.
            var detId = $"dtl_{groups.IndexOf(g)}";

            // The header calls togD with the same detId that the body below uses as its id. The
            // body starts hidden with display:none.
            sb.Append($@"<div class=""tbl-detail"">
  <div class=""tbl-hdr"" style=""cursor:pointer"" onclick=""togD('{detId}')"">
    <span class=""tbl-icon"">⬛</span>
    <span class=""tbl-name"">{H(g.Name)}</span>
    <span class=""badge {badgeCss}"">{badge}</span>
    {(keyInfo != null && keyInfo.Source == KeySource.Inferred ? "<span class='badge badge-inf'>키 유추</span>" : "")}
    <span class=""line-pill"">LINE {g.MinLine}</span>
    <span class=""line-pill"" style=""margin-left:auto"">▾</span>
  </div>
  <div class=""detail-body"" id=""{detId}"" style=""display:none"">");

            // Fragments that are empty or whitespace are skipped. Each one shown is labelled with
            // its access type, prefixed with ⚡ when dynamic, and its line number.
            foreach (var (type, sql, line, isDyn) in g.Fragments.Where(f => !string.IsNullOrWhiteSpace(f.SqlFragment)))
            {
                sb.Append($"<div class=\"sql-meta\">{H((isDyn ? "⚡ " : "") + type.ToString().ToUpper())} &mdash; LINE {line}</div>\n" +
                          $"<pre class=\"sql-code\">{H(sql)}</pre>");
            }

            // The column grid appears only when the column list exists and is not empty; otherwise
            // a notice asks for the data to be fetched again from Oracle.
            if (columns != null && columns.Count > 0)
            {
                sb.Append(@"<div class=""col-wrap"">
<table>
  <thead><tr><th>#</th><th>컬럼명</th><th>데이터 타입</th><th>Not Null</th><th>키</th><th>기본값</th></tr></thead>
  <tbody>");
                int ci = 1;
                foreach (var col in columns)
                {
                    // PK takes precedence over FK for both the row style and the key cell, so a
                    // column that is both shows only 🔑 PK.
                    var rowCss  = col.IsPk ? "pk-row" : !string.IsNullOrEmpty(col.FkRefTable) ? "fk-row" : "";
                    var keyHtml = col.IsPk ? "<span class='key-pk'>🔑 PK</span>" :
                                  !string.IsNullOrEmpty(col.FkRefTable) ? $"<span class='key-fk'>↗ FK › {H(col.FkRefTable)}</span>" :
                                  "<span class='key-none'>—</span>";
                    // Nullable true shows Y, and false shows N in red.
                    var nullHtml = col.Nullable ? "<span class='null-y'>Y</span>" : "<span class='null-n'>N</span>";
                    // A default that is null or empty shows a dash. Any other default is trimmed,
                    // escaped and shown as code.
                    var defHtml  = string.IsNullOrEmpty(col.DataDefault)
                        ? "<span class='val-none'>—</span>"
                        : $"<code class='val-def'>{H(col.DataDefault.Trim())}</code>";
                    sb.Append($@"<tr class=""{rowCss}"">
  <td class=""idx"">{ci++}</td><td class=""col-name"">{H(col.Name)}</td>
  <td class=""col-type"">{H(col.DataType)}</td>
  <td class=""col-null"">{nullHtml}</td><td class=""col-key"">{keyHtml}</td>
  <td class=""col-def"">{defHtml}</td>
</tr>");
                }
                sb.Append("</tbody></table></div>");
            }
            else
            {
                sb.Append("<div class='no-col'>⚠ 컬럼 정보 없음 — Oracle 연결 후 재조회</div>");
            }

            // Closes the detail-body div and the tbl-detail div opened for this table.
            sb.Append("</div></div>");
        }

        // togD switches the element between none and block. Because every body starts as none, the
        // first click expands it.
        sb.Append(@"</section>
<script>function togD(id){var b=document.getElementById(id);b.style.display=b.style.display==='none'?'block':'none';}</script>");
    }

    // ===== HTML 헤더 =====
    private static string HtmlHead(string name) => $@"<!DOCTYPE html>
<html lang=""ko"">
<head>
  <meta charset=""UTF-8""/>
  <title>{H(name)} — 미니 스펙</title>
  <style>
    :root{{
      --bg:#0F1117;--surf:#1A1C28;--surf2:#22253A;--bdr:#2D3252;
      --acc:#5B8AF5;--grn:#22C55E;--red:#EF4444;--amb:#F59E0B;--pur:#A78BFA;
      --txt:#E8EBF5;--txt2:#8895B3;--code:'Cascadia Code',Consolas,monospace;
    }}
    *{{box-sizing:border-box;margin:0;padding:0}}
    body{{background:var(--bg);color:var(--txt);font-family:'Segoe UI',sans-serif;font-size:13px}}
    main{{max-width:1200px;margin:0 auto;padding:20px}}

    .obj-hdr{{background:var(--surf);border:1px solid var(--bdr);border-radius:10px;
             padding:16px 20px;margin-bottom:16px;display:flex;align-items:center;gap:16px;flex-wrap:wrap}}
    .obj-title{{display:flex;align-items:center;gap:10px;flex:1}}
    .obj-icon{{font-size:22px;color:var(--acc)}}
    .obj-name{{font-size:18px;font-weight:700;color:var(--acc);font-family:var(--code)}}
    .obj-badge{{background:var(--surf2);color:var(--txt2);border:1px solid var(--bdr);
               border-radius:4px;padding:2px 8px;font-size:11px;font-weight:600;letter-spacing:.4px}}
    .obj-stats{{display:flex;gap:18px;flex-wrap:wrap}}
    .stat{{display:flex;align-items:center;gap:6px;font-size:12px;color:var(--txt2)}}
    .dot{{width:8px;height:8px;border-radius:50%;display:inline-block}}
    .dot-blue{{background:var(--acc)}}.dot-green{{background:var(--grn)}}
    .dot-red{{background:var(--red)}}.dot-purple{{background:var(--pur)}}.dot-amber{{background:var(--amb)}}

    .card{{background:var(--surf);border:1px solid var(--bdr);border-radius:10px;margin-bottom:16px;overflow:hidden}}
    .card-hdr{{background:var(--surf2);padding:10px 16px;display:flex;align-items:center;
              gap:8px;flex-wrap:wrap;border-bottom:1px solid var(--bdr)}}
    .card-icon{{font-size:14px;color:var(--txt2)}}
    .card-title{{font-weight:700;font-size:14px;color:#7DD3FC;font-family:var(--code);flex:1}}
    .badge-cnt{{background:var(--bg);border:1px solid var(--bdr);border-radius:20px;
               padding:1px 8px;font-size:10px;color:var(--txt2)}}

    .crud-tbl{{width:100%;border-collapse:collapse;font-size:13px}}
    .crud-tbl thead tr{{background:#141620}}
    .crud-tbl th{{padding:8px 14px;text-align:center;font-size:11px;font-weight:700;
                 color:var(--txt2);border-bottom:1px solid var(--bdr);letter-spacing:.5px}}
    .th-tbl{{text-align:left!important;min-width:160px}}
    .th-c{{color:#FCA5A5!important}}.th-r{{color:#7DD3FC!important}}
    .th-u{{color:#FDE68A!important}}.th-d{{color:#F87171!important}}.th-dyn{{color:#C4B5FD!important}}
    .th-sub{{font-size:9px;font-weight:400;letter-spacing:.2px;opacity:.65;margin-top:1px}}
    .crud-tbl td{{padding:9px 14px;border-bottom:1px solid #1E2235;vertical-align:middle;text-align:center}}
    .crud-tbl tr:last-child td{{border-bottom:none}}
    .crud-tbl tr:hover td{{background:#1C1F30}}
    .tbl-nm{{text-align:left!important;font-family:var(--code);font-weight:700;color:var(--txt)}}
    .crud-c,.crud-r,.crud-u,.crud-d{{width:80px}}
    .crud-dyn{{width:50px}}
    .crud-cnt{{display:inline-flex;align-items:center;justify-content:center;
              min-width:28px;height:24px;border-radius:6px;font-weight:700;font-size:13px;padding:0 6px}}
    .crud-empty{{color:#2D3252;font-size:16px}}
    .dyn-mark{{color:#C4B5FD;font-size:16px}}

    .flow-list{{padding:12px 16px;display:flex;flex-direction:column;gap:5px}}
    .flow-row{{display:flex;align-items:center;gap:10px;padding:6px 10px;
              background:var(--surf2);border-radius:6px;border-left:3px solid var(--grn)}}
    .flow-idx{{min-width:22px;height:22px;border-radius:50%;background:#1E3A2A;
              color:var(--grn);font-size:11px;font-weight:700;display:flex;align-items:center;justify-content:center}}
    .flow-line{{color:var(--txt2);font-family:var(--code);font-size:11px;min-width:72px}}
    .flow-arrow{{color:#334155}}
    .flow-name{{color:#86EFAC;font-family:var(--code);font-size:12px;font-weight:600}}

    .tab-layout{{display:flex;background:var(--surf);border:1px solid var(--bdr);border-radius:10px;
                margin-bottom:16px;overflow:hidden;min-height:300px}}
    .tab-sidebar{{width:200px;background:#141620;border-right:1px solid var(--bdr);
                 display:flex;flex-direction:column;flex-shrink:0;overflow-y:auto}}
    .tab-btn{{width:100%;background:none;border:none;border-bottom:1px solid #1E2235;
             padding:10px 12px;cursor:pointer;display:flex;flex-direction:column;
             gap:3px;text-align:left;color:#94A3B8;transition:background .1s}}
    .tab-btn:hover{{background:#1A1D2E}}
    .tab-btn.active{{background:#1E2D50;border-left:3px solid var(--tc,#5B8AF5)}}
    .t-icon{{font-size:14px;font-weight:700;color:var(--tc,#93C5FD)}}
    .t-name{{font-size:12px;font-weight:600;font-family:var(--code);
            white-space:nowrap;overflow:hidden;text-overflow:ellipsis;color:var(--tc,#93C5FD)}}
    .t-det{{font-size:10px;color:#475569;font-family:var(--code)}}
    .tab-btn.active .t-det{{color:var(--acc)}}
    .tab-content{{flex:1;overflow:auto;padding:16px}}
    .tab-panel{{display:none}}
    .tab-panel.active{{display:block}}

    .sub-sec{{background:var(--surf2);border-radius:8px;margin-bottom:12px;overflow:hidden;border:1px solid var(--bdr)}}
    .sub-hdr{{padding:5px 12px;font-size:10px;font-weight:700;color:var(--txt2);
             letter-spacing:.5px;background:#0D0F18;border-bottom:1px solid var(--bdr)}}

    .tbl-detail{{border-top:1px solid var(--bdr)}}
    .tbl-hdr{{background:var(--surf2);padding:10px 16px;display:flex;align-items:center;
             gap:8px;flex-wrap:wrap;border-bottom:1px solid var(--bdr)}}
    .tbl-icon{{font-size:14px;color:var(--txt2)}}
    .tbl-name{{font-weight:700;font-size:14px;color:#7DD3FC;font-family:var(--code);flex:1}}
    .line-pill{{background:var(--bg);border:1px solid var(--bdr);border-radius:20px;
               padding:1px 8px;font-size:10px;color:var(--txt2);font-family:var(--code)}}

    .sql-meta{{padding:4px 16px;font-size:10px;color:var(--txt2);background:#0D0F18;
              font-family:var(--code);border-top:1px solid var(--bdr);letter-spacing:.3px}}
    .sql-code{{padding:10px 16px;font-family:var(--code);font-size:12px;color:#86EFAC;
              background:#0D0F18;white-space:pre-wrap;word-break:break-word;
              line-height:1.7;border-bottom:1px solid var(--bdr)}}

    .col-wrap{{overflow-x:auto}}
    table{{width:100%;border-collapse:collapse;font-size:12px}}
    thead tr{{background:#151726}}
    th{{padding:8px 12px;text-align:left;font-size:10px;font-weight:600;
       color:var(--txt2);border-bottom:1px solid var(--bdr);white-space:nowrap;
       text-transform:uppercase;letter-spacing:.5px}}
    td{{padding:8px 12px;border-bottom:1px solid #1E2235;vertical-align:middle}}
    tr:last-child td{{border-bottom:none}}
    tr:hover td{{background:#1C1F30}}
    .pk-row td:first-child{{border-left:3px solid var(--amb)}}
    .fk-row td:first-child{{border-left:3px solid var(--pur)}}
    .idx{{color:var(--txt2);font-family:var(--code);font-size:11px;text-align:right;width:30px}}
    .col-name{{color:var(--txt);font-weight:600;font-family:var(--code)}}
    .col-type{{color:#93C5FD;font-family:var(--code)}}
    .col-null,.col-key,.col-def{{white-space:nowrap}}
    .null-n{{color:#FCA5A5;font-weight:700;font-family:var(--code)}}
    .null-y{{color:var(--txt2);font-family:var(--code)}}
    .key-pk{{color:var(--amb);font-weight:700}}
    .key-fk{{color:var(--pur);font-size:11px;font-weight:600}}
    .key-none{{color:var(--bdr)}}
    .val-def{{color:var(--txt2);font-family:var(--code);font-size:11px;
             background:var(--bg);border-radius:3px;padding:1px 4px}}
    .val-none{{color:var(--bdr)}}
    .no-col{{padding:12px 16px;color:var(--txt2);font-size:12px;font-style:italic}}

    .badge{{padding:2px 8px;border-radius:4px;font-size:10px;font-weight:700;letter-spacing:.5px;white-space:nowrap}}
    .badge-r  {{background:#1E3A5F33;color:#7DD3FC;border:1px solid #3B82F644}}
    .badge-w  {{background:#3B151533;color:#FCA5A5;border:1px solid #EF444444}}
    .badge-rw {{background:#2D1F0033;color:#FDE68A;border:1px solid #F59E0B44}}
    .badge-dyn{{background:#2E1B5E33;color:#C4B5FD;border:1px solid #7C3AED44}}
    .badge-inf{{background:#29200033;color:#FDE68A;border:1px solid #D9770644}}
  </style>
</head>
<body><main>";

    /// <summary>
    /// &amp; is replaced first so the entities added by the later replacements are not escaped a
    /// second time. For example, "a&lt;b" becomes "a&amp;lt;b" and not "a&amp;amp;lt;b".
    /// </summary>
    private static string H(string s) => s
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
