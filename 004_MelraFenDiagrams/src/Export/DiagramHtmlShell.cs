/*
 * Builds a single HTML page that renders a Mermaid diagram source in a viewer the user can pan,
 * zoom and search. Build writes a CSP that allows scripts, images and fonts only from the virtual
 * host, loads Mermaid from that host, and emits a toolbar whose inline handlers call functions the
 * embedded script publishes on window. It then configures Mermaid with raised size limits and
 * token-based theme variables, and calls __render with the source. The script keeps shared state
 * for scale and offsets, a render sequence counter, find hits and PNG export. The host drives it
 * through __render, __stat, __getSvg and the two-step __startPng then __pollPng, polling until the
 * state is 'done' or 'error'.
 */
using System.Text;
using System.Text.Json;
using MelraFen.Diagrams.MiniSpec;

namespace MelraFen.Diagrams.Export;

/// <summary>미니명세서 렌더 HTML 껍데기. Viewer 와 PNG/SVG 저장이 이것을 공유해요
/// (두 화면이 서로 다른 껍데기를 그리면 저장본만 달라져요).</summary>
public static class DiagramHtmlShell
{
    /// <summary>CDN <b>없음</b> — mermaid.min.js 는 <b>가상 호스트 매핑</b>으로 가리켜요.
    /// 화면과 저장이 같은 출처를 써서 <b>화면에서 되면 저장도 되는</b> 단일 출처예요.</summary>
    public const string MermaidUrl = "https://MelraFen.local/Resources/mermaid.min.js";

    /// <summary><see cref="DiagramPathResolver"/>에 등록하는 가상 호스트예요. 이름을 바꾸면 매핑도 같이 바꿔요.</summary>
    public const string VirtualHost = "MelraFen.local";

    /// <summary>리소스 루트(repo 루트) 기준 상대 경로 — <b>단일 진실</b>. CLI·GUI·EXE가
    /// 서로 다르게 계산하면 업그레이드 전에는 되던 다이어그램이 업그레이드와 함께 깨져요.</summary>
    public const string MermaidRelativePath = "Resources\\mermaid.min.js";

    /// <summary>Mermaid <c>maxTextSize</c> — 원문 길이가 이 값을 넘으면 Mermaid 가 렌더하지 않고
    /// <c>Maximum text size in diagram exceeded</c> 를 던져요.</summary>
    public const int MaxTextSize = 5_000_000;

    /// <summary>Mermaid <c>maxEdges</c> — 초과하면 <c>TooManyEdgesError</c>. 기본값 500 은 일반 그래프에
    /// 너무 낮아 <b>정상 명세서</b>도 거부해요.</summary>
    public const int MaxEdges = 100_000;

    /// <summary>CSP — **외부 연결을 전부 막아요**(<c>connect-src 'none'</c>). 스크립트·이미지·폰트만 가상 호스트를 허용해요.</summary>
    public const string Csp =
        "default-src 'none'; script-src https://" + VirtualHost + " 'unsafe-inline'; " +
        "style-src 'unsafe-inline'; img-src data: https://" + VirtualHost + "; " +
        "font-src https://" + VirtualHost + "; connect-src 'none'; frame-src 'none'; object-src 'none'";

