using System.Text.Json;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// 보고서의 ERD 그림은 껍데기(Sonoma)가 스스로 Mermaid 로 다시 그려요. 그 화면에 <b>차트처럼 다루는 손길</b>을 더해요 —
/// 휠 = 세로로 움직임, <b>Ctrl+휠 = 확대/축소</b>, 끌기 = 움직임, 빈 곳 이중 클릭 = 100%,
/// 이름 <b>상자를 누르면 → 그 상자를 호스트에 알려요.</b>
/// </summary>
/// <remarks>
/// 껍데기의 기능을 별칭으로 다시 부르고 그 위에 그림을 다루는 손길만 얹어요.
/// <para/>
/// 상자의 정체(토큰 + 순번)는 <b>Mermaid 가 상자마다 붙이는 DOM id</b>(<c>{그림}-entity-{토큰}-{순번}</c>)에서 읽어요.
/// </remarks>
public static class ErdReportViewer
{
    /// <summary>화면 글 뭉치와 보고서 문서에, 넣음표로 한 번만 넣게 하는 기준 글.</summary>
    public const string Marker = "/*soldalor-report-erd-viewer*/";

    /// <summary>그림을 창 모서리에서 떼어 주는 여백(px). 크기 안내판(#erdsz)의 여백과 스크립트의 PAD 가 같은 값이에요.</summary>
    public const int Padding = 16;

    /// <summary>캔버스·크기 안내판·도구줄·상자에 매다는 간단한 치장.</summary>
    private const string Css = """

#cv{overflow:auto!important;cursor:default}
#cv.erd-dragging{cursor:grabbing}
#erdsz{position:absolute;left:0;top:0;width:1px;height:1px;pointer-events:none;visibility:hidden}
#tb .erd-actual,#tb .erd-fit{min-width:44px}
#wrap g[id*='-entity-']{cursor:pointer}

""";

