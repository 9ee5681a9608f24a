/*
 * Builds one HTML string for a spec document about a PL/SQL object from a prepared input, and
 * never writes a file. Build writes the head and cover, then sections 1 to 8 in a fixed order,
 * then an optional appendix and the tail, all into one StringBuilder. Section writers share two
 * things: a figure counter passed by ref, and a list of EmptyNote rows, one for each subsection
 * printed empty. Section 8 prints that list, so it must run after every writer that adds to it.
 * The mode chooses between Mermaid source with in-page scripts for the screen and ready SVG for
 * export.
 */
using System.Text;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis.ColumnIo;
using MelraFen.Diagrams.ColumnIo;

namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// MiniSpec 문서(HTML)를 만듭니다. 다이어그램 SVG 만 넘겨받으니 어느 캔버스에도 부작용이 없습니다.
/// 결과는 **파일을 쓰지 않는** 문자열이라 HTML·PDF 공통으로 씁니다.
/// </summary>
public sealed class MiniSpecDocumentBuilder
{
   /// <summary>
   /// 결과창으로 보낼 수 있는 안전 길이. WebView2 `NavigateToString` 은 UTF-16 으로 복사하면서
   /// 사실상 **약 3 MB** 에서 실패해요. 1.5 MB 는 UTF-16 으로 약 3 MB — 경계.
   /// </summary>
   public const int NavigateToStringSafeLimit = 1500000;
   /// <summary>
   /// A click handler on the whole document: a click inside a .ms-copy button copies the
   /// textContent of the pre.ms-code in the same .ms-codewrap. It tries
   /// navigator.clipboard.writeText first. If that rejects, or there is no clipboard API, it puts
   /// the text in an off-screen readonly textarea and runs execCommand('copy'). flash shows
   /// data-done for 1200 ms and then restores the saved text. The data-busy flag stops a second
   /// click from saving the "done" text as the one to restore.
   /// </summary>
   private const string CopyScript = """

document.addEventListener('click',function(e){
  var b=e.target&&e.target.closest?e.target.closest('.ms-copy'):null;
  if(!b) return;
  var wrap=b.closest('.ms-codewrap'); if(!wrap) return;
  var pre=wrap.querySelector('pre.ms-code'); if(!pre) return;
  var text=pre.textContent;
  function flash(){
    if(b.dataset.busy) return; b.dataset.busy='1';
    var old=b.textContent; b.textContent=b.getAttribute('data-done')||old;
    b.classList.add('is-done');
    setTimeout(function(){b.textContent=old;b.classList.remove('is-done');b.removeAttribute('data-busy');},1200);
  }
  function legacy(){
    var ta=document.createElement('textarea');
    ta.value=text; ta.setAttribute('readonly','');
    ta.style.position='fixed'; ta.style.left='-9999px';
    document.body.appendChild(ta); ta.select();
    try{ if(document.execCommand('copy')) flash(); }catch(_){}
    document.body.removeChild(ta);
  }
  if(navigator.clipboard&&navigator.clipboard.writeText)
    navigator.clipboard.writeText(text).then(flash,legacy);
  else legacy();
});
""";

   // PDF 로 넘기기 직전에 실행합니다. 결과창에서는 그림이 이미 렌더돼 있으니 렌더를 **다시 하지 않고**
   // 지금 DOM 그대로 SVG 를 직렬화하거나 PNG 로 구워요.
   private const string HarvestScript = """

window.__figSvgs=function(){
  var out=[];
  /* ⛔ 수거 **직전**에 자연 크기를 못 박아요. 안 하면 width='100%' 인 채로 내보내져
     내보낸 문서에서도 그림이 칸을 꽉 채우도록 늘어나요. */
  if(window.__msFixNatural) window.__msFixNatural();
  document.querySelectorAll('figure.ms-fig').forEach(function(f){
    var s=f.querySelector('svg');
    out.push(s?new XMLSerializer().serializeToString(s):'');
  });
  return JSON.stringify(out);
};
var __pngs=[], __pngState='idle';
window.__figPngState=function(){return __pngState;};
window.__figPngs=function(){return JSON.stringify(__pngs);};
window.__startFigPngs=function(){
  if(window.__msFixNatural) window.__msFixNatural();
  var figs=document.querySelectorAll('figure.ms-fig');
  __pngs=new Array(figs.length).fill(''); __pngState='working';
  var left=figs.length;
  if(left===0){__pngState='done';return;}
  figs.forEach(function(f,i){
    var s=f.querySelector('svg');
    if(!s){left--; if(left<=0)__pngState='done'; return;}
    /* ⛔ 화면에 보이는 크기(getBoundingClientRect)가 아니라 **자연 크기**를 기준으로 굽습니다.
       보이는 크기를 쓰면 창 폭에 따라 PDF 속 그림 크기가 달라져요. 그리고 <img> 에
       자연 크기를 **속성으로 적어 줘야** 2배로 구운 래스터가 2배로 커 보이지 않아요. */
    var nat=(s.getAttribute('data-ms-natural')||'').split('x');
    var cw=parseFloat(nat[0]), chh=parseFloat(nat[1]);
    if(!(cw>0)||!(chh>0)){ var r=s.getBoundingClientRect(); cw=r.width; chh=r.height; }
    if(!(cw>0)||!(chh>0)){left--; if(left<=0)__pngState='done'; return;}
    var w=Math.max(1,Math.round(cw*2)), h=Math.max(1,Math.round(chh*2));
    var aw=Math.round(cw), ah=Math.round(chh);
    var xml=new XMLSerializer().serializeToString(s);
    var img=new Image();
    img.onload=function(){
      try{
        var c=document.createElement('canvas'); c.width=w; c.height=h;
        var g=c.getContext('2d'); g.fillStyle='#ffffff'; g.fillRect(0,0,w,h);
        g.drawImage(img,0,0,w,h);
        __pngs[i]='<img alt=\'\' width=\''+aw+'\' height=\''+ah+'\''
          +' data-ms-natural=\''+aw+'x'+ah+'\' style=\'--ms-nat-w:'+aw+'px\''
          +' src=\''+c.toDataURL('image/png')+'\'/>';
      }catch(e){__pngs[i]='';}
      left--; if(left<=0)__pngState='done';
    };
    img.onerror=function(){left--; if(left<=0)__pngState='done';};
    img.src='data:image/svg+xml;charset=utf-8,'+encodeURIComponent(xml);
  });
};

""";

   // 빈 소계 머리말에 붙는 사유 표시의 클래스
   private const string NoneInline = "ms-unknown ms-none-inline";
   // 열별 입출력 빈 소계에 쓰는 사유 표시의 클래스
   private const string NoneInlinePlain = "ms-unknown";

   /// <summary>문서를 만듭니다. 파일 입출력은 하지 않습니다 — 결과 문자열만 반환합니다.</summary>
   /// <param name="mode">
   /// <see cref="MiniSpecRenderMode.Interactive"/> 면 화면용(mermaid 스크립트 포함), <see cref="MiniSpecRenderMode.Export"/> 면 내보내기용 SVG 를 씁니다.
   /// </param>
   public string Build(MiniSpecDocumentInput input, MiniSpecRenderMode mode)
   {
      // A null input becomes an empty default so later code needs no null checks on input itself;
      // its collections (Figures, AppendixSources, Statements and the rest) are read with .Count
      // directly and so must be non-null.
      if (input == null)
      {
         input = new MiniSpecDocumentInput();
      }

      // L holds every visible string; it is passed to each section writer, and a default object is
      // used when none is given.
      var L = input.Labels ?? new DiagramLabels();
      var obj = input.Object ?? new PlSqlObject();

      // Starts with 64K characters of capacity so that a typical document needs few buffer
      // regrowths.
      var sb = new StringBuilder(64 * 1024);

      // 부록 소스가 있을 때만 복사 스크립트를 넣으므로 CSP 도 그에 맞춰요.
      var wantsCopy = input.AppendixSources.Count > 0;
      // wantsCopy depends only on AppendixSources.Count, not on IncludeAppendix, and AppendTail
      // uses the same test, so the CSP and the copy script always agree.
      AppendHead(sb, obj, mode, wantsCopy, input.FigureScale, input.FontScale);
      AppendCover(sb, input, L, obj);

      // figNo starts at 0 and AppendFigureIfAny increments it before use, so figures are numbered
      // 1, 2, 3… over the figures actually present. The subsection numbers (3.1, 5.2…) stay fixed
      // even when a figure is skipped. The order of the calls below is the row order of the
      // empty-item ledger.
      var empties = new List<EmptyNote>();
      var figNo = 0;
      AppendOverview(sb, input, L, obj);
      AppendInterface(sb, input, L, obj, empties);
      AppendDataFlow(sb, input, L, ref figNo, mode, empties);
      AppendControlFlow(sb, input, L, ref figNo, mode, empties);
      AppendStructure(sb, input, L, ref figNo, mode);
      AppendData(sb, input, L, obj, ref figNo, mode, empties);
      AppendTuning(sb, input, L, empties);
      AppendLimits(sb, input, L, obj, empties);
      AppendAppendix(sb, input, L);
      AppendTail(sb, mode, input);
      return sb.ToString();
   }

