/*
 * Turns one parsed PL/SQL object into a self-contained HTML page with an SVG activity chart. The
 * chart has a START circle, a node for the object itself, one row per analysed step sorted by
 * source line, and an end circle. Steps come from table accesses, procedure calls and, for a plain
 * object, non-literal dynamic SQL, with optional key summaries looked up per table name. When the
 * object has members, each member gets its own SVG panel and step list, and a sidebar switches
 * between them. Both layouts serialise their step lists to JSON so the embedded script can show a
 * tooltip for the hovered node, and both size rows through NodeHeight and NotesBoxHeight.
 */
using System.Linq;
using System.Text;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.Diagrams.Activity;

/// <summary>
/// Holds no fields, so one instance can serve any number of calls.
/// </summary>
public class ActivityDiagramGenerator
{
    /// <summary>
    /// keyInfos is optional; when it is null, no PK/FK notes are added. An object with at least one
    /// member takes the package path, and then its own TableAccesses and ProcedureCalls are not
    /// drawn. Otherwise its steps are collected and laid out in a single SVG.
    /// </summary>
    public string GenerateHtml(PlSqlObject obj,
                               Dictionary<string, TableKeyInfo>? keyInfos = null)
    {
        // 멤버가 있는 경우 → 멤버별 다이어그램
        if (obj.Members.Count > 0)
            return GeneratePackageHtml(obj, keyInfos);

        var steps = CollectSteps(obj, keyInfos);
        return BuildHtml(obj.Name, obj.Type.ToString(), steps);
    }

    /// <summary>
    /// Merges three sources into one list. LINQ OrderBy is stable, so steps that share a line keep
    /// insertion order: table accesses first, then calls, then dynamic SQL.
    /// </summary>
    private static List<Step> CollectSteps(PlSqlObject obj,
                                           Dictionary<string, TableKeyInfo>? keyInfos)
    {
        var allSteps = new List<Step>();

        foreach (var t in obj.TableAccesses.OrderBy(t => t.LineNumber))
        {
            // The enum name is upper-cased for the label, so Select becomes SELECT.
            var type = t.AccessType.ToString().ToUpper();
            // IsDynamic takes priority over the access type when choosing the colour pair. Every
            // non-dynamic access other than Select shares the third pair.
            var (fill, stroke) = t.IsDynamic            ? ("#EDE9FE", "#7C3AED")
                               : t.AccessType == TableAccessType.Select ? ("#EFF6FF", "#2563EB")
                               : ("#FFF1F2", "#DC2626");

            // The LINE entry is always the first note. The page script uses notes starting with
            // LINE, PK or FK as tooltip notes and shows the first other note longer than 12
            // characters as SQL.
            var notes = new List<string> { $"LINE {t.LineNumber}" };

            // Key summaries are added only when a map was passed and has an entry for this table
            // name. Empty summaries are skipped, so no blank text lines are drawn.
            if (keyInfos != null && keyInfos.TryGetValue(t.TableName, out var ki))
            {
                if (!string.IsNullOrEmpty(ki.PkSummary)) notes.Add(ki.PkSummary);
                if (!string.IsNullOrEmpty(ki.FkSummary)) notes.Add(ki.FkSummary);
            }

            // Fragments longer than 72 characters are cut to 72 in total: a 100-character fragment
            // keeps its first 69 characters plus three dots.
            if (!string.IsNullOrEmpty(t.SqlFragment))
                notes.Add(t.SqlFragment.Length > 72 ? t.SqlFragment[..69] + "..." : t.SqlFragment);

            // Dynamic accesses get a lightning prefix, so a dynamic Select on table T reads ⚡
            // SELECT: T.
            var label = (t.IsDynamic ? "⚡ " : "") + type + ": " + t.TableName;
            allSteps.Add(new Step(t.LineNumber, label, notes.ToArray(), fill, stroke));
        }

        // Each call becomes a step whose only note is its line, with its own colour pair.
        foreach (var c in obj.ProcedureCalls.OrderBy(p => p.LineNumber))
            allSteps.Add(new Step(c.LineNumber, $"CALL: {c.FullName}",
                                  new[] { $"LINE {c.LineNumber}" },
                                  "#F0FDF4", "#15803D"));

        // Only dynamic SQL flagged as non-literal gets a step, with three fixed notes: the line, a
        // preview of the fragment and a fixed run-time message. The preview cap is tighter than
        // above, so a 40-character fragment shows 29 characters plus three dots.
        foreach (var d in obj.DynamicSqlAccesses.Where(d => !d.IsLiteral)
                                                .OrderBy(d => d.LineNumber))
        {
            var preview = d.SqlFragment.Length > 32 ? d.SqlFragment[..29] + "..." : d.SqlFragment;
            allSteps.Add(new Step(d.LineNumber, "⚡ EXECUTE IMMEDIATE",
                                  new[] { $"LINE {d.LineNumber}",
                                          $"변수: {preview}",
                                          "런타임 결정 (정적 분석 불가)" },
                                  "#F5F3FF", "#7C3AED"));
        }

        // This final sort interleaves all three sources by line; the per-source sorts above only
        // decide the order on ties.
        return allSteps.OrderBy(s => s.Line).ToList();
    }

