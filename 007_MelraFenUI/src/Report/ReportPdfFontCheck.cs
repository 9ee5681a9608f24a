using System.IO;

using MelraFen.Diagrams.Report;
using MelraFen.UI.Themes;

using Microsoft.Web.WebView2.Core;

namespace MelraFen.UI.Report;

/// <summary>PDF 내보내기·인쇄가 공유하는 글꼴 처리.</summary>
internal static class ReportPdfFontCheck
{
    /// <summary>보고서 문서와 글꼴을 두는 임시 뿌리.</summary>
    public static string WebRoot => Path.Combine(Path.GetTempPath(), "MelraFen", "report_web");

    /// <summary>
    /// <see cref="WebRoot"/> 아래에 새 작업 폴더를 만든다.
    /// PDF 굽기의 글꼴·문서를 같은 뿌리에 둔다.
    /// </summary>
    public static string NewWorkFolder(string kind)
    {
        // A fresh GUID folder per call keeps concurrent or repeated exports from overwriting each
        // other's parts; it sits under WebRoot so PageUrl can address it.
        var d = Path.Combine(WebRoot, kind, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// 앱의 글꼴을 <see cref="WebRoot"/> 아래에 두고, <c>https://{pageHost}/…</c> 를 그 뿌리에 잇는다.
    /// </summary>
    public static IReadOnlyList<string> MapFontsHost(CoreWebView2 core, string pageHost)
    {
        var folder = ReportFonts.PlaceFontsUnder(WebRoot);
        // The whole WebRoot is mapped, not just the fonts folder, so both documents and fonts
        // resolve through the one host and share an origin.
        core.SetVirtualHostNameToFolderMapping(pageHost, WebRoot, CoreWebView2HostResourceAccessKind.Allow);
        return folder;
    }

    /// <summary><see cref="WebRoot"/> 아래 파일을 가상 호스트의 https 주소로 바꾼다.</summary>
    public static string PageUrl(string pageHost, string filePath)
    {
        // GetFullPath normalises any ".." first; a relative path starting with ".." or still
        // rooted means the file lies outside WebRoot and has no URL.
        var relative = Path.GetRelativePath(WebRoot, Path.GetFullPath(filePath));
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidOperationException("보고서 문서가 글꼴 뿌리(" + WebRoot + ") 밖에 있습니다: " + filePath);

        return "https://" + pageHost + "/" + string.Join("/", relative.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
    }

    /// <summary>글꼴이 읽히기를 기다리는 최대 시간.</summary>
    private static readonly TimeSpan FontWait = TimeSpan.FromSeconds(10);

    /// <summary>글꼴이 읽힐 때까지 기다린다 — PDF 조판·화면 표시 공용.</summary>
    public static async Task WaitForFontsAsync(CoreWebView2 core, CancellationToken ct = default)
    {
        // The deadline is ten seconds of wall time; on expiry the loop simply ends without
        // throwing, so the bake goes ahead with whatever fonts have loaded.
        var deadline = DateTime.UtcNow + FontWait;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // A page without document.fonts reports 'loaded', so it never blocks. The result comes
            // back JSON-quoted, which is why Contains is used rather than equality.
            var state = await core.ExecuteScriptAsync("(document.fonts&&document.fonts.status)||'loaded'");
            if (state.Contains("loaded", StringComparison.Ordinal)) return;
            // Polls every 100 ms, about 100 checks before the deadline.
            await Task.Delay(100, ct);
        }
        // 10초 넘겨도 안 끝나면 있는 대로 잰다 — 틀린 치수보다 늦은 대답이 낫다.
    }

    /// <summary>
    /// 굽기 전 짚을 수 있는 답 — 파일이 빠졌을 때 엎어 주고 나머지는 그려 보고 정한다.
    /// </summary>
    public static IReadOnlyList<string> NotesBeforeBake(string visibleText)
    {
        var notes = new List<string>();
        var folder = ReportFonts.AppFontsFolder;

        var missing = ReportFonts.Bundled
            .Where(f => !File.Exists(Path.Combine(folder, f.FileName)))
            .Select(f => f.FileName)
            .ToList();

        if (missing.Count > 0)
        {
            notes.Add(L.F("Report_Pdf_FontsNotBundled",
                "동봉 글꼴 파일({0})을 찾지 못했습니다 — PDF 가 PC 에 깔린 글꼴(맑은 고딕 등)로 구워졌을 수 있습니다. 밖으로 배포하기 전에 글꼴 재배포 권리를 확인하십시오.",
                string.Join(", ", missing)));
            // With files missing, the glyph check against the bundle would mean nothing, so it
            // returns at once with only this note.
            return notes;
        }

        var lacking = ReportFonts.MissingGlyphs(visibleText, folder);

        // A null result is reported with the same message as missing files, here naming the folder
        // instead of file names.
        if (lacking is null)
            notes.Add(L.F("Report_Pdf_FontsNotBundled",
                "동봉 글꼴 파일({0})을 찾지 못했습니다 — PDF 가 PC 에 깔린 글꼴(맑은 고딕 등)로 구워졌을 수 있습니다. 밖으로 배포하기 전에 글꼴 재배포 권리를 확인하십시오.",
                folder));
        else if (lacking.Count > 0)
            notes.Add(L.F("Report_Pdf_GlyphsNotBundled",
                "동봉 글꼴에 없는 글자 {0}종은 PC 에 깔린 다른 글꼴로 그려졌거나 □ 로 보일 수 있습니다: {1}",
                lacking.Count, new string(lacking.Take(40).ToArray())));

        return notes;
    }

    /// <summary>굽힌 뒤에 한 번 더 짚는다.</summary>
    public static IReadOnlyList<string> NotesAfterBake(byte[] pdf)
    {
        var names = ReportFonts.EmbeddedFontNames(pdf);

        // 글꼴 이름을 읽지 못했으면 「다른 글꼴이 없다」로 적지 않는다 — 검사 자체가 없는 셈이다.
        if (names.Count == 0) return [L.T("Report_Pdf_FontNamesUnread", "PDF 에 박힌 글꼴 이름을 읽지 못했습니다 — 재배포 권리를 판정하지 못했습니다(「문제없음」이 아닙니다).")];

        // Any embedded name that is not allowed produces a single note listing all of them.
        var lacking = names.Where(n => !ReportFonts.IsAllowedEmbeddedFont(n)).ToList();

        if (lacking.Count > 0)
            return [L.F("Report_Pdf_NonOflFont", "이 PDF 에 OFL 이 아닌 글꼴이 박혔습니다: {0} — 밖으로 배포하기 전에 글꼴 재배포 권리를 확인하십시오.", string.Join(", ", lacking))];

        return Array.Empty<string>();
    }

    /// <summary>HTML 에서 화면에 보일 글자만 — 내보내기·인쇄가 같은 글자 집합을 검사하게 한다.</summary>
    public static string VisibleText(string markup) =>
        System.Net.WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(markup ?? string.Empty, "<(style|script)[^>]*>.*?</\\1>", " ",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline),
                "<[^>]+>", " "));
}
