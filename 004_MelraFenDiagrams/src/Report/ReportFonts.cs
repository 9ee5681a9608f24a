using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelraFen.Diagrams.Erd;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// PDF·그림이 한글과 일본어 문자를 깨뜨리지 않도록 앱에 함께 담은 Noto 글꼴 3개를 다루는 도구다.
/// 글꼴 파일을 웹 폴더에 배치하고, <c>@font-face</c> CSS와 Mermaid 글꼴 설정을 만들며,
/// ERD 그림 화면이 글꼴을 불러온 뒤 그리도록 하고, 글꼴에 없는 문자와 PDF에 포함된 글꼴을 확인한다.
/// </summary>
public static class ReportFonts
{
    /// <summary>글꼴을 배치하는 폴더 이름.</summary>
    public const string SameOriginFontsFolderName = "fonts";

    /// <summary>본문·그림에 쓰는 글꼴 목록.</summary>
    public const string BodyStack = "'Noto Sans KR','Noto Sans JP',sans-serif";

    /// <summary>같은 출처에서 글꼴을 부를 때의 기본 주소.</summary>
    public const string SameOriginBaseUrl = "/" + SameOriginFontsFolderName + "/";

    /// <summary>글꼴 주소를 주지 않았을 때 쓰는 기본 주소.</summary>
    public static string DefaultBaseUrl => "https://MelraFen.local/Resources/" + SameOriginFontsFolderName + "/";

    /// <summary>
    /// 글꼴 3개를 <paramref name="webRoot"/> 아래 <see cref="SameOriginFontsFolderName"/> 폴더에 배치한다.
    /// 이미 같은 크기의 파일이 있으면 건너뛰고, 임시 파일에 복사한 뒤 옮긴다.
    /// 원본 폴더에 없어 배치하지 못한 글꼴 파일 이름을 돌려준다.
    /// </summary>
    public static IReadOnlyList<string> PlaceFontsUnder(string webRoot, string? sourceFolder = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(webRoot);
        var source = sourceFolder ?? AppFontsFolder;
        var dir = Path.Combine(webRoot, SameOriginFontsFolderName);
        Directory.CreateDirectory(dir);
        var placed = new List<string>();
        foreach (var font in Bundled)
        {
            var src = Path.Combine(source, font.FileName);
            if (!File.Exists(src))
            {
                // The list returned holds only fonts missing from the source folder, despite the
                // variable name.
                placed.Add(font.FileName);
                continue;
            }
            var dest = Path.Combine(dir, font.FileName);
            var length = new FileInfo(src).Length;
            // A same-size file is taken as already placed. Its content is not compared.
            if (!HasLength(dest, length))
            {
                // The name is unique per call, so concurrent placements never write the same temp
                // file. The move then replaces the destination in one step, and a half-copied file
                // is never seen under the final name.
                var temp = dest + "." + Guid.NewGuid().ToString("N") + ".part";
                try
                {
                    File.Copy(src, temp, true);
                    File.Move(temp, dest, true);
                }
                catch (IOException) when (HasLength(dest, length))
                {
                    // 다른 쪽이 같은 글꼴을 이미 배치했다.
                }
                finally
                {
                    if (File.Exists(temp))
                    {
                        // Cleanup is best effort, and a leftover .part file is harmless.
                        try { File.Delete(temp); }
                        catch (IOException) { }
                    }
                }
            }
        }

        return placed;
    }

    static bool HasLength(string path, long length) =>
        File.Exists(path) && new FileInfo(path).Length == length;

    /// <summary>배포된 글꼴 원본 폴더(앱 실행 파일 폴더의 <c>Resources/fonts</c>).</summary>
    public static string AppFontsFolder => Path.Combine(AppContext.BaseDirectory, "Resources", SameOriginFontsFolderName);