    /// <summary>
    /// Draws a 520-wide SVG for one object and wraps it in a full page with zoom, SVG export and
    /// hover tooltips.
    /// </summary>
    private static string BuildHtml(string procName, string procType, List<Step> steps)
    {
        // The 110 covers the header, START and self node; each step adds the taller of node and
        // notes box plus an 18 gap; 60 covers the end. Three steps with two notes each give rows
        // of max(44, 42)+18 = 62, so 110+186+60 = 356, raised to the 480 minimum.
        int totalH = 110 + steps.Sum(s => Math.Max(NodeHeight(s), NotesBoxHeight(s)) + 18) + 60;
        int h = Math.Max(480, totalH);

        var g = new StringBuilder();
        // The id act-svg is the element expSvg serialises when exporting.
        g.AppendLine($"<svg id=\"act-svg\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {520} {h}\" width=\"{520}\" height=\"{h}\">");
        // Defines the arrowhead marker arr and the shadow filter sh, which Arrow and every node
        // refer to by url.
        g.AppendLine("""
          <defs>
            <marker id="arr" markerWidth="10" markerHeight="7" refX="9" refY="3.5" orient="auto">
              <polygon points="0 0,10 3.5,0 7" fill="#6366F1"/>
            </marker>
            <filter id="sh" x="-5%" y="-5%" width="115%" height="115%">
              <feDropShadow dx="0" dy="1" stdDeviation="2" flood-opacity=".10"/>
            </filter>
          </defs>
        """);

        g.AppendLine($"  <text x=\"{260}\" y=\"22\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"14\" font-weight=\"700\" fill=\"#1E293B\">{X(procName)} — 실행 흐름</text>");
        g.AppendLine($"  <text x=\"{260}\" y=\"38\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"11\" fill=\"#64748B\">&lt;&lt;{X(procType)}&gt;&gt;</text>");

        // Start node
        int y = 58;
        g.AppendLine($"  <circle cx=\"{155}\" cy=\"{y}\" r=\"14\" fill=\"#059669\" filter=\"url(#sh)\"/>");
        g.AppendLine($"  <text x=\"{155}\" y=\"{y+5}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"10\" font-weight=\"700\" fill=\"white\">START</text>");
        // After this step y is 80, so the arrow runs from 72, the bottom of the START circle at 58
        // with radius 14, to 80, the top of the self node.
        y += 22;
        Arrow(g, 155, y-22+14, 155, y);

        // Self node
        g.AppendLine($"  <rect x=\"{45}\" y=\"{y}\" width=\"{220}\" height=\"44\" rx=\"8\" fill=\"#DBEAFE\" stroke=\"#2563EB\" stroke-width=\"1.5\" filter=\"url(#sh)\"/>");
        g.AppendLine($"  <text x=\"{155}\" y=\"{y+18}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"12\" font-weight=\"700\" fill=\"#1E40AF\">{X(procName)}</text>");
        g.AppendLine($"  <text x=\"{155}\" y=\"{y+34}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"10\" fill=\"#3B82F6\">&lt;&lt;{X(procType)}&gt;&gt;</text>");
        // The self node is 44 tall at y=80. Adding 62 leaves the same 18 gap used between step
        // rows, so the first row starts at 142.
        y += 62;

        // With no steps, a placeholder message fills the space where rows would be, and the end
        // circle follows it.
        if (steps.Count == 0)
        {
            g.AppendLine($"  <text x=\"{155}\" y=\"{y+16}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"12\" fill=\"#94A3B8\">분석된 테이블/호출 없음</text>");
            y += 40;
        }

        int si = 0;
        foreach (var step in steps)
        {
            // Row height rh is the taller of the node, always 44, and the notes box.
            int nodeHeight = NodeHeight(step), notesHeight = NotesBoxHeight(step);
            int rh = Math.Max(nodeHeight, notesHeight);
            // The incoming arrow starts 16 above this row, just below the previous element, and
            // ends 4 inside it.
            Arrow(g, 155, y-18+2, 155, y+4);

            // Only the node box and label sit in the step-node group, numbered sn0, sn1 and so on
            // in step order. The script pairs the nth group with the nth entry of STEPS.
            g.AppendLine($"  <g id=\"sn{si}\" class=\"step-node\" style=\"cursor:pointer\">");
            g.AppendLine($"    <rect x=\"{45}\" y=\"{y}\" width=\"{220}\" height=\"{nodeHeight}\" rx=\"6\" fill=\"{step.Fill}\" stroke=\"{step.Stroke}\" stroke-width=\"1.5\" filter=\"url(#sh)\"/>");
            g.AppendLine($"    <text x=\"{155}\" y=\"{y+nodeHeight/2+5}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"12\" font-weight=\"700\" fill=\"{step.Stroke}\">{X(step.Label)}</text>");
            g.AppendLine("  </g>");

            // Centres the notes box vertically in the row. With one note the box is 42 tall
            // against an rh of 44, so it sits 1 lower. With four notes it is 66 tall, rh is 66 and
            // the offset is 0.
            int notesY = y + (rh - notesHeight) / 2;
            // Dashed connector from the node's right edge at 265 (45+220) to the notes box's left
            // edge at 285, joining their vertical centres.
            g.AppendLine($"  <line x1=\"{265}\" y1=\"{y+nodeHeight/2}\" x2=\"{285}\" y2=\"{notesY+notesHeight/2}\" stroke=\"#D97706\" stroke-width=\"0.8\" stroke-dasharray=\"3,2\"/>");
            g.AppendLine($"  <rect x=\"{285}\" y=\"{notesY}\" width=\"{215}\" height=\"{notesHeight}\" rx=\"4\" fill=\"#FFFBEB\" stroke=\"#D97706\" stroke-width=\"0.8\"/>");

            // Note baselines start 13 below the box top and are spaced 13 apart.
            int ay = notesY + 13;
            foreach (var note in step.Notes)
            {
                g.AppendLine($"  <text x=\"{291}\" y=\"{ay}\" font-family=\"'Cascadia Code',Consolas,monospace\" font-size=\"10\" fill=\"#374151\">{X(note)}</text>");
                ay += 13;
            }
            y += rh + 18;
            si++;
        }

        // Closing arrow. The end circle is centred at y+18 with radius 14, so its top is at y+4,
        // where the arrow ends.
        Arrow(g, 155, y-18+2, 155, y+4);
        g.AppendLine($"  <circle cx=\"{155}\" cy=\"{y+18}\" r=\"14\" fill=\"#DC2626\" filter=\"url(#sh)\"/>");
        g.AppendLine($"  <circle cx=\"{155}\" cy=\"{y+18}\" r=\"9\" fill=\"none\" stroke=\"white\" stroke-width=\"2\"/>");
        g.AppendLine("</svg>");

        var svgStr  = g.ToString();
        // The property names label, line and notes are the names the script reads from STEPS. The
        // array is in step order, matching the sn indices.
        var notesJs = System.Text.Json.JsonSerializer.Serialize(
            steps.Select(s => new { label = s.Label, line = s.Line, notes = s.Notes }));

        // With $$, only double-brace holes are interpolated, so the single braces of CSS and
        // JavaScript pass through literally. procName goes through H, which also escapes single
        // quotes, because it lands inside the quoted download filename in the script. The script
        // clamps zoom between 0.15 and 5, and the wheel listener is non-passive so it can stop the
        // page from scrolling.
        return $$"""
<!DOCTYPE html>
<html lang="ko">
<head>
  <meta charset="UTF-8"/>
  <title>{{H(procName)}} — 실행 흐름</title>
  <style>
    *{box-sizing:border-box;margin:0;padding:0}
    body{background:#F1F5F9;display:flex;flex-direction:column;height:100vh;overflow:hidden;font-family:'Segoe UI',sans-serif}
    #tb{background:#1E293B;padding:6px 12px;display:flex;align-items:center;gap:8px;flex-shrink:0}
    #tb h3{color:#7DD3FC;font-size:12px;flex:1;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
    button{background:#334155;color:#E2E8F0;border:1px solid #475569;border-radius:4px;padding:3px 10px;font-size:11px;cursor:pointer}
    button:hover{border-color:#7DD3FC;color:#7DD3FC}
    #cv{flex:1;overflow:auto;display:flex;align-items:flex-start;justify-content:center;padding:24px}
    #wp{transform-origin:top center;transition:transform .12s}
    /* ── 노드 hover/click 팝오버 ── */
    #tip{position:fixed;display:none;background:#1E293B;border:1px solid #38BDF8;border-radius:6px;
         padding:10px 14px;font-size:12px;color:#E2E8F0;pointer-events:none;
         max-width:320px;z-index:100;line-height:1.6;white-space:pre-wrap;font-family:'Cascadia Code',Consolas,monospace}
    #tip .t-lbl{color:#7DD3FC;font-weight:700;font-size:13px;margin-bottom:4px}
    #tip .t-note{color:#94A3B8;font-size:11px}
    #tip .t-sql{color:#A3E635;margin-top:4px;font-size:11px}
    .step-node:hover rect{filter:brightness(0.88)}
  </style>
</head>
<body>
  <div id="tb">
    <h3>{{H(procName)}} — 실행 흐름 (Activity)</h3>
    <button onclick="zm(1.15)">+ 확대</button>
    <button onclick="zm(0.87)">- 축소</button>
    <button onclick="rz()">↺ 리셋</button>
    <button onclick="expSvg()">⬇ SVG</button>
  </div>
  <div id="cv"><div id="wp">{{svgStr}}</div></div>
  <div id="tip"></div>
  <script>
    var sc=1,wp=document.getElementById('wp'),tip=document.getElementById('tip');
    var STEPS={{notesJs}};
    function zm(f){sc=Math.min(Math.max(sc*f,.15),5);wp.style.transform='scale('+sc+')';}
    function rz(){sc=1;wp.style.transform='';}
    function expSvg(){
      var xml=new XMLSerializer().serializeToString(document.getElementById('act-svg'));
      var a=document.createElement('a');
      a.href='data:image/svg+xml;charset=utf-8,'+encodeURIComponent(xml);
      a.download='{{H(procName)}}_activity.svg';a.click();
    }
    document.getElementById('cv').addEventListener('wheel',function(e){
      e.preventDefault();zm(e.deltaY<0?1.08:.93);
    },{passive:false});
    // ── 노드 이벤트 ──
    document.querySelectorAll('.step-node').forEach(function(el,i){
      el.addEventListener('mouseenter',function(e){
        var s=STEPS[i];if(!s)return;
        var sql=s.notes.find(function(n){return n.length>12&&!/^LINE|^PK|^FK/.test(n);})||'';
        tip.innerHTML='<div class="t-lbl">'+esc(s.label)+'</div>'+
          s.notes.filter(function(n){return /^LINE|^PK|^FK/.test(n);})
                 .map(function(n){return '<div class="t-note">'+esc(n)+'</div>';}).join('')+
          (sql?'<div class="t-sql">'+esc(sql)+'</div>':'');
        tip.style.display='block';moveTip(e);
      });
      el.addEventListener('mousemove',moveTip);
      el.addEventListener('mouseleave',function(){tip.style.display='none';});
    });
    function moveTip(e){
      var x=e.clientX+14,y=e.clientY-10;
      if(x+330>window.innerWidth)x=e.clientX-340;
      tip.style.left=x+'px';tip.style.top=y+'px';
    }
    function esc(s){return s.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');}
  </script>
</body>
</html>
""";
    }