    // 뷰어 동작 — ⛔ 조용한 폴백 금지: 렌더 실패는 **원인과 함께** 그 화면에 드러나요.
    // 사용자 문자열은 **라벨에서** 와요.
    private const string ViewerScript = """

        var sc=1,tx=20,ty=20,seq=0,pngState='idle',pngData='';
        var cv=document.getElementById('cv'), wrap=document.getElementById('wrap');
        var zi=document.getElementById('zinfo'), eb=document.getElementById('errbox');

        function applyT(){wrap.style.transform='translate('+tx+'px,'+ty+'px) scale('+sc+')';
          zi.textContent=Math.round(sc*100)+'%';}
        function zm(f){var ns=Math.min(Math.max(sc*f,0.05),10);
          var cx=cv.clientWidth/2,cy=cv.clientHeight/2;
          tx=cx-(cx-tx)*(ns/sc);ty=cy-(cy-ty)*(ns/sc);sc=ns;applyT();}
        function resetView(){sc=1;center();}
        function svgEl(){return wrap.querySelector('svg');}

        /* ⛔ Mermaid 는 SVG 에 max-width 를 걸고 width/height 를 %로 둬요. 그대로 두면
           레이아웃 크기와 viewBox 크기가 달라 fitAll 이 **엉뚱한 배율**을 계산합니다
           (실측: 액티비티가 39% 로 줄어 화면 구석에 박혔어요).
           그래서 삽입 직후 실제 픽셀 크기를 못 박아 둘을 일치시킵니다. */
        function normalizeSvg(){
          var s=svgEl(); if(!s) return;
          var w=0,h=0,vb=s.getAttribute('viewBox');
          if(vb){var p=vb.split(/[\s,]+/); w=parseFloat(p[2]); h=parseFloat(p[3]);}
          if(!w||!h){ try{var b=s.getBBox(); w=b.width; h=b.height;}catch(e){} }
          if(!w||!h){ w=800; h=600; }
          s.removeAttribute('width'); s.removeAttribute('height');
          s.style.maxWidth='none'; s.style.width=w+'px'; s.style.height=h+'px';
        }
        function svgSize(s){
          var rc=s.getBoundingClientRect();
          var b={w:rc.width/sc,h:rc.height/sc};
          if(!b.w||!b.h){ try{var r=s.getBBox();b.w=r.width;b.h=r.height;}catch(e){} }
          if(!b.w||!b.h){b.w=s.scrollWidth||300;b.h=s.scrollHeight||300;}
          return b;}
        function fitAll(){var s=svgEl();if(!s){resetView();return;}
          var cw=cv.clientWidth,ch=cv.clientHeight,b=svgSize(s);
          if(b.w<=0||b.h<=0){resetView();return;}
          sc=Math.min((cw-40)/b.w,(ch-40)/b.h,1.5);
          if(!isFinite(sc)||sc<=0)sc=1;
          tx=Math.max((cw-b.w*sc)/2,10);ty=Math.max((ch-b.h*sc)/2,10);applyT();}
        function center(){var s=svgEl();if(!s){tx=20;ty=20;applyT();return;}
          var cw=cv.clientWidth,ch=cv.clientHeight,b=svgSize(s);
          tx=Math.max((cw-b.w*sc)/2,10);ty=Math.max((ch-b.h*sc)/2,10);applyT();}
        window.zm=zm;window.resetView=resetView;window.fitAll=fitAll;

        /* ── 이름으로 찾기 ──
           ⛔ 「전량 표시」는 찾는 수단이 있어야 완성이에요. 없으면 1,004개 중에서 못 찾고,
              못 찾으면 안 보여준 것과 같아요.
           ⛔ 0건을 조용히 넘기지 않아요 — 「없음」이라고 <b>적어요</b>. */
        var fhits=[],fidx=-1;
        var fi=document.getElementById('finfo');
        function fclear(){
          fhits.forEach(function(n){ if(n.__ob!==undefined){n.style.outline=n.__ob;} });
          fhits=[];fidx=-1;}
        function findAll(q){
          fclear();
          q=(q||'').trim().toLowerCase();
          if(!q){fi.textContent='';return;}
          var s=svgEl(); if(!s){fi.textContent=FNONE;return;}
          var nodes=s.querySelectorAll('.node,.er.entityBox,.actor,g[id]');
          for(var i=0;i<nodes.length;i++){
            var t=(nodes[i].textContent||'').toLowerCase();
            if(t.indexOf(q)>=0) fhits.push(nodes[i]);
          }
          if(fhits.length===0){fi.textContent=FNONE;return;}
          fhits.forEach(function(n){ n.__ob=n.style.outline; n.style.outline='3px solid #B8860B'; });
          fidx=-1;findNext(1);
        }
        function findNext(step){
          if(fhits.length===0){fi.textContent=FNONE;return;}
          fidx=(fidx+step+fhits.length)%fhits.length;
          fi.textContent=FCNT.replace('{0}',fidx+1).replace('{1}',fhits.length);
          var n=fhits[fidx];
          try{
            var r=n.getBoundingClientRect(), c=cv.getBoundingClientRect();
            tx+= (c.left+c.width/2)-(r.left+r.width/2);
            ty+= (c.top+c.height/2)-(r.top+r.height/2);
            applyT();
          }catch(e){}
        }
        window.findAll=findAll;window.findNext=findNext;

        var drag=false,ox=0,oy=0,otx=0,oty=0;
        cv.addEventListener('mousedown',function(e){if(e.button!==0)return;drag=true;
          ox=e.clientX;oy=e.clientY;otx=tx;oty=ty;cv.classList.add('dragging');e.preventDefault();});
        document.addEventListener('mousemove',function(e){if(!drag)return;
          tx=otx+(e.clientX-ox);ty=oty+(e.clientY-oy);applyT();});
        document.addEventListener('mouseup',function(){drag=false;cv.classList.remove('dragging');});
        cv.addEventListener('dblclick',function(){resetView();});
        cv.addEventListener('wheel',function(e){e.preventDefault();
          var f=e.deltaY<0?1.12:0.89;var ns=Math.min(Math.max(sc*f,0.05),10);
          var r=cv.getBoundingClientRect();var mx=e.clientX-r.left,my=e.clientY-r.top;
          tx=mx-(mx-tx)*(ns/sc);ty=my-(my-ty)*(ns/sc);sc=ns;applyT();},{passive:false});

        // ⛔ 조용한 폴백 금지 — 못 그리면 사유를 화면에 그대로 적어요.
        window.__render=function(src){
          eb.style.display='none';eb.textContent='';
          fclear(); if(fi) fi.textContent='';   /* 새로 그리면 찾기 결과는 무효예요 */
          var id='mmd'+(seq++);
          try{
            var p=mermaid.render(id,src);
            if(p&&typeof p.then==='function'){
              p.then(function(r){wrap.innerHTML=r.svg;normalizeSvg();fitAll();window.__last='ok';})
               .catch(function(e){__fail(id,e);});
            }else{wrap.innerHTML=(p&&p.svg)?p.svg:p;normalizeSvg();fitAll();window.__last='ok';}
            return 'started';
          }catch(e){__fail(id,e);return 'error';}
        };
        function __fail(id,e){
          var stray=document.getElementById('d'+id);
          if(stray&&stray.parentNode)stray.parentNode.removeChild(stray);
          wrap.innerHTML='';
          var msg=(e&&e.message)?e.message:String(e);
          eb.textContent=ERRP+': '+msg;eb.style.display='block';
          window.__last='error:'+msg;
        }
        window.__last='';
        window.__stat=function(){var s=svgEl();
          if(!s)return JSON.stringify({ok:false,nodes:0,w:0,h:0,err:eb.textContent});
          var b=svgSize(s);
          return JSON.stringify({ok:true,nodes:s.querySelectorAll('.node,.er.entityBox,.actor').length,
            w:Math.round(b.w),h:Math.round(b.h),err:''});};
        window.__getSvg=function(){var s=svgEl();if(!s)return '';
          return new XMLSerializer().serializeToString(s);};

        // PNG 는 이미지 디코딩이 비동기라 ExecuteScriptAsync 한 번으로 못 받아요 → 시작/수거를 나눠요.
        window.__startPng=function(scale){
          pngState='working';pngData='';
          var s=svgEl();if(!s){pngState='error';pngData='no svg';return 'error';}
          var b=svgSize(s);
          var xml=new XMLSerializer().serializeToString(s);
          var img=new Image();
          img.onload=function(){
            try{
              var c=document.createElement('canvas');
              c.width=Math.max(1,Math.round(b.w*scale));c.height=Math.max(1,Math.round(b.h*scale));
              var g=c.getContext('2d');
              g.fillStyle=getComputedStyle(document.body).backgroundColor||'#ffffff';
              g.fillRect(0,0,c.width,c.height);
              g.drawImage(img,0,0,c.width,c.height);
              pngData=c.toDataURL('image/png');pngState='done';
            }catch(err){pngState='error';pngData=String(err);}
          };
          img.onerror=function(){pngState='error';pngData='image decode failed';};
          img.src='data:image/svg+xml;charset=utf-8,'+encodeURIComponent(xml);
          return 'started';
        };
        window.__pollPng=function(){return JSON.stringify({state:pngState,data:pngData});};
        applyT();

        """;