    /// <summary>경로가 배포된 글꼴 원본 폴더 안에 있는지 확인한다.</summary>
    public static bool IsBundledFontPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string rootFull, pathFull;
        try
        {
            rootFull = Path.GetFullPath(AppFontsFolder);
            pathFull = Path.GetFullPath(path);
        }
        catch (ArgumentException)
        {
            return false;
        }
        // The separator is appended so that a sibling folder such as "fonts2" does not count as
        // inside "fonts".
        return pathFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || pathFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>묶은 글꼴의 <c>@font-face</c> CSS를 만든다.</summary>
    public static string FontFaceCss(string? baseUrl = null)
    {
        var b = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl!;
        // File names are appended directly to this base, so it must end with a slash.
        if (!b.EndsWith('/')) b += "/";
        var sb = new StringBuilder();
        foreach (var f in Bundled)
        {
            sb.Append("@font-face{font-family:'").Append(f.Family).Append("';")
              .Append("src:url('").Append(b).Append(f.FileName).Append("') format('truetype');")
              .Append("font-weight:").Append(f.Weight).Append(";font-style:normal;font-display:block}");
        }
        return sb.ToString();
    }

    /// <summary>Mermaid 그림에 글꼴 목록을 지정하는 머리말.</summary>
    public static string MermaidFontFrontmatter() =>
        "---\nconfig:\n  fontFamily: \"" + BodyStack +
        "\"\n  themeVariables:\n    fontFamily: \"" + BodyStack + "\"\n---\n";