    // ---------------------------------------------------------------
    // 패키지 전용: 멤버별 다이어그램
    // ---------------------------------------------------------------

    private string GeneratePackageHtml(PlSqlObject pkg,
                                       Dictionary<string, TableKeyInfo>? keyInfos)
    {
        // Builds one panel per member, in member order. Index i links the sidebar button show(i),
        // panel p{i}, zoom wrapper wp{i}, names[i] and ALL_STEPS[i]. The first member's button and
        // panel start active.
        var members = pkg.Members;

        // 각 멤버 SVG와 JS step 데이터 수집
        var svgs    = new StringBuilder();
        var navBtns = new StringBuilder();
        var stepsByMember = new List<string>();   // JSON 배열 (멤버당 1개)

        for (int i = 0; i < members.Count; i++)
        {
            var m     = members[i];
            var msteps = CollectMemberSteps(m, keyInfos);
            // Each SVG numbers its step groups from sn0 again, so an id alone does not identify
            // the member; the script resolves it through the panel currently shown.
            var (svgStr, stepsJson) = BuildSvgOnly(m.Name, m.MemberType, msteps);

            stepsByMember.Add(stepsJson);

            // Functions get one icon and other members another. The subtitle shows the return type
            // when there is one, and otherwise the parameter count, e.g. 3p.
            var icon = m.IsFunction ? "ƒ" : "⚙";
            var sub  = string.IsNullOrEmpty(m.ReturnType) ? $"{m.Parameters.Count}p"
                                                          : $"→ {m.ReturnType}";
            // Names and subtitles pass through X because they are placed in HTML text.
            navBtns.Append(
                $"<button class=\"mbtn{(i==0?" active":"")}\" onclick=\"show({i})\">\n" +
                $"  <span class=\"micon\">{X(icon)}</span>\n" +
                $"  <span class=\"mname\">{X(m.Name)}</span>\n" +
                $"  <span class=\"mdet\">{X(sub)}</span>\n" +
                $"</button>");
            svgs.Append(
                $"<div class=\"panel{(i==0?" active":"")}\" id=\"p{i}\">" +
                $"<div id=\"wp{i}\">{svgStr}</div></div>");
        }

        // Each entry is already a JSON array from BuildSvgOnly, so joining them with commas inside
        // brackets gives an array of arrays without serialising again.
        var allStepsJson = "[" + string.Join(",", stepsByMember) + "]";

        // Only the .active panel is displayed, and zoom is kept per member in scales[cur]. The
        // tooltip handlers are attached once to the document. On mouseover, the handler finds the
        // step-node under the pointer, reads its number from the sn id and looks it up in
        // ALL_STEPS for the shown member; this works because hidden panels cannot be hovered.
        // Tooltip text is set through textContent, so notes are not parsed as markup.
        return $$"""
<!DOCTYPE html>
<html lang="ko">
<head>
  <meta charset="UTF-8"/>
  <title>{{H(pkg.Name)}} — 실행 흐름</title>
  <style>
    *{box-sizing:border-box;margin:0;padding:0}
    body{background:#0F1117;display:flex;height:100vh;overflow:hidden;font-family:'Segoe UI',sans-serif}
    /* 사이드바 */
    #sb{width:200px;background:#1A1C28;border-right:1px solid #2D3252;display:flex;flex-direction:column;flex-shrink:0}
    #sb-hdr{padding:10px 12px;border-bottom:1px solid #2D3252;font-size:11px;font-weight:700;color:#7DD3FC;letter-spacing:.5px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
    .mbtn{width:100%;background:none;border:none;border-bottom:1px solid #1E2235;padding:9px 10px;cursor:pointer;display:flex;flex-direction:column;gap:2px;text-align:left;color:#94A3B8;transition:background .1s}
    .mbtn:hover{background:#22253A}
    .mbtn.active{background:#1E2D50;color:#93C5FD}
    .micon{font-size:14px;font-weight:700}
    .mname{font-size:12px;font-weight:600;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;color:inherit}
    .mdet{font-size:10px;color:#475569;font-family:'Cascadia Code',Consolas,monospace}
    .mbtn.active .mdet{color:#5B8AF5}
    /* 메인 */
    #main{flex:1;display:flex;flex-direction:column;overflow:hidden}
    #tb{background:#1E293B;padding:5px 12px;display:flex;align-items:center;gap:8px;flex-shrink:0;border-bottom:1px solid #2D3252}
    #tb h3{color:#7DD3FC;font-size:12px;flex:1;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
    button.act{background:#334155;color:#E2E8F0;border:1px solid #475569;border-radius:4px;padding:3px 9px;font-size:11px;cursor:pointer}
    button.act:hover{border-color:#7DD3FC;color:#7DD3FC}
    .panel{display:none;flex:1;overflow:auto;padding:20px;align-items:flex-start;justify-content:center}
    .panel.active{display:flex}
    .step-node rect{transition:filter .12s}
    .step-node:hover rect{filter:brightness(0.82)}
    #tip{position:fixed;display:none;background:#1E293B;border:1px solid #38BDF8;border-radius:6px;padding:8px 11px;font-family:'Segoe UI',sans-serif;font-size:12px;color:#E2E8F0;max-width:320px;pointer-events:none;z-index:9999;box-shadow:0 4px 16px rgba(0,0,0,.5)}
    #tip .tip-lbl{font-weight:700;color:#7DD3FC;margin-bottom:4px;word-break:break-all}
    #tip .tip-note{font-family:'Cascadia Code',Consolas,monospace;font-size:11px;color:#94A3B8;line-height:1.5}
  </style>
</head>
<body>
  <div id="sb">
    <div id="sb-hdr">📦 {{H(pkg.Name)}}</div>
    {{navBtns}}
  </div>
  <div id="main">
    <div id="tb">
      <h3 id="cur-title">{{H(pkg.Name)}} — 실행 흐름</h3>
      <button class="act" onclick="zm(1.15)">+ 확대</button>
      <button class="act" onclick="zm(0.87)">- 축소</button>
      <button class="act" onclick="rz()">↺ 리셋</button>
    </div>
    {{svgs}}
  </div>
  <div id="tip"><div class="tip-lbl" id="tip-lbl"></div><div class="tip-note" id="tip-note"></div></div>
  <script>
    var cur=0, scales=Array({{members.Count}}).fill(1);
    var names={{System.Text.Json.JsonSerializer.Serialize(members.Select(m => m.Name).ToArray())}};
    var ALL_STEPS={{allStepsJson}};
    var tip=document.getElementById('tip');
    function show(i){
      document.querySelectorAll('.mbtn').forEach((b,j)=>b.classList.toggle('active',j===i));
      document.querySelectorAll('.panel').forEach((p,j)=>p.classList.toggle('active',j===i));
      document.getElementById('cur-title').textContent=names[i]+' — 실행 흐름';
      cur=i;
    }
    function zm(f){scales[cur]=Math.min(Math.max(scales[cur]*f,.15),5);var wp=document.getElementById('wp'+cur);wp.style.transform='scale('+scales[cur]+')';}
    function rz(){scales[cur]=1;document.getElementById('wp'+cur).style.transform='';}
    document.addEventListener('mouseover',function(e){
      var g=e.target.closest('.step-node');
      if(!g)return;
      var idx=parseInt(g.id.replace('sn',''),10);
      var steps=ALL_STEPS[cur]||[];
      var s=steps[idx];
      if(!s)return;
      document.getElementById('tip-lbl').textContent=s.label;
      document.getElementById('tip-note').textContent=(s.notes||[]).join('\n');
      tip.style.display='block';
    });
    document.addEventListener('mousemove',function(e){
      if(tip.style.display==='none')return;
      var x=e.clientX+14, y=e.clientY+14;
      if(x+330>window.innerWidth)x=e.clientX-340;
      if(y+100>window.innerHeight)y=e.clientY-110;
      tip.style.left=x+'px'; tip.style.top=y+'px';
    });
    document.addEventListener('mouseout',function(e){
      var g=e.target.closest('.step-node');
      if(g && !g.contains(e.relatedTarget))tip.style.display='none';
    });
  </script>
</body>
</html>
""";
    }