    /// <summary>뷰어용 단일 HTML 을 만들어요. <paramref name="labels"/> 의 값은 <b>JSON 으로 직렬화</b>해
    /// 문서 스크립트에 넣어요 — 문자열 사이에 HTML 이 오는 경로를 만들지 않아요(경로·파일명이 끼기 때문).</summary>
    public static string Build(string mermaidSource, bool dark, DiagramLabels? labels)
    {
        // A null labels argument is replaced by a default DiagramLabels, so every label property
        // read below can be dereferenced without further checks.
        labels ??= new DiagramLabels();
        var srcLiteral = JsonSerializer.Serialize(mermaidSource ?? string.Empty);
        // The theme attribute is emitted only for dark mode; in light mode the html tag carries no
        // data-theme at all.
        var theme = dark ? " data-theme=\"dark\"" : string.Empty;
        // 토큰 파일 하나(패리티) — CSS 와 같은 토큰을 Mermaid 도 불러요.
        var mmdVars = MiniSpecTokens.MermaidThemeVariablesJson(dark);
        // The page is assembled top to bottom and the order matters. The CSP meta comes before any
        // script it governs, and Mermaid loads in the head so it exists when the inline script
        // runs. The inline script sits after the toolbar and canvas so its getElementById lookups
        // find zinfo, cv, wrap, errbox and finfo.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine($"<html lang=\"ko\"{theme}>");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\"/>");
        // The policy string contains only single quotes, so it can sit inside the double-quoted
        // content attribute without escaping.
        sb.AppendLine($"<meta http-equiv=\"Content-Security-Policy\" content=\"{Csp}\"/>");
        // ⛔ CDN 금지 — mermaid.min.js 는 Resources\ 에 포함돼 있고 가상 호스트 매핑으로 읽어요.
        sb.AppendLine($"<script src=\"{MermaidUrl}\"></script>");
        // The viewer stylesheet is inlined because the CSP allows styles only as 'unsafe-inline';
        // a linked stylesheet would be refused.
        sb.AppendLine("<style>");
        sb.AppendLine(MiniSpecCss.Viewer);
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        // The toolbar buttons call zm, resetView, fitAll, findAll and findNext through inline
        // handlers, which resolve global names, so the script assigns those functions onto window
        // instead of leaving them only inside its closure.
        sb.AppendLine("<div id=\"tb\">");
        // zm(1.2) and zm(0.83) are near-reciprocal, so one zoom in followed by one zoom out
        // returns close to the original scale (1.2 × 0.83 = 0.996).
        sb.AppendLine($"  <button onclick=\"zm(1.2)\" title=\"{Attr(labels.ViewerZoomIn)}\">＋</button>");
        sb.AppendLine("  <span id=\"zinfo\">100%</span>");
        sb.AppendLine($"  <button onclick=\"zm(0.83)\" title=\"{Attr(labels.ViewerZoomOut)}\">－</button>");
        sb.AppendLine($"  <button onclick=\"resetView()\" title=\"{Attr(labels.ViewerReset)}\">↺</button>");
        sb.AppendLine($"  <button onclick=\"fitAll()\" title=\"{Attr(labels.ViewerFit)}\">⊡</button>");
        // Typing reruns the search on every input; Enter moves to the next hit and Shift+Enter to
        // the previous one, wrapping around at either end.
        sb.AppendLine("  <input id=\"fq\" type=\"text\" placeholder=\"" + Attr(labels.ViewerFindPlaceholder) + "\" oninput=\"findAll(this.value)\" onkeydown=\"if(event.key==='Enter'){findNext(event.shiftKey?-1:1);}\"/>");
        sb.AppendLine("  <button onclick=\"findNext(-1)\" title=\"◀\">◀</button>");
        sb.AppendLine("  <button onclick=\"findNext(1)\" title=\"▶\">▶</button>");
        sb.AppendLine("  <span id=\"finfo\"></span>");
        // The hint is element text, so Html is enough here. The title and placeholder values above
        // use Attr because they sit inside double-quoted attributes.
        sb.AppendLine($"  <span id=\"hint\">{Html(labels.ViewerHint)}</span>");
        sb.AppendLine("</div>");
        // cv is the viewport that receives drag, wheel and double-click events. wrap holds the
        // rendered SVG and carries the translate/scale transform, and errbox shows the failure
        // message in place of the diagram.
        sb.AppendLine("<div id=\"cv\"><div id=\"wrap\"></div><pre id=\"errbox\"></pre></div>");
        sb.AppendLine("<script>");
        // The IIFE keeps the viewer's state variables out of the global scope; only what the
        // script assigns to window can be reached from handlers or the host.
        sb.AppendLine("(function(){");
        // ERRP, FCNT and FNONE must be declared before the viewer script because its functions
        // read them. findNext replaces {0} in FCNT with the 1-based hit index and {1} with the hit
        // count; for example, the third of seven hits gives 3 and 7.
        sb.AppendLine($"var ERRP={JsonSerializer.Serialize(labels.ViewerRenderFailed)};");
        sb.AppendLine($"var FCNT={JsonSerializer.Serialize(labels.ViewerFindCount)};");
        sb.AppendLine($"var FNONE={JsonSerializer.Serialize(labels.ViewerFindNone)};");
        // ⛔ maxTextSize·maxEdges 를 풀어요(근거: 위 상수 주석). 이게 빠져 있으면 큰 명세서가
        //    "Maximum text size… exceeded" 로 거부돼요.
        sb.AppendLine("mermaid.initialize({startOnLoad:false,theme:'base',");
        // mmdVars is inserted as a raw object literal, so it has to be valid JSON or the whole
        // inline script fails to parse.
        sb.AppendLine($"  themeVariables:{mmdVars},");
        sb.AppendLine($"  maxTextSize:{MaxTextSize},maxEdges:{MaxEdges},");
        // htmlLabels:false draws flowchart labels as SVG text elements rather than embedded HTML;
        // the padding and spacing values are in pixels.
        sb.AppendLine("  flowchart:{curve:'basis',padding:16,nodeSpacing:48,rankSpacing:56,htmlLabels:false},");
        // useMaxWidth:false keeps sequence and ER diagrams at their natural size instead of
        // shrinking them to the container. This matches normalizeSvg, which pins the SVG to its
        // viewBox size.
        sb.AppendLine("  sequence:{useMaxWidth:false},er:{useMaxWidth:false},");
        sb.AppendLine("  securityLevel:'strict'});");
        // The viewer script comes after initialize so Mermaid is configured before any render. It
        // ends by applying the initial 20px offset at 100% scale.
        sb.AppendLine(ViewerScript);
        // Rendering starts as soon as this script runs, and the call returns 'started' or 'error'.
        // The outcome is left in window.__last as 'ok' or 'error:' plus the message, and __stat
        // reports node count and size. Calling __render again replaces the diagram and clears any
        // find highlights.
        sb.AppendLine($"window.__render({srcLiteral});");
        sb.AppendLine("})();");
        sb.AppendLine("</script>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Attr adds double-quote escaping on top of Html. Every attribute written here is
    /// double-quoted, so single quotes are left as they are. For example, Zoom "in" &amp; out
    /// becomes Zoom &amp;quot;in&amp;quot; &amp;amp; out.
    /// </summary>
    private static string Attr(string s) => Html(s).Replace("\"", "&quot;", System.StringComparison.Ordinal);

    /// <summary>
    /// Ampersands are replaced first; doing that later would turn the &amp; of an already written
    /// &amp;lt; into &amp;amp;lt;. A null string yields an empty result.
    /// </summary>
    private static string Html(string s) => (s ?? string.Empty)
        .Replace("&", "&amp;", System.StringComparison.Ordinal)
        .Replace("<", "&lt;", System.StringComparison.Ordinal)
        .Replace(">", "&gt;", System.StringComparison.Ordinal);
}
