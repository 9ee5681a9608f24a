using System.Text;

namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// 그림 확대(라이트박스) — rev35.
///
/// **왜 네이티브 `=:target` 플래시가 아니라 체크박스인가요?**
/// 템플릿에는 스크립트를 심을 수 없었어요. `=:target` 으로 열면 〈닫기〉가 `href="#"` 라서
/// 닫으려면 **방금 본 그림을 지나 목차로 다시 돌아가야** 해요 — 닫기는 한 번 누르는 곳인데
/// 도달 비용이 **한 문서 순회**(사용자 지적 2026-09-01). 체크박스는 열림 상태가 **그림 옆**에 있어서
/// 라벨만 누르면 닫혀요.
///
/// **왜 `=:target` 을 치우나요?** 치우지 않으면 같은 그림에서 두 번 토글돼서 **안 열려요** — 실측으로 확인했어요.
///
/// **스크립트는 왜 또 심나요?** ESC 로 닫기만 필요해요. 체크박스라 **닫기는 멘트만 있으면 돼요.**
/// ⛔ 스크립트는 적재 시 타입으로 거부돼요 — `MiniSpecDocument.Spec` 에 스크립트 필드가 없어요.
/// 소스 필터가 아니라 **형식이 못 담게** 해서 멘트가 스펙으로 새는 길이 없어요. 이 슬러그는 소스가 아니라
/// **렌더가 만들어 넣은** 코드예요.
/// </summary>
public static class MiniSpecLightbox
{
    /// <summary>체크박스 id 접두사 — 렌더러(여는 쪽)와 필터(막는 쪽)가 **같은 약속**을 써요.</summary>
    public const string TogglePrefix = "msfig";

    /// <summary>⛔ ESC 닫기 스크립트 — 여는 것은 체크박스가, 촬영 도구가 연 열림 상태도 **같은 체크박스**가 말해요.</summary>
    public const string EscapeScript = """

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

        """;

    /// <summary>
    /// 그림 하나를 여는 체크박스와 〈여는〉 라벨을 써요 — 라벨 안에 그림이 들어가요.
    /// </summary>
    public static void OpenFigure(StringBuilder sb, int figNo, string hint)
    {
        // The id is built with the invariant culture so the renderer and the script's 'msfig'+i
        // lookup agree on plain digits; the same figNo must be passed to CloseFigure or the close
        // label targets no checkbox.
        var id = TogglePrefix + figNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The checkbox carries the open state next to the figure, so the Escape handler only
        // unchecks '.ms-figtoggle:checked' and needs no other state. The hint is escaped before it
        // lands in the attribute.
        sb.AppendLine($"<input type=\"checkbox\" class=\"ms-figtoggle\" id=\"{id}\" aria-label=\"{Attr(hint)}\"/>");
        // This label is left open on purpose; the figure markup goes inside it and CloseFigure
        // writes the matching closing tag.
        sb.AppendLine($"<label class=\"ms-figopen\" for=\"{id}\">");
    }

    /// <summary>⛔ 〈닫기〉는 **라벨**이에요 — 같은 체크박스를 끄면 돼요. 이전의 `href="#"` 는 목차로 돌아가야 닫혔어요(사용자 지적 2026-09-01).</summary>
    public static void CloseFigure(StringBuilder sb, int figNo, string closeText)
    {
        // Must match the id OpenFigure built for the same figNo, or the close label toggles
        // nothing.
        var id = TogglePrefix + figNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Closes the opening label first, so the close label sits outside it and a click on it is
        // not also taken as a click on the opening label.
        sb.AppendLine("</label>");
        sb.AppendLine($"<label class=\"ms-figclose\" for=\"{id}\" aria-label=\"{Attr(closeText)}\">&times;</label>");
    }

    /// <summary>
    /// Escapes only the four characters that can end or break a double-quoted attribute; null
    /// becomes empty text, so an unset hint or close text still gives a valid attribute.
    /// </summary>
    private static string Attr(string s)
        => (s ?? string.Empty).Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}