    /// 멤버 하나의 Step 목록 수집
    private static List<Step> CollectMemberSteps(PlSqlMember member,
                                                 Dictionary<string, TableKeyInfo>? keyInfos)
    {
        // Applies the same table-access and call rules as CollectSteps to one member: colour pair,
        // LINE as the first note, optional PK/FK summaries and the 72-character fragment cap.
        // Member steps come from these two sources only, and table accesses come before calls on
        // equal lines.
        var allSteps = new List<Step>();

        foreach (var t in member.TableAccesses.OrderBy(t => t.LineNumber))
        {
            var (fill, stroke) = t.IsDynamic                          ? ("#EDE9FE", "#7C3AED")
                                : t.AccessType == TableAccessType.Select ? ("#EFF6FF", "#2563EB")
                                : ("#FFF1F2", "#DC2626");
            var notes = new List<string> { $"LINE {t.LineNumber}" };
            if (keyInfos != null && keyInfos.TryGetValue(t.TableName, out var ki))
            {
                if (!string.IsNullOrEmpty(ki.PkSummary)) notes.Add(ki.PkSummary);
                if (!string.IsNullOrEmpty(ki.FkSummary)) notes.Add(ki.FkSummary);
            }
            if (!string.IsNullOrEmpty(t.SqlFragment))
                notes.Add(t.SqlFragment.Length > 72 ? t.SqlFragment[..69] + "..." : t.SqlFragment);
            var label = (t.IsDynamic ? "⚡ " : "") + t.AccessType.ToString().ToUpper() + ": " + t.TableName;
            allSteps.Add(new Step(t.LineNumber, label, notes.ToArray(), fill, stroke));
        }

        foreach (var c in member.ProcedureCalls.OrderBy(p => p.LineNumber))
            allSteps.Add(new Step(c.LineNumber, $"CALL: {c.FullName}",
                                  new[] { $"LINE {c.LineNumber}" }, "#F0FDF4", "#15803D"));

        return allSteps.OrderBy(s => s.Line).ToList();
    }

