using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Media;
using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.UI.Services;

/// <summary>
/// 결과 창 관계대수 패널의 HTML — 유니코드 관계대수 식(σ_{…}(…))을 KaTeX 로 그리는 로컬 페이지를 만든다.
/// KaTeX 는 앱 폴더의 Resources/katex 를 가상 호스트(https://MelraFen.local)로 읽어 네트워크를 쓰지 않는다.
/// 긴 식은 <see cref="RaNotationRenderer.Prettify"/> 로 줄을 나눠 줄마다 그리고, KaTeX 를 못 읽으면 원문 글자를 그대로 보인다.
/// </summary>
public sealed class RelationalAlgebraHtmlService
{
    private const string KatexBase = "https://MelraFen.local/Resources/katex/";

    /// <summary>연산 기호 → LaTeX 명령(RelationalAlgebraService 의 LaTeX 대응과 같은 짝).</summary>
    private static readonly Dictionary<char, string> Operators = new()
    {
        ['σ'] = @"\sigma",
        ['π'] = @"\pi",
        ['⨝'] = @"\bowtie",
        ['⟕'] = @"\ltimes",
        ['⟖'] = @"\rtimes",
        ['⟗'] = @"\bowtie",
        ['×'] = @"\times",
        ['∪'] = @"\cup",
        ['∩'] = @"\cap",
        ['−'] = @"\setminus",
        ['γ'] = @"\gamma",
        ['δ'] = @"\delta",
        ['τ'] = @"\tau",
        ['ρ'] = @"\rho",
        ['∧'] = @"\land",
        ['∨'] = @"\lor",
        ['¬'] = @"\lnot",
    };

    /// <summary>브러시 색을 #RRGGBB 로. 단색 브러시가 아니면 빈 글자(페이지가 기본 색을 쓴다).</summary>
    public static string BrushToHex(Brush? brush)
        => brush is SolidColorBrush solid
            ? $"#{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}"
            : string.Empty;

    /// <summary>
    /// 관계대수 식을 그리는 페이지. <paramref name="isEmpty"/> 면 식 대신 안내 글을 보인다.
    /// 색은 테마 색(#RRGGBB, 비면 기본값)이고, 연산 기호는 강조색으로 칠한다.
    /// </summary>
    public string BuildPrettified(string algebra, string background, string foreground, string accent, string subtle, bool isEmpty)
    {
        var bg = Or(background, "#FFFFFF");
        var fg = Or(foreground, "#1E1E1E");
        var ac = Or(accent, "#0078D4");
        var sb = Or(subtle, "#808080");

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        html.Append("<link rel=\"stylesheet\" href=\"").Append(KatexBase).Append("katex.min.css\">");
        html.Append("<script src=\"").Append(KatexBase).Append("katex.min.js\"></script>");
        html.Append("<style>");
        html.Append("html,body{margin:0;padding:0;}");
        html.Append("body{background:").Append(bg).Append(";color:").Append(fg)
            .Append(";font-family:'Segoe UI',sans-serif;padding:10px 14px;}");
        html.Append(".ra-line{white-space:pre;font-size:16px;line-height:1.9;}");
        html.Append(".empty{color:").Append(sb).Append(";font-size:13px;}");
        html.Append("</style></head><body>");

        if (isEmpty || string.IsNullOrWhiteSpace(algebra))
        {
            html.Append("<div class=\"empty\">")
                .Append(WebUtility.HtmlEncode(Themes.L.T("Ra_Empty", "관계대수 식이 아직 없어요 — F6 으로 실행계획을 뽑으면 여기에 나와요.")))
                .Append("</div></body></html>");
            return html.ToString();
        }

        foreach (var raw in RaNotationRenderer.Prettify(algebra).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
                continue;
            int indent = line.Length - line.TrimStart().Length;
            var text = line.TrimStart();
            html.Append("<div class=\"ra-line\" style=\"padding-left:").Append(indent * 8).Append("px\" data-tex=\"")
                .Append(WebUtility.HtmlEncode(ToLatex(text, ac)))
                .Append("\">")
                .Append(WebUtility.HtmlEncode(text))
                .Append("</div>");
        }

        html.Append("<script>");
        html.Append("if(window.katex){document.querySelectorAll('.ra-line').forEach(function(el){");
        html.Append("try{katex.render(el.getAttribute('data-tex'),el,{throwOnError:false,displayMode:false});}catch(e){}});}");
        html.Append("</script></body></html>");
        return html.ToString();
    }

    private static string Or(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// 유니코드 식 한 줄을 KaTeX 원문으로 — 연산 기호는 명령(강조색), 연산 바로 뒤의 _{…} 는 아래첨자,
    /// 나머지 글자(이름·조건·값)는 \text{} 로 감싸 TeX 특수문자를 막는다.
    /// </summary>
    private static string ToLatex(string line, string accent)
    {
        var tex = new StringBuilder();
        var run = new StringBuilder();
        int braceDepth = 0;

        void Flush()
        {
            if (run.Length == 0)
                return;
            tex.Append(@"\text{").Append(EscapeText(run.ToString())).Append('}');
            run.Clear();
        }

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (Operators.TryGetValue(c, out var command))
            {
                Flush();
                tex.Append(@"\textcolor{").Append(accent).Append("}{").Append(command).Append('}');
                // 연산 바로 뒤의 _{ 는 아래첨자 묶음이다.
                if (i + 2 < line.Length && line[i + 1] == '_' && line[i + 2] == '{')
                {
                    tex.Append("_{");
                    braceDepth++;
                    i += 2;
                }
                continue;
            }
            if (c == '}' && braceDepth > 0)
            {
                Flush();
                tex.Append('}');
                braceDepth--;
                continue;
            }
            if (c == '(' || c == ')' || c == ',')
            {
                Flush();
                tex.Append(c);
                continue;
            }
            run.Append(c);
        }
        Flush();
        while (braceDepth-- > 0)
            tex.Append('}');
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
                case '$': sb.Append(@"\$"); break;
                case '&': sb.Append(@"\&"); break;
                case '#': sb.Append(@"\#"); break;
                case '%': sb.Append(@"\%"); break;
                case '_': sb.Append(@"\_"); break;
                case '^': sb.Append(@"\textasciicircum{}"); break;
                case '~': sb.Append(@"\textasciitilde{}"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}