   /// <summary>
   /// 요청한 그림 크기를, CSS 가 읽는 속성으로 옮겨요.
   /// </summary>
   internal static string FigureScaleAttributes(MiniSpecFigureScale scale)
   {
      // FitToPage adds nothing, so CSS defaults apply. NaturalOnScreen sets only the screen
      // attribute. Every other value, NaturalAlways included, sets both the screen and the print
      // attribute. Each non-empty result starts with a space so it can be pasted straight into the
      // body tag.
      return scale switch
      {
         MiniSpecFigureScale.FitToPage => string.Empty,
         MiniSpecFigureScale.NaturalOnScreen => " data-ms-fig=\"100\"",
         _ => " data-ms-fig=\"100\" data-ms-figprint=\"100\"",
      };
   }

   /// <summary>
   /// Writes everything from the doctype to the opening main element. The matching close tags come
   /// from AppendTail.
   /// </summary>
   private static void AppendHead(
      StringBuilder sb,
      PlSqlObject obj,
      MiniSpecRenderMode mode,
      bool wantsCopy,
      MiniSpecFigureScale figureScale,
      MiniSpecFontScale fontScale)
   {
      // 화면(Interactive)은 가상 호스트의 mermaid·글꼴을 읽고,
      // 내보내기는 복사 스크립트가 있을 때만 인라인 스크립트를 허용해요.
      var cspText = wantsCopy
         ? "default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; img-src data:; connect-src 'none'"
         : "default-src 'none'; style-src 'unsafe-inline'; img-src data:; connect-src 'none'";
      // Interactive mode gets a policy that allows scripts, images and fonts from the virtual host
      // plus inline script, because the tail adds inline blocks there. Export uses cspText, where
      // scripts are allowed only when the copy script will be present; otherwise default-src
      // 'none' blocks every script.
      var headCsp = mode == MiniSpecRenderMode.Interactive
         ? "default-src 'none'; script-src https://MelraFen.local 'unsafe-inline'; style-src 'unsafe-inline'; "
           + "img-src data: https://MelraFen.local; font-src https://MelraFen.local; connect-src 'none'; "
           + "frame-src 'none'; object-src 'none'"
         : cspText;

      sb.AppendLine("<!DOCTYPE html>");
      sb.AppendLine("<html lang=\"ko\">");
      sb.AppendLine("<head>");
      sb.AppendLine("<meta charset=\"utf-8\"/>");
      // The policy text contains only single quotes, so it sits inside the double-quoted attribute
      // without escaping.
      sb.AppendLine($"<meta http-equiv=\"Content-Security-Policy\" content=\"{headCsp}\"/>");
      sb.AppendLine($"<title>{H(obj.Name)}</title>");
      if (mode == MiniSpecRenderMode.Interactive)
      {
         // Only Interactive mode loads Mermaid. Export documents carry finished SVG and need no
         // renderer.
         sb.AppendLine("<script src=\"https://MelraFen.local/Resources/mermaid.min.js\"></script>");
      }

      sb.AppendLine("<style>");
      sb.AppendLine(MiniSpecCss.Document);   // 결과창·웹 보기·PDF 가 같은 그림을 냅니다
      sb.AppendLine("</style>");
      sb.AppendLine("<style>");
      // 화면 글씨 비율은 **문서의 것이고 한 곳만 바꿔요**(--fs-scale). 그림·통계·표·PDF 가 같이 따라가요.
      sb.AppendLine($":root{{--fs-scale:{MiniSpecTokens.FontScaleValue(fontScale)}}}");
      sb.AppendLine("</style>");
      sb.AppendLine("</head><body" + FigureScaleAttributes(figureScale) + ">");
      // The main element opened here is closed first thing in AppendTail.
      sb.AppendLine("<main class=\"ms-doc\">");
   }

   /// <summary>문서 꼬리 — 화면용이면 mermaid 초기화와 그림 크기 스크립트를, 부록이 있으면 복사 스크립트를 붙여요.</summary>
   private static void AppendTail(StringBuilder sb, MiniSpecRenderMode mode, MiniSpecDocumentInput input)
   {
      // Closes the main element opened by AppendHead before any trailing scripts are added.
      sb.AppendLine("</main>");
      // Mermaid setup, the harvest functions and the sizing script are written only for
      // Interactive mode with at least one figure. Without them, __figSvgs and __startFigPngs do
      // not exist in the page.
      if (mode == MiniSpecRenderMode.Interactive && input.Figures.Count > 0)
      {
         // startOnLoad renders every pre.mermaid on page load; the strict security level and the
         // theme variables apply to all figures in the document.
         sb.AppendLine("<script>mermaid.initialize({startOnLoad:true,theme:'base',");
         sb.AppendLine($"themeVariables:{MiniSpecTokens.MermaidThemeVariablesJson(dark: false)},");
         sb.AppendLine("flowchart:{curve:'basis',padding:16,htmlLabels:false},securityLevel:'strict'});");
         // Adds __figSvgs, which returns a JSON array with one serialized SVG per figure.ms-fig,
         // or '' where a figure has none, so indexes stay aligned. It also adds a polled PNG path:
         // __startFigPngs sets the state to 'working' and draws each SVG on a white canvas at
         // twice its natural size. It sets 'done' once every figure has loaded, failed or been
         // skipped; the caller polls __figPngState, then reads __figPngs. Example: natural 300x120
         // gives a 600x240 canvas and an img tag with width 300 and height 120.
         sb.AppendLine(HarvestScript);   // PDF 저장 전에 실행됩니다
         // fixNatural takes width and height from the viewBox. For "0 0 640 320" it sets width 640
         // and height 320, --ms-nat-w to 640px, --ms-nat-ar to 2, and data-ms-natural to
         // "640x320". SVGs that already carry the marker are skipped, so repeat calls from the
         // observer and the load event change nothing twice. The Escape handler only unchecks open
         // .ms-figtoggle boxes. __msFigOpen checks the element with id msfig plus the index and
         // returns 'no-toggle' when that id is absent.
         sb.AppendLine("""

(function(){
  /* ① 자연 크기 되찾기 — viewBox 의 3·4번째 수가 그림의 자연 크기예요.
        Mermaid 는 <svg width='100%' viewBox='0 0 W H'> 를 내놓아 고유 크기가 없어요.
        그대로 두면 브라우저가 컨테이너 폭을 꽉 채우도록 늘려서 **작은 그림까지 확대**돼요.
     ⛔ 못 읽으면 아무것도 안 해요 — 기본값을 지어내면 그림이 찌그러져요. */
  function fixNatural(){
    var xs=document.querySelectorAll('.ms-figbox svg');
    for(var i=0;i<xs.length;i++){
      var s=xs[i];
      if(s.getAttribute('data-ms-natural')) continue;
      var vb=s.getAttribute('viewBox'); if(!vb) continue;
      var p=vb.trim().split(/[\s,]+/); if(p.length<4) continue;
      var w=parseFloat(p[2]), h=parseFloat(p[3]);
      if(!(w>0)||!(h>0)) continue;
      s.setAttribute('width',w); s.setAttribute('height',h);
      /* ⛔ 이 한 줄이 본체예요 — CSS 가 max-width:min(100%,var(--ms-nat-w)) 로 읽어
            **자연 폭보다 커지지 않게** 막아요. width 는 auto 로 둬야 세로로 긴 그림이 안 찌그러져요. */
      s.style.setProperty('--ms-nat-w', w+'px');
      /* 확대할 때 쓰는 가로세로 비 — 없으면 확대 상태에서 그림이 찌그러져요. */
      s.style.setProperty('--ms-nat-ar', String(Math.round(w/h*10000)/10000));
      s.setAttribute('data-ms-natural',w+'x'+h);
    }
  }
  window.__msFixNatural=fixNatural;
  fixNatural();
  /* Mermaid 는 **나중에** 그려요 — 들어오는 SVG 를 계속 지켜봐요.
     (attributes 는 안 봐요 — setAttribute 가 자기 자신을 다시 부르는 고리가 생겨요.) */
  try{ new MutationObserver(fixNatural)
         .observe(document.documentElement,{childList:true,subtree:true}); }catch(e){}
  window.addEventListener('load',fixNatural);

  /* ② ESC 로 닫기 — 열림 상태는 체크박스에 있으니 끄기만 하면 돼요. */
  document.addEventListener('keydown',function(e){
    if(e.key!=='Escape'&&e.key!=='Esc') return;
    var xs=document.querySelectorAll('.ms-figtoggle:checked');
    if(!xs.length) return;
    e.preventDefault();
    for(var i=0;i<xs.length;i++) xs[i].checked=false;
  });

  /* 검증·자동화용 — 캡처 스크립트가 열림 상태와 실측 크기를 물어봐요. ⛔ 지어내지 않아요. */
  window.__msFigState=function(){
    var out=[];
    var boxes=document.querySelectorAll('.ms-figbox');
    for(var i=0;i<boxes.length;i++){
      var s=boxes[i].querySelector('svg');
      var r=s?s.getBoundingClientRect():null;
      out.push({i:i,nat:s?(s.getAttribute('data-ms-natural')||''):'',
        w:r?Math.round(r.width):0,h:r?Math.round(r.height):0});
    }
    var open=document.querySelector('.ms-figtoggle:checked');
    return JSON.stringify({open:open?open.id:'',figs:out});
  };
  window.__msFigOpen=function(i){
    var t=document.getElementById('msfig'+i); if(!t) return 'no-toggle';
    t.checked=true; return 'open';
  };
})();

""");
         // This one script element holds the Mermaid setup, the harvest functions and the sizing
         // block together.
         sb.AppendLine("</script>");
      }

      // The copy script is added under the same condition that opened script-src in the export
      // CSP, so an inline script is never blocked by a policy written in the same call.
      if (input.AppendixSources.Count > 0)
      {
         // 소스가 있을 때만 넣습니다. 없는 문서에 쓰지 않는 스크립트를 얹지 않아요.
         sb.AppendLine("<script>");
         sb.AppendLine(CopyScript);
         sb.AppendLine("</script>");
      }

      sb.AppendLine("</body></html>");
   }