    /// step 목록 → SVG 문자열 생성
    /// 반환: (svgString, stepsJson)
    private static (string SvgStr, string StepsJson) BuildSvgOnly(
        string procName, string procType, List<Step> steps)
    {
        // Uses the same height formula as BuildHtml. A member with no steps gets 170, which is
        // raised to 480.
        int totalH = 110 + steps.Sum(s => Math.Max(NodeHeight(s), NotesBoxHeight(s)) + 18) + 60;
        int h = Math.Max(480, totalH);

        var g = new System.Text.StringBuilder();
        // The svg has no id, and the colours suit the dark page; otherwise the header, START, self
        // node and end circle use the same coordinates as BuildHtml.
        g.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {520} {h}\" width=\"{520}\" height=\"{h}\">");
        g.AppendLine("""
          <defs>
            <marker id="arr" markerWidth="10" markerHeight="7" refX="9" refY="3.5" orient="auto">
              <polygon points="0 0,10 3.5,0 7" fill="#6366F1"/>
            </marker>
            <filter id="sh" x="-5%" y="-5%" width="115%" height="115%">
              <feDropShadow dx="0" dy="1" stdDeviation="2" flood-opacity=".10"/>
            </filter>
          </defs>
        """);

        g.AppendLine($"  <text x=\"{260}\" y=\"22\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"14\" font-weight=\"700\" fill=\"#E8EBF5\">{X(procName)}</text>");
        g.AppendLine($"  <text x=\"{260}\" y=\"38\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"11\" fill=\"#64748B\">&lt;&lt;{X(procType)}&gt;&gt;</text>");