    /// <summary>
    /// 껍데기가 있는 자리에서만 올려요. 보는 자리를 바꾸는 것은 껍데기의 확대·맞추기(<c>zm</c>·<c>resetView</c>·<c>fitAll</c>)
    /// 를 감싼 것뿐이에요. 그리고:
    /// <list type="bullet">
    /// <item><b>크기 안내판</b>(<c>#erdsz</c>)을 두고, transform 이 바뀔 때마다 스크롤 칸을 그림 크기 + 여백으로 두고
    /// 전체를 왼쪽 위 여백(<c>translate({Padding},{Padding}) scale({scale})</c>)에 앉혀요.</item>
    /// <item><b>휠 = 밀어 움직임</b>(브라우저 기본). <b>Ctrl+휠 = 마우스 자리를 기준으로</b> 확대/축소해요 —
    /// 껍데기의 「휠 = 확대」 처리기에는 보내지 않아요.</item>
    /// <item><b>끌기 = 스크롤.</b> 거의 안 움직였으면 「누름」이에요 — 이름 상자에 얹히면 호스트에 알려요(post).
    /// 이중 클릭은 상자면 알리고, 빈 곳이면 100% 로 돌아가요.</item>
    /// <item><b>이름으로 찾기</b>는 껍데기가 강조한 뒤 찾은 상자로 스크롤해요.</item>
    /// <item>그림(첫 <c>svg</c>)이 바뀌면 <b>처음 자리(100%)로 다시 시작</b>해요 — 창에 맞춰 줄이지 않아요.</item>
    /// </list>
    /// </summary>
    private const string Script = """

var cv=document.getElementById('cv'),wrap=document.getElementById('wrap'),zi=document.getElementById('zinfo');
if(!cv||!wrap)return;
var oZm=window.zm,oReset=window.resetView,oFit=window.fitAll,oFindAll=window.findAll,oFindNext=window.findNext;
var sizer=document.createElement('div');sizer.id='erdsz';cv.appendChild(sizer);
var lastSvg=null,fresh=false;

/* 도구줄 — ＋ 배율 － [100%] [맞춤]. 기호만 두지 않고 풍선에 뜻을 적어요. */
(function(){
  var bs=document.querySelectorAll('#tb button');
  for(var i=0;i<bs.length;i++){
    var oc=bs[i].getAttribute('onclick')||'';
    if(oc.indexOf('zm(1.2)')===0){bs[i].title=T.zoomIn;}
    else if(oc.indexOf('zm(0.83)')===0){bs[i].title=T.zoomOut;}
    else if(oc.indexOf('resetView')===0){bs[i].textContent='100%';bs[i].title=T.actual;bs[i].className+=' erd-actual';}
    else if(oc.indexOf('fitAll')===0){bs[i].textContent=T.fit;bs[i].title=T.fit;bs[i].className+=' erd-fit';}
  }
  var h=document.getElementById('hint'); if(h) h.textContent=T.hint;
})();

function scaleNow(){
  var m=/scale\(\s*([0-9.eE+-]+)\s*\)/.exec(wrap.style.transform||'');
  var v=m?parseFloat(m[1]):1; return (isFinite(v)&&v>0)?v:1;}

/* 껍데기가 transform 을 바꿀 때마다(확대·맞춤·끌기) 자리를 왼쪽 위 여백으로 되돌리고 스크롤 크기를 맞춰요. */
function layout(){
  var s=wrap.querySelector('svg');
  if(s&&s!==lastSvg){ lastSvg=s; fresh=true; oReset(); }   /* ⛔ 새 그림은 100% 로 시작 — 창에 맞춰 줄이지 않아요 */
  var sc=scaleNow();
  var m=/translate\(\s*([-0-9.eE+]+)px(?:\s*,\s*([-0-9.eE+]+)px)?\s*\)/.exec(wrap.style.transform||'');
  var tx=m?parseFloat(m[1]):NaN, ty=(m&&m[2]!==undefined)?parseFloat(m[2]):NaN;
  if(tx!==PAD||ty!==PAD){ wrap.style.transform='translate('+PAD+'px,'+PAD+'px) scale('+sc+')'; }
  var w=0,h=0; if(s){ w=parseFloat(s.style.width)||0; h=parseFloat(s.style.height)||0; }
  sizer.style.width=Math.ceil(w*sc+PAD*2)+'px'; sizer.style.height=Math.ceil(h*sc+PAD*2)+'px';
  if(zi) zi.textContent=Math.round(sc*100)+'%';
  if(fresh){ fresh=false; cv.scrollLeft=0; cv.scrollTop=0; }
}
new MutationObserver(function(){layout();}).observe(wrap,{attributes:true,attributeFilter:['style'],childList:true});

function zoomWith(fn,px,py){
  var s0=scaleNow(), cx=(cv.scrollLeft+px-PAD)/s0, cy=(cv.scrollTop+py-PAD)/s0;
  fn(); layout();
  var s1=scaleNow();
  cv.scrollLeft=Math.max(0,cx*s1+PAD-px); cv.scrollTop=Math.max(0,cy*s1+PAD-py);
}
window.zm=function(f){ zoomWith(function(){oZm(f);}, cv.clientWidth/2, cv.clientHeight/2); };
window.resetView=function(){ zoomWith(function(){oReset();}, cv.clientWidth/2, cv.clientHeight/2); };
window.fitAll=function(){ oFit(); layout(); cv.scrollLeft=0; cv.scrollTop=0; };

/* 휠 = 스크롤(브라우저 기본) · Ctrl+휠 = 마우스 자리 기준 확대/축소. 껍데기의 「휠 = 확대」 처리기에는 안 보내요. */
document.addEventListener('wheel',function(e){
  if(!cv.contains(e.target)) return;
  e.stopPropagation();
  if(e.ctrlKey){
    e.preventDefault();
    var r=cv.getBoundingClientRect();
    zoomWith(function(){oZm(e.deltaY<0?1.12:0.89);}, e.clientX-r.left, e.clientY-r.top);
  }
},{capture:true,passive:false});

/* 상자 찾기 — Mermaid 상자 DOM id 는 {그림}-entity-{토큰}-{순번}. */
function entityOf(el){
  while(el&&el!==wrap&&el!==document){
    if(el.getAttribute){
      var m=/(?:^|-)entity-(.+)-(\d+)$/.exec(el.getAttribute('id')||'');
      if(m) return {token:m[1],index:parseInt(m[2],10)};
    }
    el=el.parentNode;
  }
  return null;
}
function post(hit,clicks){
  try{
    if(hit&&window.chrome&&window.chrome.webview&&window.chrome.webview.postMessage)
      window.chrome.webview.postMessage({ns:NS,kind:'entity',token:hit.token,index:hit.index,clicks:clicks});
  }catch(err){}
}

/* 끌기 = 스크롤. 스크롤바 위에서 누른 것은 브라우저에 맡겨요. 거의 안 움직였으면 「누름」이에요. */
var dn=null;
document.addEventListener('mousedown',function(e){
  if(e.button!==0||!cv.contains(e.target)) return;
  var r=cv.getBoundingClientRect();
  e.stopPropagation();
  if(e.clientX-r.left>=cv.clientWidth||e.clientY-r.top>=cv.clientHeight) return;
  dn={x:e.clientX,y:e.clientY,sl:cv.scrollLeft,st:cv.scrollTop,moved:false,target:e.target};
  cv.classList.add('erd-dragging'); e.preventDefault();
},true);
document.addEventListener('mousemove',function(e){
  if(!dn) return;
  var dx=e.clientX-dn.x, dy=e.clientY-dn.y;
  if(Math.abs(dx)+Math.abs(dy)>4) dn.moved=true;
  cv.scrollLeft=dn.sl-dx; cv.scrollTop=dn.st-dy;
  e.stopPropagation();
},true);
document.addEventListener('mouseup',function(e){
  if(!dn) return;
  var d=dn; dn=null; cv.classList.remove('erd-dragging');
  if(!d.moved){ var hit=entityOf(d.target); if(hit) post(hit,1); }
},true);
document.addEventListener('dblclick',function(e){
  if(!cv.contains(e.target)) return;
  e.stopPropagation();
  var hit=entityOf(e.target);
  if(hit){ post(hit,2); } else { window.resetView(); }
},true);

/* 이름으로 찾기 — 껍데기가 강조한 뒤 찾은 상자로 스크롤해요. */
var fh=[],fx=-1;
function hitsFor(q){
  var out=[]; q=(q||'').trim().toLowerCase(); if(!q) return out;
  var s=wrap.querySelector('svg'); if(!s) return out;
  var ns=s.querySelectorAll('.node,.er.entityBox,.actor,g[id]');
  for(var i=0;i<ns.length;i++){ if((ns[i].textContent||'').toLowerCase().indexOf(q)>=0) out.push(ns[i]); }
  return out;
}
function reveal(n){
  try{
    var r=n.getBoundingClientRect(), c=cv.getBoundingClientRect();
    cv.scrollLeft+= (r.left+r.width/2)-(c.left+cv.clientWidth/2);
    cv.scrollTop += (r.top+r.height/2)-(c.top+cv.clientHeight/2);
  }catch(err){}
}
window.findAll=function(q){ oFindAll(q); layout(); fh=hitsFor(q); fx=fh.length?0:-1; if(fx>=0) reveal(fh[0]); };
window.findNext=function(step){ oFindNext(step); layout(); if(!fh.length) return; fx=(fx+step+fh.length)%fh.length; reveal(fh[fx]); };

layout();

""";