   // ------------------------------------------------------------------ 섹션

   private static void SecStart(StringBuilder sb, string headingHtml, bool continuous = false)
   {
      // Opens a section and its body div; SecEnd closes both, so every SecStart must be paired
      // with exactly one SecEnd. headingHtml goes in unescaped, and callers pass text already run
      // through H.
      sb.AppendLine($"<section class=\"ms-sec{(continuous ? " ms-sec-cont" : string.Empty)}\">");
      sb.AppendLine($"<h2 class=\"ms-h2\">{headingHtml}</h2>");
      sb.AppendLine("<div class=\"ms-secbody\">");
   }

   private static void SecEnd(StringBuilder sb)
   {
      sb.AppendLine("</div></section>");
   }

   /// <summary>
   /// Escapes the title but not the number, which is always a fixed literal such as "4.3".
   /// </summary>
   private static void H3(StringBuilder sb, string number, string title)
   {
      sb.AppendLine($"<h3 class=\"ms-h3\">{number} {H(title)}</h3>");
   }

   /// <summary>내용이 없는 하위 항목 — 번호는 원래대로 붙이고, 머리말에 사유를 적습니다.</summary>
   private static void H3Empty(
      StringBuilder sb, List<EmptyNote> empties, string number, string title,
      string why, string basis, string cls = NoneInline)
   {
      // Writes the heading with its reason and also adds a ledger row. The row keeps the raw
      // title, and AppendEmptyLedger escapes it when it prints.
      sb.AppendLine($"<h3 class=\"ms-h3\">{number} {H(title)} <span class=\"{cls}\">{H(why)}</span></h3>");
      empties.Add(new EmptyNote(number + " " + title, why, basis));
   }

   /// <summary>한 가지 사유로 빈 소계 여럿을 한 줄에 적어요.</summary>
   private static void H3EmptyGroup(
      StringBuilder sb, List<EmptyNote> empties, IReadOnlyList<(string number, string title)> items,
      string why, string basis, string cls = NoneInline)
   {
      // Example: items 6.6.1 and 6.6.3 with one reason give "6.6.1 A · 6.6.3 B" followed by one
      // reason span, but still two separate ledger rows.
      sb.AppendLine(
         "<h3 class=\"ms-h3\">"
         + string.Join(" · ", items.Select(i => i.number + " " + H(i.title)))
         + $" <span class=\"{cls}\">{H(why)}</span></h3>");
      foreach (var (number, title) in items)
      {
         empties.Add(new EmptyNote(number + " " + title, why, basis));
      }
   }

   /// <summary>눈에 보이는 표가 따로 없는 빈 항목(본문 한 줄짜리) — 원장에도 남깁니다.</summary>
   private static void SecEmpty(StringBuilder sb, List<EmptyNote> empties, string item, string why, string basis)
   {
      // Used where a whole section body is empty; the reason shows as a paragraph and is also
      // recorded in the ledger under the item name the caller gives.
      sb.AppendLine($"<p class=\"ms-body ms-unknown\">{H(why)}</p>");
      empties.Add(new EmptyNote(item, why, basis));
   }

   /// <summary>
   /// Leaves the header row open. Each caller writes its th cells and closes with
   /// "&lt;/tr&gt;&lt;/thead&gt;&lt;tbody&gt;", and TblEnd closes the tbody, table and wrapper div.
   /// </summary>
   private static void TblStart(StringBuilder sb)
   {
      // div 로 감싸 표만 가로 스크롤 — 본문(p)·본문 그림은 칸에 맞춥니다
      sb.AppendLine("<div class=\"ms-tblwrap\"><table class=\"ms-tbl\"><thead><tr>");
   }

   private static void TblEnd(StringBuilder sb)
   {
      sb.AppendLine("</tbody></table></div>");
   }

   private static string H(string? s)
   {
      // & is replaced first so the entities added later are not escaped twice. Example: a<b & "c"
      // becomes a&lt;b &amp; &quot;c&quot;. Single quotes are left alone; every attribute this
      // builder writes uses double quotes. Null gives an empty string.
      return (s ?? string.Empty)
         .Replace("&", "&amp;", StringComparison.Ordinal)
         .Replace("<", "&lt;", StringComparison.Ordinal)
         .Replace(">", "&gt;", StringComparison.Ordinal)
         .Replace("\"", "&quot;", StringComparison.Ordinal);
   }

   // ------------------------------------------------------------------ 섹션 본문