        int y = 58;
        // Start
        g.AppendLine($"  <circle cx=\"{155}\" cy=\"{y}\" r=\"14\" fill=\"#059669\" filter=\"url(#sh)\"/>");
        g.AppendLine($"  <text x=\"{155}\" y=\"{y+5}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"10\" font-weight=\"700\" fill=\"white\">START</text>");
        y += 22;
        Arrow(g, 155, y - 22 + 14, 155, y);

        // Self node
        g.AppendLine($"  <rect x=\"{45}\" y=\"{y}\" width=\"{220}\" height=\"44\" rx=\"8\" fill=\"#1E3A5F\" stroke=\"#2563EB\" stroke-width=\"1.5\" filter=\"url(#sh)\"/>");
        g.AppendLine($"  <text x=\"{155}\" y=\"{y+18}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"12\" font-weight=\"700\" fill=\"#93C5FD\">{X(procName)}</text>");
        g.AppendLine($"  <text x=\"{155}\" y=\"{y+34}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"10\" fill=\"#3B82F6\">&lt;&lt;{X(procType)}&gt;&gt;</text>");
        y += 62;

        if (steps.Count == 0)
        {
            g.AppendLine($"  <text x=\"{155}\" y=\"{y+16}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"12\" fill=\"#475569\">분석된 테이블/호출 없음</text>");
            y += 40;
        }

