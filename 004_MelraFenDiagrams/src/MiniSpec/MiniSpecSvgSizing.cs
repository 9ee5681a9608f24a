using System.Globalization;
using System.Text.RegularExpressions;

namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// ⛔ SVG 를 〈자연 크기를 아는〉 모양으로 다듬어요.
///
/// **왜 이게 필요하나요?** Mermaid 는 `width='100%'` + `viewBox` 를 내놓아요 — 고유 크기(width/height)가 **없어요**.
/// 이 없는 도형은 **대체 크기 300×150**을 가져요. `maxWidth:100%` 로 114×37 그림을 앉히면 브라우저가 컨테이너
/// 폭을 꽉 채우도록 **늘려서** 작은 그림까지 확대돼요. 실측: 위험도 타임라인 100px 높이를 돌린 뒤 **314px**.
/// 석 장을 곁에 놓고 보는 화면에서 그림 둘의 **공통 배율이 있어야** 크기를 비교할 수 있는데,
/// 한 장만 열어도 대비가 무너져요.
///
/// **왜 `width`/`height` 로 키우지 않고 `--ms-nat-w` 로 표현하나요?** `width='114'` 가 CSS 의 `width:100%` 를
/// **지우지 못해요** — 컨테이너 폭(624란 그림은 세 줄로 잘려요). 고유 크기는 갖되 **자연보다 커지지는 못하는 것**,
/// 그게 정확히 원하는 대비예요. 확대는 라이트박스가 하면 돼요(폭만 건드려요 — 가로세로 비가 유지돼요).
///
/// ⛔ viewBox 가 없거나 읽히지 않으면 **아무것도 하지 않아요** — 이 고리표의 전제이기도 해요.
/// 지어낸 크기는 그림을 찌그러뜨려요. ⛔ 이미 크기형이면 손대지 않아요(확대 빗나간 그림).
/// </summary>
public static class MiniSpecSvgSizing
{
    /// <summary>⛔ 이미 이 약속을 써 넣은 SVG 는 손대지 않아요 — 이중 적용을 막아요.</summary>
    public const string Marker = "data-ms-natural";

    /// <summary>자연 폭을 담는 CSS 속성 — 라이트박스와 템플릿이 같은 이름을 읽어요.</summary>
    public const string NatWidthVar = "--ms-nat-w";

    /// <summary>확대할 때 가로세로 비를 지키는 가로/세로 비.</summary>
    public const string NatRatioVar = "--ms-nat-ar";