    /// <summary>껍데기(Sonoma) BODY 끝에 화면용 CSS·도우미 스크립트를 넣어요 — 스크롤·확대·상자 누름(보고서 화면에서만).</summary>
    /// <param name="shellHtml">껍데기 HTML — 끝 BODY 가 있어야 해요.</param>
    /// <param name="labels">도구줄 배율 풍선에 적을 글(null 이면 기본 글).</param>
    public static string WithScrollAndZoom(string shellHtml, DiagramLabels labels)
    {
        // A null shell throws ArgumentNullException before the marker check.
        ArgumentNullException.ThrowIfNull(shellHtml);
        // The marker check makes repeated calls return the input untouched. Injecting twice would
        // wrap the zoom and find functions a second time and add a second sizer. The check is
        // ordinal, so only the exact marker text counts.
        if (shellHtml.Contains(Marker, StringComparison.Ordinal)) return shellHtml;   // 이미 넣었어요
        // The search is case-insensitive and takes the last match, so "</BODY>" still counts and
        // an earlier "</body>" inside the shell's own text is skipped. The layer goes at the end
        // of the body because the script reads #cv, #wrap and window.zm, resetView, fitAll,
        // findAll and findNext as soon as it runs. Those must already exist before it captures and
        // wraps them.
        var close = shellHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        // Without a closing body tag nothing is appended. The call fails instead of returning a
        // shell that lacks the viewer.
        if (close < 0) throw new InvalidOperationException("ERD 그림 화면을 준비하지 못해 그리지 못했습니다.");
        // A null labels argument falls back to the default labels rather than failing.
        labels ??= new DiagramLabels();
        // The default System.Text.Json encoder escapes characters like < and > and quotes. Label
        // text therefore stays inside the T object literal and cannot end the script element
        // early.
        var ui = JsonSerializer.Serialize(new
        {
            zoomIn = labels.ViewerZoomIn,
            zoomOut = labels.ViewerZoomOut,
            actual = labels.ViewerReset,           // 100% — 「보이는 크기 그대로」
            fit = labels.ViewerFit,                // 맞춤 — 껍데기 fitAll 과 같은 말
            hint = labels.ViewerHint,
        });
        // Script ends in a bare return when #cv or #wrap is absent, so it has to run inside this
        // function wrapper. T, NS and PAD are declared ahead of it because the script reads them
        // as free names. PAD is written with the invariant culture so the number is always plain
        // digits that JavaScript can read. It must match the padding of the #erdsz sizer: with PAD
        // 16 at scale 2, an 800px-wide svg gets a 1632px scroll width.
        var layer = "<style>" + Marker + Css + "</style>\n<script>" + Marker + "\n(function(){\nvar T=" + ui + ";\nvar NS=" + JsonSerializer.Serialize("report-erd")
            + ";\nvar PAD=" + Padding.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";\n" + Script + "\n})();</script>\n";
        // Insert returns a new string. The layer sits immediately before the closing body tag and
        // the caller's string is left unchanged.
        return shellHtml.Insert(close, layer);
    }
}