        int si = 0;
        foreach (var step in steps)
        {
            int notesHeight = NotesBoxHeight(step), rh = Math.Max(NodeHeight(step), notesHeight);
            // Here the group wraps the incoming arrow, node, connector, notes box and notes, so
            // hovering the notes also opens the tooltip.
            g.AppendLine($"  <g id=\"sn{si}\" class=\"step-node\" style=\"cursor:pointer\">");
            Arrow(g, 155, y - 18 + 2, 155, y + 4);
            // The node height is written as 44 directly, the value NodeHeight returns. The label
            // baseline is at the node's centre of 22, plus 5.
            g.AppendLine($"    <rect x=\"{45}\" y=\"{y}\" width=\"{220}\" height=\"{44}\" rx=\"6\" fill=\"{step.Fill}\" stroke=\"{step.Stroke}\" stroke-width=\"1.5\" filter=\"url(#sh)\"/>");
            g.AppendLine($"    <text x=\"{155}\" y=\"{y+22+5}\" text-anchor=\"middle\" font-family=\"'Segoe UI',sans-serif\" font-size=\"12\" font-weight=\"700\" fill=\"{step.Stroke}\">{X(step.Label)}</text>");
            // This centres the notes box in the row. When the box is the taller element, rh equals
            // notesHeight and the offset is 0.
            int notesY = y + (rh - notesHeight) / 2;
            // The connector starts at the node's vertical centre, y+22.
            g.AppendLine($"    <line x1=\"{265}\" y1=\"{y+22}\" x2=\"{285}\" y2=\"{notesY+notesHeight/2}\" stroke=\"#D97706\" stroke-width=\"0.8\" stroke-dasharray=\"3,2\"/>");
            g.AppendLine($"    <rect x=\"{285}\" y=\"{notesY}\" width=\"{215}\" height=\"{notesHeight}\" rx=\"4\" fill=\"#1C1A12\" stroke=\"#D97706\" stroke-width=\"0.8\"/>");
            int ay = notesY + 13;
            foreach (var note in step.Notes)
            {
                g.AppendLine($"    <text x=\"{291}\" y=\"{ay}\" font-family=\"'Cascadia Code',Consolas,monospace\" font-size=\"10\" fill=\"#D1D5DB\">{X(note)}</text>");
                ay += 13;
            }
            g.AppendLine("  </g>");
            y += rh + 18; si++;
        }