    /// <summary>
    /// 여는 태그의 `viewBox` 에서 **자연 크기** 를 읽어 넣어요. 못 읽으면 원문을 **그대로** 돌려줘요.
    /// </summary>
    public static string ApplyNaturalSize(string svg)
    {
        // Null gives an empty string and whitespace-only input comes back unchanged, so callers
        // never get null.
        if (string.IsNullOrWhiteSpace(svg)) return svg ?? string.Empty;
        var open = SvgOpenTag.Match(svg);
        // Only the first <svg ...> tag is touched; nested svg elements later in the text stay as
        // they are.
        if (!open.Success) return svg;
        var tag = open.Value;
        // ⛔ 이미 손본 SVG 는 그대로 둬요. viewBox 를 읽지 못하면 **손대지 않아요** — 기본값을 지어내면 찌그러져요.
        if (tag.Contains(Marker, StringComparison.OrdinalIgnoreCase)) return svg;
        // No usable viewBox means the text is returned as is, with no marker, so a later call can
        // still try it.
        if (!TryReadViewBox(tag, out var w, out var h)) return svg;

        // 기존 크기를 떼어 내고 다시 놓아요 — 같은 속성이 둘이면 어느 쪽이 이기는지 알 수 없어요.
        var rest = WidthAttr.Replace(tag, string.Empty);
        // Invariant culture keeps the decimal point a dot, which CSS and SVG need; up to four
        // decimals, so 114.56789 becomes "114.5679".
        Func<double, string> num = v => v.ToString("0.####", CultureInfo.InvariantCulture);
        // With a viewBox of 0 0 114 37 this gives "--ms-nat-w:114px;--ms-nat-ar:3.0811".
        // TryReadViewBox has already made h greater than zero, so the division is defined.
        var sizing = $"{NatWidthVar}:{num(w)}px;{NatRatioVar}:{(w / h).ToString("0.####", CultureInfo.InvariantCulture)}";
        var style = StyleAttr.Match(rest);
        if (style.Success)
        {
            // style 이 이미 있으면 그 뒤에 덧붙여요 — 둘째 style 을 달면 어느 쪽이 이기는지 알 수 없어요.
            var existing = style.Groups["v"].Value.TrimEnd();
            // Appends after the existing declarations and adds a separator only when one is
            // missing, so "color:red" becomes "color:red;--ms-nat-w:…".
            var added = existing.Length == 0 ? sizing
                : existing.EndsWith(";", StringComparison.Ordinal) ? existing + sizing
                : existing + ";" + sizing;
            // Only the first style attribute is rewritten, and it is written back in double quotes
            // even if it came single-quoted.
            rest = rest.Remove(style.Index, style.Length).Insert(style.Index, " style=\"" + added + "\"");
        }
        // A self-closing tag has to keep its "/>", or the rest of the document would nest inside
        // the svg.
        var selfClosing = rest.EndsWith("/>", StringComparison.Ordinal);
        var head = rest.Substring(0, rest.Length - (selfClosing ? 2 : 1)).TrimEnd();
        // The marker goes on last, with the same WxH text the script writes, so both this method
        // and the browser script skip an svg that is already sized.
        var newTag = head
            + $" width=\"{num(w)}\" height=\"{num(h)}\""
            + (style.Success ? string.Empty : " style=\"" + sizing + "\"")
            + $" {Marker}=\"{num(w)}x{num(h)}\""
            + (selfClosing ? "/>" : ">");
        // Only the opening tag is swapped; the text before and after it is copied unchanged.
        return string.Concat(svg.AsSpan(0, open.Index), newTag, svg.AsSpan(open.Index + open.Length));
    }

    /// <summary>이미 손본 SVG 에서 자연 크기를 돌려줘요 — 못 읽으면 (0,0). 테스트·진단이 씀.</summary>
    public static (double Width, double Height) NaturalSizeOf(string svg)
    {
        if (string.IsNullOrWhiteSpace(svg)) return (0, 0);
        var open = SvgOpenTag.Match(svg);
        if (!open.Success) return (0, 0);
        // Reads the viewBox, not the width or height attributes, so it works whether or not the
        // svg has already been sized.
        return TryReadViewBox(open.Value, out var w, out var h) ? (w, h) : (0, 0);
    }

    /// <summary>여는 태그 한 개를 주면 viewBox 에서 폭·높이를 읽어요(렌더러·스타일 도구가 같은 곳을 읽어요).</summary>
    public static bool TryReadViewBox(string svgOpenTag, out double width, out double height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrEmpty(svgOpenTag)) return false;
        var m = ViewBoxAttr.Match(svgOpenTag);
        if (!m.Success) return false;
        // Splits on whitespace or commas and drops empty entries, so "0,0  114 37" gives four
        // parts; only the third and fourth are used.
        var parts = m.Groups["v"].Value.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4) return false;
        if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)) return false;
        if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) return false;
        // Written as !(w > 0) so that NaN fails as well as zero and negatives; a zero height would
        // make the ratio infinite.
        if (!(w > 0) || !(h > 0)) return false; // ⛔ 0 으로 나누이면 비율이 깨져요
        width = w;
        height = h;
        return true;
    }

    private static readonly Regex SvgOpenTag = new(@"<svg\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Both quote styles are accepted; an unquoted viewBox value does not match, and the method
    /// then reports failure.
    /// </summary>
    private static readonly Regex ViewBoxAttr = new(@"viewBox\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs whitespace before the name, so attributes such as stroke-width are not removed; every
    /// width and height attribute in the tag goes.
    /// </summary>
    private static readonly Regex WidthAttr = new(@"\s(?:width|height)\s*=\s*(?:""[^""]*""|'[^']*')", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StyleAttr = new(@"\sstyle\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