   private static void AppendCover(StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, PlSqlObject obj)
   {
      // The cover title reuses the overview section label; the object name, type, owner,
      // generation time and tool follow as key/value pairs.
      sb.AppendLine("<section class=\"ms-cover\">");
      sb.AppendLine($"<h1 class=\"ms-title\">{H(L.SecOverview)}</h1>");
      sb.AppendLine($"<div class=\"ms-objname\">{H(obj.Name)}</div>");
      sb.AppendLine("<div class=\"ms-meta\">");
      // Type is printed with ToString, so the enum member name appears as is.
      Meta(sb, L.LabelType, obj.Type.ToString());
      Meta(sb, L.LabelOwner, string.IsNullOrWhiteSpace(obj.Owner) ? L.LabelNone : obj.Owner!);
      // A fixed format with the invariant culture gives the same timestamp text on any machine
      // locale.
      Meta(sb, L.LabelGeneratedAt, input.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
      // Trim removes the joining space when either the tool name or the version is empty.
      Meta(sb, L.LabelTool, (input.ToolName + " " + input.ToolVersion).Trim());
      sb.AppendLine("</div>");

      // The warning appears only when the count is positive; a count of zero shows nothing.
      if (input.CompileErrorCount > 0)
      {
         sb.AppendLine($"<div class=\"note warn\">{H(string.Format(L.LabelCompileErrors, input.CompileErrorCount))}</div>");
      }

      // With no figures the cover says so, and every figure subsection later in the document is
      // silently skipped.
      if (input.Figures.Count == 0)
      {
         // 다이어그램을 만들지 않았거나 모두 실패한 경우 — 사실대로 말합니다.
         sb.AppendLine($"<div class=\"note\">{H(L.LabelNoFigures)}</div>");
      }

      sb.AppendLine("</section>");
   }

   private static void Meta(StringBuilder sb, string key, string value)
   {
      sb.AppendLine($"<div class=\"ms-mk\">{H(key)}</div><div class=\"ms-mv\">{H(value)}</div>");
   }

   private static void AppendOverview(StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, PlSqlObject obj)
   {
      // Table names are upper-cased before the distinct count. Example: Emp (select), EMP (update)
      // and dept (select) give 2 tables, 2 selects and 1 DML. DML counts every access type other
      // than Select.
      var tableCount = obj.TableAccesses.Select(t => t.TableName.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Count();
      var selectCount = obj.TableAccesses.Count(t => t.AccessType == TableAccessType.Select);
      var dmlCount = obj.TableAccesses.Count(t => t.AccessType != TableAccessType.Select);
      // 줄 수는 LF 개수 + 1
      var lines = (obj.SourceCode ?? string.Empty).Count(c => c == '\n') + 1;

      // 첫 섹션이라 인계선 없음
      SecStart(sb, "1. " + H(L.SecOverview), continuous: true);

      sb.AppendLine("<div class=\"kpi-row\">");
      Kpi(sb, lines, L.LabelLines);
      Kpi(sb, tableCount, L.LabelTables);
      Kpi(sb, selectCount, L.LabelSelects);
      Kpi(sb, dmlCount, L.LabelDml);
      Kpi(sb, obj.DynamicSqlAccesses.Count, L.LabelDynamic);
      Kpi(sb, obj.ProcedureCalls.Count, L.LabelCalls);
      sb.AppendLine("</div>");

      SecEnd(sb);
   }

   private static void Kpi(StringBuilder sb, int n, string cap)
   {
      sb.AppendLine($"<div class=\"kpi\"><span class=\"kpi-num\">{n}</span><span class=\"kpi-cap\">{H(cap)}</span></div>");
   }

   private static void AppendInterface(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, PlSqlObject obj,
      List<EmptyNote> empties)
   {
      // The interface section shows the object's own parameters first, then each member in name
      // order.
      SecStart(sb, "2. " + H(L.SecInterface), continuous: true);

      // ① 오브젝트 파라미터
      if (obj.Parameters.Count > 0)
      {
         ParamTable(sb, L, obj.Parameters);
      }

      // ② 멤버(패키지의 공개 인터페이스)
      foreach (var m in obj.Members.OrderBy(m => m.Name, StringComparer.Ordinal))
      {
         sb.AppendLine("<div class=\"ms-member\">");
         // Builds headings like "NAME · FUNCTION → NUMBER"; the arrow part appears only when
         // ReturnType is non-empty.
         sb.AppendLine("<h3 class=\"ms-h3\">" + H(m.Name) + " · " + H(m.MemberType)
            + (string.IsNullOrEmpty(m.ReturnType) ? string.Empty : " → " + H(m.ReturnType)) + "</h3>");
         if (m.Parameters.Count > 0)
         {
            ParamTable(sb, L, m.Parameters);
         }
         else
         {
            // A member without parameters gets the inline "not applicable" mark, but unlike
            // H3Empty this adds no ledger row.
            sb.AppendLine($"<span class=\"ms-unknown ms-none-inline\">{H(L.NoneNotApplicable)}</span>");
         }
         sb.AppendLine("</div>");
      }

      // The section counts as empty, and is recorded in the ledger, only when there are neither
      // object parameters nor members.
      if (obj.Parameters.Count == 0 && obj.Members.Count == 0)
      {
         SecEmpty(sb, empties, "2. " + L.SecInterface, L.NoneNotApplicable, L.BasisNoParameters);
      }

      SecEnd(sb);
   }

   private static void ParamTable(StringBuilder sb, DiagramLabels L, IReadOnlyList<PlSqlParameter> ps)
   {
      TblStart(sb);
      sb.AppendLine($"<th>{H(L.ColName)}</th><th>{H(L.ColDirection)}</th><th>{H(L.ColType)}</th>" +
                    $"<th>{H(L.ColDefault)}</th><th>{H(L.ColLine)}</th></tr></thead><tbody>");
      foreach (var p in ps)
      {
         sb.AppendLine($"<tr><td class=\"mono\">{H(p.Name)}</td><td>{H(p.DirectionLabel)}</td>" +
                       $"<td class=\"mono\">{H(p.DataType)}</td>" +
                       $"<td class=\"mono\">{H(string.IsNullOrEmpty(p.DefaultValue) ? "-" : p.DefaultValue)}</td>" +
                       $"<td class=\"num\">{p.LineNumber}</td></tr>");
      }

      TblEnd(sb);
   }

   private static void AppendDataFlow(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, ref int figNo,
      MiniSpecRenderMode mode, List<EmptyNote> empties)
   {
      SecStart(sb, "3. " + H(L.SecDataFlow));

      // A missing figure writes nothing at all, not even its number, so 3.1 or 3.2 can vanish
      // while 3.3 always appears.
      AppendFigureIfAny(sb, input, L, DiagramKind.DfdContext, "3.1", ref figNo, mode);
      AppendFigureIfAny(sb, input, L, DiagramKind.DfdLevel1, "3.2", ref figNo, mode);

      // An empty mismatch list means the flow levels balance; this goes in the ledger as "not
      // applicable". Otherwise a warning with the count and a numbered list of mismatches follows.
      if (input.BalanceMismatches.Count == 0)
      {
         H3Empty(sb, empties, "3.3", L.DfdBalanced, L.NoneNotApplicable, L.BasisBalanceMatched);
      }
      else
      {
         H3(sb, "3.3", L.DfdBalanced);
         sb.AppendLine($"<div class=\"note warn\">{H(string.Format(L.DfdUnbalanced, input.BalanceMismatches.Count))}</div>");
         TblStart(sb);
         sb.AppendLine($"<th>#</th><th>{H(L.ColItem)}</th></tr></thead><tbody>");
         var n = 1;
         foreach (var m in input.BalanceMismatches)
         {
            sb.AppendLine($"<tr><td class=\"num\">{n++}</td><td class=\"mono\">{H(m)}</td></tr>");
         }

         TblEnd(sb);
      }

      SecEnd(sb);
   }

   private static void AppendControlFlow(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, ref int figNo,
      MiniSpecRenderMode mode, List<EmptyNote> empties)
   {
      SecStart(sb, "4. " + H(L.SecControlFlow));

      // Figures 4.1 and 4.2 follow the same skip-if-absent rule as in section 3.
      AppendFigureIfAny(sb, input, L, DiagramKind.Activity, "4.1", ref figNo, mode);
      AppendFigureIfAny(sb, input, L, DiagramKind.Swimlane, "4.2", ref figNo, mode);

      // 4.3은 **제어 흐름 자체** 항목이에요 — 3개 조건이 모두 비면 사유를 적습니다.
      var cond = $"{L.LoopHead} · {L.ExceptionHandler} · {L.LegendTransaction}";
      var activity = input.Activity;
      // The two empty cases record different reasons: a null Activity means no data was supplied,
      // while an Activity with no loops, handlers or transaction points means none exist.
      if (activity == null || (activity.Loops.Count == 0 && activity.Handlers.Count == 0 && activity.TxPoints.Count == 0))
      {
         if (activity == null)
         {
            H3Empty(sb, empties, "4.3", cond, L.NoneNoData, L.BasisNoActivity);
         }
         else
         {
            H3Empty(sb, empties, "4.3", cond, L.NoneNotApplicable, L.BasisNoControlPoints);
         }
      }
      else
      {
         // When any of the three lists has entries, one heading is written and a table appears
         // only for each non-empty list, in the order loops, transaction points, handlers.
         H3(sb, "4.3", cond);
         if (activity.Loops.Count > 0)
         {
            TblStart(sb);
            sb.AppendLine($"<th>{H(L.ColMember)}</th><th>{H(L.ColLine)}</th><th>{H(L.ColLoopDepth)}</th>" +
                          $"<th>{H(L.ColType)}</th><th>{H(L.ColItem)}</th></tr></thead><tbody>");
            foreach (var l in activity.Loops)
            {
               sb.AppendLine($"<tr><td class=\"mono\">{H(l.Member)}</td><td class=\"num\">{l.HeaderLine}</td>" +
                             $"<td class=\"num\">{l.Depth}</td><td>{H(l.Kind)}</td>" +
                             $"<td class=\"mono\">{H(l.Condition)}</td></tr>");
            }

            TblEnd(sb);
         }

         if (activity.TxPoints.Count > 0)
         {
            TblStart(sb);
            sb.AppendLine($"<th>{H(L.ColMember)}</th><th>{H(L.ColLine)}</th><th>{H(L.ColOperation)}</th>" +
                          $"<th>{H(L.ColItem)}</th></tr></thead><tbody>");
            foreach (var t in activity.TxPoints)
            {
               sb.AppendLine($"<tr><td class=\"mono\">{H(t.Member)}</td><td class=\"num\">{t.Line}</td>" +
                             $"<td>{H(t.IsCommit ? L.Commit : L.Rollback)}</td>" +
                             $"<td>{(t.InLoop ? "<span class=\"sev sev-high\">" + H(L.CommitInLoopWarn) + "</span>" : "-")}</td></tr>");
            }

            TblEnd(sb);
         }

         if (activity.Handlers.Count > 0)
         {
            TblStart(sb);
            sb.AppendLine($"<th>#</th><th>{H(L.ColHandler)}</th></tr></thead><tbody>");
            var n = 1;
            foreach (var h in activity.Handlers)
            {
               sb.AppendLine($"<tr><td class=\"num\">{n++}</td><td class=\"mono\">{H(h)}</td></tr>");
            }

            TblEnd(sb);
         }
      }

      // The statement list is part of section 4, so it must be written before SecEnd closes the
      // section.
      AppendAllStatements(sb, input, L, empties);

      SecEnd(sb);
   }

   /// <summary>
   /// 모든 SQL 문장을 제어 흐름 섹션의 4.4 로 나열합니다.
   /// </summary>
   private static void AppendAllStatements(StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, List<EmptyNote> empties)
   {
      // With no statements only the 4.4 heading with its reason and a ledger row are written.
      if (input.Statements.Count == 0)
      {
         H3Empty(sb, empties, "4.4", L.SecAllStatements, L.NoneNoData, L.BasisNoStatements);
         return;
      }

      H3(sb, "4.4", L.SecAllStatements);
      TblStart(sb);
      sb.AppendLine($"<th>{H(L.ColMember)}</th><th>{H(L.ColLine)}</th><th>{H(L.ColType)}</th>"
         + $"<th>{H(L.ColStatementText)}</th></tr></thead><tbody>");
      foreach (var s in input.Statements)
      {
         sb.AppendLine($"<tr><td class=\"mono\">{H(s.Member)}</td><td class=\"num\">{s.Line}</td>" +
                       $"<td>{H(s.Operation)}</td><td class=\"mono\">{H(s.Text)}</td></tr>");
      }

      TblEnd(sb);
   }

   /// <summary>
   /// This section records no empty items. If all three figures are absent, only the heading and an
   /// empty body remain.
   /// </summary>
   private static void AppendStructure(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, ref int figNo,
      MiniSpecRenderMode mode)
   {
      SecStart(sb, "5. " + H(L.SecStructure));

      AppendFigureIfAny(sb, input, L, DiagramKind.CallGraph, "5.1", ref figNo, mode);
      AppendFigureIfAny(sb, input, L, DiagramKind.Sequence, "5.2", ref figNo, mode);
      AppendFigureIfAny(sb, input, L, DiagramKind.Component, "5.3", ref figNo, mode);

      SecEnd(sb);
   }

   private static void AppendData(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, PlSqlObject obj,
      ref int figNo, MiniSpecRenderMode mode, List<EmptyNote> empties)
   {
      SecStart(sb, "6. " + H(L.SecData));
      // Distinct upper-case names in ordinal order; this list drives both the empty test and the
      // 6.5 detail tables.
      var tables = obj.TableAccesses.Select(t => t.TableName.ToUpperInvariant())
                      .Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList();

      if (tables.Count == 0)
      {
         // With no table access, 6.1 and 6.5 share one empty heading, which is printed before the
         // 6.2–6.4 figures. The figures and 6.6 are still written, because those can come from
         // other inputs.
         H3EmptyGroup(
            sb, empties,
            new[] { ("6.1", L.LabelCrudMatrix), ("6.5", L.LabelTableDetail) },
            L.NoneNotApplicable, L.BasisNoTableAccess);

         AppendFigureIfAny(sb, input, L, DiagramKind.TableIo, "6.2", ref figNo, mode);
         AppendFigureIfAny(sb, input, L, DiagramKind.Erd, "6.3", ref figNo, mode);
         AppendFigureIfAny(sb, input, L, DiagramKind.State, "6.4", ref figNo, mode);
         AppendColumnIo(sb, input, L, empties);

         SecEnd(sb);
         return;
      }

      // ① 통합 CRUD 매트릭스
      H3(sb, "6.1", L.LabelCrudMatrix);
      AppendCrud(sb, L, obj.TableAccesses);

      AppendFigureIfAny(sb, input, L, DiagramKind.TableIo, "6.2", ref figNo, mode);
      AppendFigureIfAny(sb, input, L, DiagramKind.Erd, "6.3", ref figNo, mode);
      AppendFigureIfAny(sb, input, L, DiagramKind.State, "6.4", ref figNo, mode);

      // ⑤ 테이블 상세 — 실측 컬럼을 실명으로 나열합니다
      H3(sb, "6.5", L.LabelTableDetail);
      foreach (var t in tables)
      {
         sb.AppendLine("<div class=\"ms-member\">");
         sb.AppendLine($"<h3 class=\"ms-h3\">{H(t)}</h3>");

         // The lookup uses the upper-cased name, so whether a table matches depends on the form of
         // the dictionary keys and on the dictionary's comparer.
         var colInfo = input.ColumnInfos != null && input.ColumnInfos.TryGetValue(t, out var c) ? c : null;
         // A table with no column data gets a "not available" line instead of a guessed column
         // list.
         if (colInfo == null || colInfo.Count == 0)
         {
            // 스냅샷에 없으면 추측해 채우지 않고 사실대로 말합니다
            sb.AppendLine($"<p class=\"ms-body ms-unknown\">{H(L.NotAvailable)}</p>");
            sb.AppendLine("</div>");
            continue;
         }

         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColColumn)}</th><th>{H(L.ColType)}</th><th>{H(L.ColNullable)}</th>" +
                       $"<th>{H(L.ColKey)}</th><th>{H(L.ColDefault)}</th></tr></thead><tbody>");
         foreach (var ci in colInfo)
         {
            // PK takes precedence over FK. Example: a column that is not a PK and has FkRefTable
            // "DEPT" shows "FK→DEPT"; a column with neither shows "-".
            var key = ci.IsPk ? "PK" : !string.IsNullOrEmpty(ci.FkRefTable) ? "FK→" + ci.FkRefTable : "-";
            sb.AppendLine($"<tr><td class=\"mono\">{H(ci.Name)}</td><td class=\"mono\">{H(ci.DataType)}</td>" +
                          $"<td>{(ci.Nullable ? "Y" : "N")}</td><td class=\"mono\">{H(key)}</td>" +
                          $"<td class=\"mono\">{H(string.IsNullOrEmpty(ci.DataDefault) ? "-" : ci.DataDefault)}</td></tr>");
         }

