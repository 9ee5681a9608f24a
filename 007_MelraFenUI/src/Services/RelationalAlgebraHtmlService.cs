using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Services;

/// <summary>
/// 결과 뷰 관계대수 패널의 HTML — 유니코드 관계대수 식(σ π ⨝ …, 줄바꿈·들여쓰기 포함)을 줄마다 LaTeX 로 옮겨
/// 앱에 번들된 KaTeX(가상 호스트 MelraFen.local)로 그린다. 네트워크는 쓰지 않는다.
/// KaTeX 를 못 읽으면 원래 유니코드 글이 그대로 남는다.
/// </summary>
public sealed class RelationalAlgebraHtmlService
{
    private const string KatexBase = "https://MelraFen.local/Resources/katex/";

    private const string Csp =
        "default-src 'none'; script-src https://MelraFen.local 'unsafe-inline'; " +
        "style-src https://MelraFen.local 'unsafe-inline'; font-src https://MelraFen.local; " +
        "img-src data:; connect-src 'none'; frame-src 'none'; object-src 'none'";

    // Unicode operator → LaTeX command. Outer joins have no KaTeX symbol of their own, so the
    // half-joins stand in (the same pairing RelationalAlgebraService uses for its LaTeX output).
    private static readonly Dictionary<char, string> Symbols = new()
    {
        ['σ'] = @"\sigma", ['π'] = @"\pi", ['γ'] = @"\gamma", ['δ'] = @"\delta",
        ['τ'] = @"\tau", ['ρ'] = @"\rho",
        ['⨝'] = @"\bowtie", ['⟕'] = @"\ltimes", ['⟖'] = @"\rtimes", ['⟗'] = @"\bowtie",
        ['×'] = @"\times", ['∪'] = @"\cup", ['∩'] = @"\cap", ['−'] = "-",
        ['∧'] = @"\land", ['∨'] = @"\lor", ['¬'] = @"\lnot",
    };

    /// <summary>
    /// 브러시의 색을 CSS 용 "#RRGGBB" 로. 단색 브러시가 아니거나 null 이면 빈 문자열 — 그때는 페이지의 기본 색을 쓴다.
    /// </summary>
    public static string BrushToHex(Brush? brush)
        => brush is SolidColorBrush solid
            ? $"#{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}"
            : string.Empty;