        Arrow(g, 155, y - 18 + 2, 155, y + 4);
        g.AppendLine($"  <circle cx=\"{155}\" cy=\"{y+18}\" r=\"14\" fill=\"#DC2626\" filter=\"url(#sh)\"/>");
        g.AppendLine($"  <circle cx=\"{155}\" cy=\"{y+18}\" r=\"9\" fill=\"none\" stroke=\"white\" stroke-width=\"2\"/>");
        g.AppendLine("</svg>");

        // Serialised here and returned with the SVG, so the caller can collect one JSON array per
        // member.
        var notesJs = System.Text.Json.JsonSerializer.Serialize(
            steps.Select(s => new { label = s.Label, line = s.Line, notes = s.Notes }));
        return (g.ToString(), notesJs);
    }

    /// <summary>
    /// Draws a straight line that ends in the arr marker from each SVG's defs. Callers pass
    /// vertical segments on x=155, the centre of the node column (45 + 220/2).
    /// </summary>
    private static void Arrow(StringBuilder g, int x1, int y1, int x2, int y2)
        => g.AppendLine($"  <line x1=\"{x1}\" y1=\"{y1}\" x2=\"{x2}\" y2=\"{y2}\" stroke=\"#6366F1\" stroke-width=\"1.5\" marker-end=\"url(#arr)\"/>");

    /// <summary>
    /// Escapes text for SVG content and double-quoted attributes. The &amp; is replaced first, so
    /// the entities added by later replacements are not escaped a second time.
    /// </summary>
    private static string X(string s) => s.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;");
    /// <summary>
    /// Variant for the HTML page. It also escapes single quotes, for single-quoted JavaScript
    /// strings, but leaves double quotes unchanged.
    /// </summary>
    private static string H(string s) => s.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("'","&#39;");

    /// <summary>
    /// One diagram row: the source line used for ordering and the tooltip, the label drawn in the
    /// node, the note lines for the notes box, and the fill and stroke colours.
    /// </summary>
    record Step(int Line, string Label, string[] Notes, string Fill, string Stroke);
    /// <summary>
    /// Every node is 44 tall, whatever the step.
    /// </summary>
    static int NodeHeight(Step s) => 44;
    /// <summary>
    /// At least 42, otherwise 14 per note plus 10: one or two notes give 42, three give 52, four
    /// give 66.
    /// </summary>
    static int NotesBoxHeight(Step s) => Math.Max(42, s.Notes.Length * 14 + 10);
}