         TblEnd(sb);
         sb.AppendLine("</div>");
      }

      AppendColumnIo(sb, input, L, empties);

      SecEnd(sb);
   }

   /// <summary>
   /// 열별 입출력 섹션(6.6 이하) — 테이블별 IN/OUT 요약, 테이블별 열 표, 확인 필요 항목,
   /// 테이블 단위 미상 열, CRUD 집합과의 차이를 차례로 적어요.
   /// </summary>
   private static void AppendColumnIo(StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, List<EmptyNote> empties)
   {
      // With no column model the whole of 6.6 is left out, including its ledger rows and the 6.6.3
      // set comparison.
      var model = input.ColumnIo;
      if (model == null)
      {
         return;
      }

      sb.AppendLine($"<h3 class=\"ms-h3\">6.6 {H(L.SecColumnIo)}</h3>");

      // 제목 아래 안내 한 줄 — 빈칸을 이해하는 근거예요.
      sb.AppendLine("<p class=\"ms-body\">" + H(string.Format(
         L.ColIoCoverage, model.SqlStatementsSeen, model.SqlStatementsParsed, model.UnknownCount)) + "</p>");
      if (!string.IsNullOrEmpty(model.DictionaryFailure))
      {
         sb.AppendLine("<p class=\"ms-body ms-unknown\">" + H(L.ColIoUnknownDictionaryUnavailable) + ": " + H(model.DictionaryFailure) + "</p>");
      }

      // 한계 한 줄 — DELETE에 열 이벤트가 없는 구조
      sb.AppendLine("<p class=\"ms-body ms-unknown\">" + H(L.ColIoDeleteNoColumns) + "</p>");

      if (model.Tables.Count == 0)
      {
         sb.AppendLine($"<p class=\"ms-body ms-unknown\">{H(L.NoneNoData)}</p>");
         empties.Add(new EmptyNote("6.6 " + L.SecColumnIo, L.NoneNoData, L.BasisNoColumnIo));
      }
      else
      {
         // 테이블 × IN/OUT+⚠
         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColTable)}</th><th>{H(L.ColColumnIn)}</th>" +
                       $"<th>{H(L.ColColumnOut)}</th><th>{H(L.ColColumnUnknown)}</th></tr></thead><tbody>");
         foreach (var t in model.Tables)
         {
            // A table read only through SELECT * has HasStarUnknown set and InCount 0. Its IN cell
            // then shows the select-star label, not a dash that would suggest no reads.
            var inCell = t.HasStarUnknown && t.InCount == 0
               ? "<td><span class=\"ms-unknown\">" + H(L.ColIoUnknownSelectStar) + "</span></td>"
               : Cell(t.InCount, "crud-r");
            var warnCell = t.Unknowns.Count == 0 ? "<td><span class=\"crud-cell crud-empty\">–</span></td>"
               : $"<td><span class=\"ms-unknown\">{t.Unknowns.Count}</span></td>";
            sb.AppendLine("<tr><td class=\"mono\">" + H(t.QualifiedTable) + "</td>"
               + inCell + Cell(t.OutCount, "crud-u") + warnCell + "</tr>");
         }

         TblEnd(sb);
      }

      // 테이블별 열 표
      foreach (var t in model.Tables)
      {
         sb.AppendLine("<div class=\"ms-member\">");
         sb.AppendLine($"<h3 class=\"ms-h3\">{H(t.QualifiedTable)}</h3>");

         if (t.Columns.Count == 0)
         {
            sb.AppendLine($"<p class=\"ms-body ms-unknown\">{H(L.ColColumnUnknown)}</p>");
            sb.AppendLine("</div>");
            continue;
         }

         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColColumn)}</th><th>IN</th><th>OUT</th>" +
                       $"<th>{H(L.ColColumnRole)}</th><th>{H(L.ColLine)}</th>" +
                       $"<th>{H(L.ColMember)}</th><th>{H(L.ColColumnNote)}</th></tr></thead><tbody>");
         foreach (var c in t.Columns)
         {
            // Line numbers are sorted before joining. Example: lines {42, 7, 19} print as
            // "7,19,42".
            var roles = string.Join(", ", c.Roles.Select(L.RoleName));
            var lines = string.Join(",", c.Lines.OrderBy(x => x));
            var members = string.Join(", ", c.Members);
            var notes = new List<string>();
            // Expression, dictionary origin and dynamic flag are all shown when present, joined
            // with " · "; with none the note cell is empty.
            if (c.Expression is not null)
            {
               notes.Add(c.Expression);
            }

            if (c.FromDictionary)
            {
               notes.Add(L.ColIoFromDictionary);
            }

            if (c.IsDynamic)
            {
               notes.Add(L.LabelDynamic);
            }

            sb.AppendLine($"<tr><td class=\"mono\">{H(c.Column)}</td>"
               + $"<td>{(c.In ? "O" : "–")}</td><td>{(c.Out ? "O" : "–")}</td>"
               + $"<td>{H(roles)}</td><td class=\"num\">{H(lines)}</td>"
               + $"<td class=\"mono\">{H(members)}</td>"
               + $"<td class=\"mono\">{H(string.Join(" · ", notes))}</td></tr>");
         }

         TblEnd(sb);
         sb.AppendLine("</div>");
      }

      // 6.6.1 ⚠ 확인 필요 — 명시 unknown + 테이블 단위 미상
      var allUnknowns = model.Tables.SelectMany(t => t.Unknowns).Concat(model.LooseUnknowns).ToList();

      // 비어 있는 소계가 둘 이상이면 한 줄로 묶어요.
      var subs = new List<(string number, string title)>();
      if (allUnknowns.Count == 0)
      {
         subs.Add(("6.6.1", L.ColColumnUnknown));
      }

      if (model.TableUnknownColumns.Count == 0)
      {
         subs.Add(("6.6.2", L.ColIoTableUnknownBucket));
      }

      // This test must build the same two table sets as AppendTableSetDiff; if the two diverged,
      // the grouped heading and the 6.6.3 output would disagree.
      if (TableSetDiffIsEmpty(input))
      {
         subs.Add(("6.6.3", L.ColIoDifferentFromTableIo));
      }

      if (subs.Count > 1)
      {
         H3EmptyGroup(sb, empties, subs, L.NoneNotApplicable, L.BasisColumnIoClean, NoneInlinePlain);
      }

      if (allUnknowns.Count == 0)
      {
         if (subs.Count <= 1) H3Empty(sb, empties, "6.6.1", L.ColColumnUnknown, L.NoneNotApplicable, L.BasisColumnIoClean, NoneInlinePlain);
      }
      else
      {
         H3(sb, "6.6.1", L.ColColumnUnknown);
         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColLine)}</th><th>{H(L.ColMember)}</th><th>{H(L.ColTable)}</th>" +
                       $"<th>{H(L.ColColumnUnknown)}</th><th>{H(L.ColIoRawFragment)}</th></tr></thead><tbody>");
         // Rows are sorted by line, and OrderBy keeps the original order for equal lines.
         foreach (var u in allUnknowns.OrderBy(u => u.Line))
         {
            sb.AppendLine($"<tr><td class=\"num\">{u.Line}</td><td class=\"mono\">{H(u.Member)}</td>" +
                          $"<td class=\"mono\">{H(u.QualifiedTable)}</td>" +
                          $"<td class=\"ms-unknown\">{H(L.UnknownReason(u.Kind))}</td>" +
                          $"<td class=\"mono\">{H(u.RawFragment)}</td></tr>");
         }

         TblEnd(sb);
      }

      // 6.6.2 테이블 단위 — 가진 것이 테이블 이름뿐일 때
      if (model.TableUnknownColumns.Count == 0)
      {
         if (subs.Count <= 1) H3Empty(sb, empties, "6.6.2", L.ColIoTableUnknownBucket, L.NoneNotApplicable, L.BasisColumnIoClean, NoneInlinePlain);
      }
      else
      {
         H3(sb, "6.6.2", L.ColIoTableUnknownBucket);
         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColColumn)}</th><th>{H(L.ColColumnRole)}</th>" +
                       $"<th>{H(L.ColLine)}</th><th>{H(L.ColMember)}</th></tr></thead><tbody>");
         foreach (var c in model.TableUnknownColumns)
         {
            sb.AppendLine($"<tr><td class=\"mono\">{H(c.Column)}</td>" +
                          $"<td>{H(string.Join(", ", c.Roles.Select(L.RoleName)))}</td>" +
                          $"<td class=\"num\">{H(string.Join(",", c.Lines.OrderBy(x => x)))}</td>" +
                          $"<td class=\"mono\">{H(string.Join(", ", c.Members))}</td></tr>");
         }

         TblEnd(sb);
      }

      // 6.6.3 CRUD 집합과 다름
      AppendTableSetDiff(sb, input, L, empties, subs.Count > 1);

   }

   /// <summary>CRUD 테이블 집합과 열별 입출력 테이블 집합이 같은지 알려 줘요.</summary>
   private static bool TableSetDiffIsEmpty(MiniSpecDocumentInput input)
   {
      // Compares the upper-cased TableName values from the accesses with the upper-cased Table
      // values of the model; the QualifiedTable shown in the tables plays no part. A null model
      // counts as no difference.
      var model = input.ColumnIo;
      if (model == null)
      {
         return true;
      }

      var accessed = new HashSet<string>(
         (input.Object?.TableAccesses ?? new List<TableAccess>()).Select(a => a.TableName.ToUpperInvariant()),
         StringComparer.Ordinal);
      var columnIo = new HashSet<string>(
         model.Tables.Select(t => t.Table.ToUpperInvariant()),
         StringComparer.Ordinal);
      // Equal only when neither set has extras. Example: accesses {EMP, DEPT} against the model's
      // {EMP} leaves DEPT over, so the result is false.
      return !accessed.Except(columnIo).Any() && !columnIo.Except(accessed).Any();
   }

   /// <summary>
   /// 테이블 집합 차이 표(6.6.3)를 그려요.
   /// <paramref name="grouped"/>일 때 빈 소계는 묶음 머리말이 대신 적어요.
   /// </summary>
   private static void AppendTableSetDiff(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, List<EmptyNote> empties,
      bool grouped)
   {
      // The null-forgiving operator relies on the only caller, AppendColumnIo, having already
      // returned when the model is null.
      var model = input.ColumnIo!;
      var accessed = new HashSet<string>(
         (input.Object?.TableAccesses ?? new List<TableAccess>()).Select(a => a.TableName.ToUpperInvariant()),
         StringComparer.Ordinal);
      var columnIo = new HashSet<string>(
         model.Tables.Select(t => t.Table.ToUpperInvariant()),
         StringComparer.Ordinal);
      // Both difference lists are sorted ordinally. Tables found only by access analysis are
      // listed first, then those found only in the column model, each with "O" in the column of
      // the side that has it.
      var onlyAccess = accessed.Except(columnIo).OrderBy(x => x, StringComparer.Ordinal).ToList();
      var onlyColumn = columnIo.Except(accessed).OrderBy(x => x, StringComparer.Ordinal).ToList();
      if (onlyAccess.Count == 0 && onlyColumn.Count == 0)
      {
         if (!grouped) H3Empty(sb, empties, "6.6.3", L.ColIoDifferentFromTableIo,
            L.NoneNotApplicable, L.BasisColumnIoClean, NoneInlinePlain);
      }
      else
      {
         H3(sb, "6.6.3", L.ColIoDifferentFromTableIo);
         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColTable)}</th><th>{H(L.LabelTableDetail)}</th>" +
                       $"<th>{H(L.SecColumnIo)}</th></tr></thead><tbody>");
         foreach (var t in onlyAccess)
         {
            sb.AppendLine($"<tr><td class=\"mono\">{H(t)}</td><td>O</td>" +
                          $"<td class=\"ms-unknown\">{H(L.LabelNone)}</td></tr>");
         }
         foreach (var t in onlyColumn)
         {
            sb.AppendLine($"<tr><td class=\"mono\">{H(t)}</td><td class=\"ms-unknown\">{H(L.LabelNone)}</td>" +
                          $"<td>O</td></tr>");
         }
         TblEnd(sb);
      }
   }

   private static void AppendCrud(StringBuilder sb, DiagramLabels L, IReadOnlyList<TableAccess> accesses)
   {
      if (accesses.Count == 0)
      {
         sb.AppendLine($"<p class=\"ms-body ms-unknown\">{H(L.LabelNone)}</p>");
         return;
      }

      TblStart(sb);
      sb.AppendLine($"<th>{H(L.ColTable)}</th><th>C</th><th>R</th><th>U</th><th>D</th><th>⚡</th></tr></thead><tbody>");
      // Grouping is by upper-cased name. Each access adds one to exactly one of C/R/U/D, Merge
      // counting as U, and ⚡ counts dynamic accesses of any type. Example: select, dynamic select
      // and merge on EMP give R 2, U 1, ⚡ 1.
      foreach (var g in accesses.GroupBy(a => a.TableName.ToUpperInvariant()).OrderBy(g => g.Key, StringComparer.Ordinal))
      {
         var c = g.Count(x => x.AccessType == TableAccessType.Insert);
         var r = g.Count(x => x.AccessType == TableAccessType.Select);
         var u = g.Count(x => x.AccessType is TableAccessType.Update or TableAccessType.Merge);
         var d = g.Count(x => x.AccessType == TableAccessType.Delete);
         var dyn = g.Count(x => x.IsDynamic);
         sb.AppendLine($"<tr><td class=\"mono\">{H(g.Key)}</td>" +
                       Cell(c, "crud-c") + Cell(r, "crud-r") + Cell(u, "crud-u") + Cell(d, "crud-d") + Cell(dyn, "crud-dyn") +
                       "</tr>");
      }

      TblEnd(sb);
   }

   /// <summary>
   /// Zero shows a dash with the empty style; any other count shows the number with the given
   /// class.
   /// </summary>
   private static string Cell(int n, string cls)
   {
      return n == 0
         ? "<td><span class=\"crud-cell crud-empty\">–</span></td>"
         : $"<td><span class=\"crud-cell {cls}\">{n}</span></td>";
   }

   private static void AppendTuning(StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, List<EmptyNote> empties)
   {
      SecStart(sb, "7. " + H(L.SecTuning));

      if (input.Tuning.Count == 0)
      {
         SecEmpty(sb, empties, "7. " + L.SecTuning, L.NoneNotApplicable, L.BasisNoTuning);
      }
      else
      {
         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColRuleId)}</th><th>{H(L.ColSeverity)}</th><th>{H(L.ColMember)}</th>" +
                       $"<th>{H(L.ColLine)}</th><th>{H(L.ColTitle)}</th><th>{H(L.ColImpact)}</th></tr></thead><tbody>");
         foreach (var t in input.Tuning)
         {
            // Severity is matched by exact string equality with the localized labels; any other
            // text, including a label from another language, gets the low style.
            var sevCls = t.Severity == L.SeverityHigh ? "sev-high" : t.Severity == L.SeverityMid ? "sev-mid" : "sev-low";
            sb.AppendLine($"<tr><td class=\"mono\">{H(t.RuleId)}</td>" +
                          $"<td><span class=\"sev {sevCls}\">{H(t.Severity)}</span></td>" +
                          $"<td class=\"mono\">{H(t.MemberName)}</td><td class=\"num\">{t.Line}</td>" +
                          $"<td>{H(t.Title)}</td><td class=\"mono\">{H(t.Impact)}</td></tr>");
         }

         TblEnd(sb);
      }

      SecEnd(sb);
   }

   /// <summary>
   /// 한계 섹션 — 분석하지 못한 사실을 목록으로 적고, 빈 항목 원장(8.1)과 그림 크기 표(8.2)를 붙여요.
   /// </summary>
   private static void AppendLimits(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L, PlSqlObject obj,
      List<EmptyNote> empties)
   {
      SecStart(sb, "8. " + H(L.SecLimits), continuous: true);

      // Limit rows are gathered in a fixed order: incomplete-flow reasons, plain unknowns, the
      // balance mismatch count, the non-literal dynamic SQL count, then the column model's
      // coverage, table-level bucket and dictionary failure.
      var items = new List<string>();
      foreach (var r in input.CfgIncompleteReasons)
      {
         items.Add(string.Format(L.CfgIncomplete, r));
      }

      foreach (var u in input.Unknowns)
      {
         items.Add(u);
      }

      if (input.BalanceMismatches.Count > 0)
      {
         items.Add(string.Format(L.DfdUnbalanced, input.BalanceMismatches.Count));
      }

      // 리터럴이 아닌 동적 문장은 내용을 추측하지 않습니다 — 모른다는 사실을 그대로 적습니다
      var nonLiteral = obj.DynamicSqlAccesses.Count(d => !d.IsLiteral);
      if (nonLiteral > 0)
      {
         items.Add(string.Format(L.UnknownDynamicSql, nonLiteral));
      }

      // 열별 입출력(6.6) 커버리지 한계 — 표에 적힌 미지를 8번에도 명시
      if (input.ColumnIo != null)
      {
         items.Add(string.Format(
            L.ColIoCoverage,
            input.ColumnIo.SqlStatementsSeen,
            input.ColumnIo.SqlStatementsParsed,
            input.ColumnIo.UnknownCount));
         if (input.ColumnIo.TableUnknownColumns.Count > 0)
         {
            items.Add($"{L.ColIoTableUnknownBucket}: {input.ColumnIo.TableUnknownColumns.Count}");
         }
         if (!string.IsNullOrEmpty(input.ColumnIo.DictionaryFailure))
         {
            items.Add(L.ColIoUnknownDictionaryUnavailable + ": " + input.ColumnIo.DictionaryFailure);
         }
      }

      // With nothing to list, a plain "none" paragraph replaces the table, and 8.1 still follows.
      if (items.Count == 0)
      {
         sb.AppendLine($"<p class=\"ms-body\">{H(L.LabelNone)}</p>");
      }
      else
      {
         TblStart(sb);
         sb.AppendLine($"<th>#</th><th>{H(L.ColItem)}</th></tr></thead><tbody>");
         var n = 1;
         foreach (var it in items)
         {
            sb.AppendLine($"<tr><td class=\"num\">{n++}</td><td class=\"ms-unknown\">{H(it)}</td></tr>");
         }

         TblEnd(sb);
      }

      // 한계와 빈 항목을 한 섹션에 함께 둬요
      AppendEmptyLedger(sb, L, empties);

      // 크기가 조정된 그림의 표
      AppendFigureSizeNotice(sb, input, L);

      // 부록을 내지 않았을 때 — 생략 사실을 남깁니다
      if (!input.IncludeAppendix && input.AppendixSources.Count > 0)
      {
         sb.AppendLine("<p class=\"ms-body ms-unknown\">" + H(string.Format(L.AppendixOmitted, input.AppendixSources.Count)) + "</p>");
      }

      // The estimate note closes section 8 in every document.
      sb.AppendLine($"<div class=\"note\">{H(L.Estimated)}</div>");
      SecEnd(sb);
   }

   private static void AppendEmptyLedger(StringBuilder sb, DiagramLabels L, List<EmptyNote> empties)
   {
      // The 8.1 heading is always written; an empty ledger shows "none" under it.
      H3(sb, "8.1", L.LimitsEmptyTableTitle);

      if (empties.Count == 0)
      {
         sb.AppendLine($"<p class=\"ms-body\">{H(L.LabelNone)}</p>");
      }
      else
      {
         TblStart(sb);
         sb.AppendLine($"<th>{H(L.ColEmptyItem)}</th><th>{H(L.ColEmptyWhy)}</th>" +
                       $"<th>{H(L.ColEmptyBasis)}</th></tr></thead><tbody>");
         foreach (var e in empties)
         {
            sb.AppendLine($"<tr><td>{H(e.Item)}</td>" +
                          $"<td class=\"ms-unknown\">{H(e.Why)}</td>" +
                          $"<td>{H(e.Basis)}</td></tr>");
         }

         TblEnd(sb);
      }
   }

   /// <summary>
   /// 그림 크기 표(8.2) — 그림마다 자연 크기, 종이 위 비율, 사유를 적어요.
   /// </summary>
   private static void AppendFigureSizeNotice(StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L)
   {
      // With no notes, 8.2 is not written at all, not even its heading.
      if (input.FigureSizeNotes.Count == 0)
      {
         return;
      }

      // In NaturalAlways mode the third column is headed with the cut label; otherwise it is
      // headed as the share on paper. The cell value is PercentOnPaper in both cases.
      var natural = input.FigureScale == MiniSpecFigureScale.NaturalAlways;
      H3(sb, "8.2", L.FigTableTitle);
      TblStart(sb);
      sb.AppendLine($"<th>{H(L.FigTableColFig)}</th><th>{H(L.FigTableColNatural)}</th>"
         + $"<th>{H(natural ? L.FigTableColCut : L.FigTableColOnPaper)}</th>"
         + $"<th>{H(L.FigTableColWhy)}</th></tr></thead><tbody>");
      foreach (var n in input.FigureSizeNotes)
      {
         sb.AppendLine($"<tr><td>{H(n.Figure)}</td>"
            + $"<td class=\"num\">{n.NaturalWidth} × {n.NaturalHeight}</td>"
            + $"<td class=\"num\">{n.PercentOnPaper}%</td>"
            + $"<td class=\"ms-unknown\">{H(n.Why)}</td></tr>");
      }

      TblEnd(sb);
   }

   private static void AppendAppendix(StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L)
   {
      // The appendix needs both sources and IncludeAppendix; section 8 reports the case where
      // sources exist but are excluded.
      if (input.AppendixSources.Count == 0)
      {
         return;
      }

      if (!input.IncludeAppendix)
      {
         return;
      }

      SecStart(sb, H(L.SecAppendix));
      // 여러 그림 소스에 반복되는 **공통 스타일 블록**을 한 번만 적어요.
      var shared = MiniSpecAppendixSource.SharedClassDefBlock(input.AppendixSources);

      // A details element keeps the sources collapsed by default under a summary with their count.
      sb.AppendLine("<details class=\"ms-appendix\">");
      sb.AppendLine($"<summary>{H(string.Format(L.AppendixSummary, input.AppendixSources.Count))}</summary>");

      if (!string.IsNullOrEmpty(shared))
      {
         sb.AppendLine("<div class=\"ms-member\">");
         sb.AppendLine($"<h3 class=\"ms-h3\">{H(L.AppendixSharedStyles)}</h3>");
         sb.AppendLine($"<pre class=\"ms-code\">{H(shared)}</pre>");
         sb.AppendLine("</div>");
      }

      foreach (var (title, code) in input.AppendixSources)
      {
         // 공통 블록이 있을 때만 본문에서 classDef 를 떼어 내요.
         var body = string.IsNullOrEmpty(shared)
            ? code
            : MiniSpecAppendixSource.StripClassDefs(code);

         sb.AppendLine("<div class=\"ms-member\">");
         sb.AppendLine($"<h3 class=\"ms-h3\">{H(title)}</h3>");
         sb.AppendLine("<div class=\"ms-codewrap\">");
         // ms-only-screen marks the button for the screen only. data-done holds the text that
         // CopyScript's flash shows after a copy.
         sb.AppendLine($"<button type=\"button\" class=\"ms-copy ms-only-screen\" "
            + $"data-done=\"{H(input.CopiedLabel)}\">{H(input.CopyLabel)}</button>");
         // The shared block is added back inside the same pre, after a newline. Because CopyScript
         // copies textContent, the copied text holds the body plus the shared classDefs, not the
         // stripped body alone.
         sb.AppendLine("<pre class=\"ms-code\">" + H(body)
            + (string.IsNullOrEmpty(shared) ? string.Empty : "<span class=\"ms-shared-classdef\">\n" + H(shared) + "</span>")
            + "</pre>");
         sb.AppendLine("</div>");
         sb.AppendLine("</div>");
      }

      sb.AppendLine("</details>");
      SecEnd(sb);
   }

   /// <summary>
   /// 해당 종류의 그림이 있으면 번호를 매겨 제목·그림·캡션·경고·범례를 적어요. 없으면 아무것도 쓰지 않아요.
   /// </summary>
   private static void AppendFigureIfAny(
      StringBuilder sb, MiniSpecDocumentInput input, DiagramLabels L,
      DiagramKind kind, string number, ref int figNo, MiniSpecRenderMode mode)
   {
      // Only the first figure of the given kind is used; any later figure of the same kind is
      // ignored.
      var fig = input.Figures.FirstOrDefault(f => f.Kind == kind);
      if (fig == null)
      {
         return;
      }

      // The counter moves only when a figure exists, which keeps caption numbers consecutive. The
      // same figNo is passed to the lightbox open and close calls and to the caption.
      figNo++;
      sb.AppendLine($"<h3 class=\"ms-h3\">{number} {H(fig.Title)}</h3>");
      sb.AppendLine("<figure class=\"ms-fig\">");
      MiniSpecLightbox.OpenFigure(sb, figNo, L.LightboxHint);
      sb.AppendLine("<div class=\"ms-figbox\">");
      // Export with an SVG inserts it, unescaped, after ApplyNaturalSize. The Mermaid branch is
      // reached in Interactive mode and in Export mode when the SVG is blank; only Interactive
      // mode loads Mermaid to render it.
      if (mode == MiniSpecRenderMode.Export && !string.IsNullOrWhiteSpace(fig.Svg))
      {
         sb.AppendLine(MiniSpecSvgSizing.ApplyNaturalSize(fig.Svg!));
      }
      else if (!string.IsNullOrWhiteSpace(fig.MermaidSource))
      {
         // 화면은 Mermaid로 그립니다.
         sb.AppendLine($"<pre class=\"mermaid\">{H(fig.MermaidSource)}</pre>");
      }
      else
      {
         // With neither SVG nor source, the box shows "not available", and the heading, caption
         // and number are still written.
         sb.AppendLine($"<p class=\"ms-body ms-unknown\">{H(L.NotAvailable)}</p>");
      }

      sb.AppendLine("</div>");
      MiniSpecLightbox.CloseFigure(sb, figNo, L.LightboxClose);
      // The caption format takes three values in order: the figure number, the title and SourceOf.
      sb.AppendLine($"<figcaption>{H(string.Format(L.FigureCaption, figNo, fig.Title, fig.SourceOf))}</figcaption>");
      // Warnings and legend entries are written only when their lists are non-empty, each item
      // escaped and on its own line or chip.
      if (fig.Warnings.Count > 0)
      {
         sb.AppendLine("<div class=\"ms-warnband\">");
         foreach (var w in fig.Warnings)
         {
            sb.AppendLine($"<div class=\"ms-warnline\">⚠ {H(w)}</div>");
         }

         sb.AppendLine("</div>");
      }

      if (fig.Legend.Count > 0)
      {
         sb.AppendLine("<div class=\"ms-legend\">");
         foreach (var pill in fig.Legend)
         {
            sb.AppendLine($"<span class=\"chip\"><i></i>{H(pill)}</span>");
         }

         sb.AppendLine("</div>");
      }

      sb.AppendLine("</figure>");
   }
}