    /// <summary>
    /// 식 전체를 한 페이지로. <paramref name="isEmpty"/> 이면 식 대신 안내 문구를 보인다.
    /// 색 인자가 비었으면 밝은 기본 색을 쓴다.
    /// </summary>
    public string BuildPrettified(string? algebra, string background, string foreground, string accent, string subtle, bool isEmpty)
    {
        var bg = Or(background, "#FFFFFF");
        var fg = Or(foreground, "#1E1E1E");
        var ac = Or(accent, "#0078D4");
        var sb2 = Or(subtle, "#808080");

        var rows = new List<object>();
        if (!isEmpty && !string.IsNullOrEmpty(algebra))
        {
            foreach (var rawLine in algebra.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var trimmed = rawLine.TrimStart(' ');
                if (trimmed.Length == 0) continue;
                int indent = rawLine.Length - trimmed.Length;
                // Notices and failures from the converter (ℹ, ⚠ at the start) are prose, not algebra.
                bool prose = trimmed[0] is 'ℹ' or '⚠';
                rows.Add(new { indent, text = trimmed, tex = prose ? null : ToLatex(trimmed) });
            }
        }

        var placeholder = L.T("Ra_Empty_Placeholder", "아직 관계대수가 없어요 — F6 으로 실행계획을 뽑으면 여기에 보여요");
        var sb = new StringBuilder(4096);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(Csp).Append("\">");
        sb.Append("<link rel=\"stylesheet\" href=\"").Append(KatexBase).Append("katex.min.css\">");
        sb.Append("<script src=\"").Append(KatexBase).Append("katex.min.js\"></script>");
        sb.Append("<style>");
        sb.Append("html,body{margin:0;padding:0;background:").Append(bg).Append(";color:").Append(fg).Append(";}");
        sb.Append("body{padding:8px 12px;font-family:'Segoe UI','Malgun Gothic',sans-serif;font-size:14px;}");
        sb.Append(".ra-line{white-space:nowrap;line-height:1.9;}");
        sb.Append(".ra-line .katex{color:").Append(fg).Append(";font-size:1.1em;}");
        sb.Append(".ra-line .katex .mord.mathnormal,.ra-line .katex .mbin,.ra-line .katex .mrel{color:").Append(ac).Append(";}");
        sb.Append(".ra-prose{white-space:pre-wrap;color:").Append(sb2).Append(";}");
        sb.Append(".ra-empty{color:").Append(sb2).Append(";font-style:italic;}");
        sb.Append("</style></head><body>");

        if (rows.Count == 0)
        {
            sb.Append("<div class=\"ra-empty\">").Append(Html(placeholder)).Append("</div>");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        sb.Append("<div id=\"ra\"></div><script>");
        // System.Text.Json escapes <, > and & by default, so the data cannot close the script tag.
        sb.Append("var rows=").Append(JsonSerializer.Serialize(rows)).Append(';');
        sb.Append("""
            var host=document.getElementById('ra');
            rows.forEach(function(r){
              var div=document.createElement('div');
              div.className=r.tex===null?'ra-line ra-prose':'ra-line';
              div.style.paddingLeft=(r.indent*0.6)+'em';
              div.textContent=r.text;
              host.appendChild(div);
              if(r.tex!==null&&window.katex){
                try{katex.render(r.tex,div,{throwOnError:false,displayMode:false,strict:false});}
                catch(e){div.textContent=r.text;}
              }
            });
            """);
        sb.Append("</script></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// 한 줄을 LaTeX 로: 연산 기호는 명령으로, <c>_{…}</c> 는 아래첨자 묶음으로, 그 밖의 글(이름·조건·괄호·공백)은
    /// <c>\text{…}</c> 로 감싸 그대로 보이게 한다.
    /// </summary>
    internal static string ToLatex(string line)
    {
        var tex = new StringBuilder(line.Length * 2);
        var text = new StringBuilder();
        int groupDepth = 0;

        void Flush()
        {
            if (text.Length == 0) return;
            tex.Append(@"\text{").Append(EscapeText(text.ToString())).Append('}');
            text.Clear();
        }

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '_' && i + 1 < line.Length && line[i + 1] == '{')
            {
                Flush();
                tex.Append("_{");
                groupDepth++;
                i++;
            }
            else if (c == '}' && groupDepth > 0)
            {
                Flush();
                tex.Append('}');
                groupDepth--;
            }
            else if (c == '∪' && line.AsSpan(i + 1).StartsWith("ₐₗₗ"))
            {
                // UNION ALL is written ∪ₐₗₗ.
                Flush();
                tex.Append(@"\cup_{\text{all}} ");
                i += 3;
            }
            else if (Symbols.TryGetValue(c, out var cmd))
            {
                Flush();
                tex.Append(cmd).Append(' ');
            }
            else
            {
                text.Append(c);
            }
        }
        Flush();
        // An unclosed subscript (a cut line) is closed so KaTeX still parses the line.
        tex.Append('}', groupDepth);
        return tex.ToString();
    }

    private static string EscapeText(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(@"\textbackslash{}"); break;
                case '{': sb.Append(@"\{"); break;
                case '}': sb.Append(@"\}"); break;
                case '_': sb.Append(@"\_"); break;
                case '$': sb.Append(@"\$"); break;
                case '&': sb.Append(@"\&"); break;
                case '#': sb.Append(@"\#"); break;
                case '%': sb.Append(@"\%"); break;
                case '^': sb.Append(@"\textasciicircum{}"); break;
                case '~': sb.Append(@"\textasciitilde{}"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    private static string Or(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static string Html(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