    /// <summary>
    /// ERD 그림 화면에 글꼴 CSS를 넣고, 그리기 함수가 글꼴을 모두 불러온 뒤 실행되도록 감싼다.
    /// 상대 주소를 주면 보안 정책의 font-src에 'self'를 더한다.
    /// </summary>
    public static string WithErdFonts(string shellHtml, string? baseUrl = null)
    {
        ArgumentNullException.ThrowIfNull(shellHtml);
        var head = shellHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (head < 0)
            throw new InvalidOperationException("ERD 그림 화면을 준비하지 못해 그리지 못했습니다.");
        var keys = new List<string>();
        foreach (var f in Bundled)
        {
            // Only a weight whose first token is 700 gets the "bold " prefix, so the variable font
            // "100 900" yields "1em 'Noto Sans JP'". Regular and bold Korean give two distinct
            // keys, "1em 'Noto Sans KR'" and "bold 1em 'Noto Sans KR'".
            var key = (f.Weight.Split(' ')[0] == "700" ? "bold " : "") + "1em '" + f.Family + "'";
            if (!keys.Contains(key)) keys.Add(key);
        }

        // A relative base URL resolves against the page's own origin, which the policy below does
        // not list under font-src. 'self' is added so those fonts are allowed to load, and an
        // absolute URL leaves the policy unchanged.
        if (!string.IsNullOrWhiteSpace(baseUrl) && !Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
        {
            const string scope = "default-src 'none'; script-src https://MelraFen.local 'unsafe-inline'; style-src 'unsafe-inline'; img-src data: https://MelraFen.local" +
                                 "; font-src https://MelraFen.local; connect-src 'none'; frame-src 'none'; object-src 'none'";
            // The policy text must match exactly. If the shell's policy differs, this throws
            // rather than injecting fonts that would be blocked.
            if (!shellHtml.Contains(scope, StringComparison.Ordinal))
                throw new InvalidOperationException("ERD 그림 화면을 준비하지 못해 그리지 못했습니다.");
            shellHtml = shellHtml.Replace(scope,
                scope.Replace("font-src ", "font-src 'self' ", StringComparison.Ordinal), StringComparison.Ordinal);
            // Editing the policy changes the string length, so the insertion point is found again.
            head = shellHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        }
        var keysJson = JsonSerializer.Serialize(keys);
        // The property trap stores whatever the page assigns to window.__render and hands back a
        // wrapper. The wrapper waits until every face has loaded, or failed, before calling the
        // real function, and returns 'started' straight away. Until a function is assigned,
        // reading __render gives undefined.
        var injected = "<style>" + FontFaceCss(baseUrl) + "</style>\n" +
                       "<script>(function(){var orig=null;var faces=" + keysJson +
                       ";function wrapped(src){var ps=faces.map(function(f){try{return document.fonts.load(f).catch(function(){return [];});}catch(e){return Promise.resolve([]);}});" +
                       "Promise.all(ps).then(function(){orig(src);});return 'started';}" +
                       "Object.defineProperty(window,'__render',{configurable:true,get:function(){return orig?wrapped:undefined;},set:function(fn){orig=fn;}});})();" +
                       "<" + "/script>\n";
        return shellHtml.Insert(head, injected);
    }

    /// <summary>
    /// 글에 쓰인 문자 가운데 묶은 글꼴 어디에도 없는 문자를 돌려준다. 공백·제어 문자·서로게이트는 제외한다.
    /// 글꼴 파일이 없거나 읽지 못하면 <c>null</c>이다.
    /// </summary>
    public static IReadOnlyList<char>? MissingGlyphs(string text, string? fontsFolder)
    {
        var coverage = new List<HashSet<char>>();
        foreach (var f in Bundled)
        {
            var path = Path.Combine(fontsFolder ?? string.Empty, f.FileName);
            // Any one font being absent or unreadable makes the whole answer unknown (null) rather
            // than partial.
            if (!File.Exists(path)) return null;
            var c = TrueTypeCoverage.Read(path);
            if (c is null) return null;
            coverage.Add(c);
        }
        var missing = new List<char>();
        var seen = new HashSet<char>();
        var t = text ?? string.Empty;
        for (var i = 0; i < t.Length; i++)
        {
            var ch = t[i];
            if (char.IsWhiteSpace(ch) || char.IsControl(ch)) continue;
            // Characters outside the BMP are skipped because coverage is held per UTF-16 char.
            // They are never reported.
            if (char.IsSurrogate(ch)) continue;
            if (!seen.Add(ch)) continue;
            if (coverage.Any(cov => cov.Contains(ch))) continue;
            missing.Add(ch);
        }
        return missing;
    }

    /// <summary>
    /// PDF의 FontName·BaseFont 항목에서 글꼴 이름을 얻는다. 이름의 <c>#xx</c> 표기를 풀고,
    /// 부분 포함 표지(<c>ABCDEF+</c>)를 떼며, 중복은 하나로 모은다.
    /// </summary>
    public static IReadOnlyList<string> EmbeddedFontNames(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        // Latin-1 maps each byte to exactly one char, so byte offsets and binary content survive
        // for the regex.
        var carrier = Encoding.Latin1.GetString(pdf);
        var names = new List<string>();
        foreach (Match m in Regex.Matches(carrier, @"/(?:FontName|BaseFont)\s*/([^\s/\[\]<>()%]+)"))
        {
            // "#20" becomes a space. Each two-hex-digit escape turns into one char.
            var name = Regex.Replace(m.Groups[1].Value, "#([0-9A-Fa-f]{2})",
                h => ((char)Convert.ToInt32(h.Groups[1].Value, 16)).ToString());
            var plus = name.IndexOf('+');
            // A subset tag is six letters followed by '+', as in "ABCDEF+NotoSansKR". Only a '+'
            // at index 6 is stripped.
            if (plus == 6) name = name[(plus + 1)..];
            if (name.Length > 0 && !names.Contains(name, StringComparer.Ordinal)) names.Add(name);
        }
        return names;
    }

    /// <summary>글꼴 이름이 허용된 글꼴로 시작하는지 확인한다(공백·하이픈·밑줄은 무시).</summary>
    public static bool IsAllowedEmbeddedFont(string? fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName)) return false;
        // "Noto Sans-KR" compacts to "NotoSansKR", which passes the "NotoSans" prefix check.
        var compact = fontName.Replace(" ", "").Replace("-", "").Replace("_", "");
        return AllowedPrefixes.Any(p => compact.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>PDF에 포함된 글꼴 가운데 허용되지 않은 글꼴 이름들.</summary>
    public static IReadOnlyList<string> DisallowedEmbeddedFonts(byte[] pdf)
        => EmbeddedFontNames(pdf).Where(n => !IsAllowedEmbeddedFont(n)).ToList();

    /// <summary>앱에 함께 담은 글꼴.</summary>
    public static IReadOnlyList<ReportBundledFont> Bundled { get; } = new[]
    {
        new ReportBundledFont("NotoSansKR-Regular.ttf", "Noto Sans KR", "400"),
        new ReportBundledFont("NotoSansKR-Bold.ttf", "Noto Sans KR", "700"),
        // 가변 글꼴(굵기 100~900).
        new ReportBundledFont("NotoSansJP-VF.ttf", "Noto Sans JP", "100 900"),
    };

    static readonly string[] AllowedPrefixes = { "NotoSans", "NanumGothic", "D2Coding" };
}
