using System.Collections.Concurrent;
using PdfSharp.Fonts;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// PDFsharp(Core 빌드)는 글꼴을 어디서 읽는지 알려 주지 않으면 글꼴을 하나도 찾지 못한다. 이 해석기는 글꼴 파일을 직접 읽는다 —
/// 앱이 담은 글꼴(<see cref="ReportFonts.AppFontsFolder"/>)과 시스템 글꼴 폴더(Windows Fonts, /usr/share/fonts 등).
/// 코드가 부르는 글꼴(맑은 고딕 등)은 그 파일로, 없는 글꼴은 한글이 있는 글꼴(Noto Sans KR → 맑은 고딕 → 나눔고딕)로,
/// 그것도 없으면 라틴 글꼴(DejaVu Sans → Liberation Sans → Arial)로 그린다.
/// PDF 작업이 시작되는 곳에서 <see cref="EnsureInstalled"/> 를 한 번 부른다.
/// </summary>
public sealed class PdfFontResolver : IFontResolver
{
    public static PdfFontResolver Instance { get; } = new();

    private static readonly object Gate = new();

    /// <summary>가족 이름 → (보통, 굵게) 파일 이름. 뒤쪽 목록이 없는 글꼴의 대체 순서다.</summary>
    private static readonly (string Family, string Regular, string Bold)[] Known =
    {
        ("Noto Sans KR", "NotoSansKR-Regular.ttf", "NotoSansKR-Bold.ttf"),
        ("Malgun Gothic", "malgun.ttf", "malgunbd.ttf"),
        ("맑은 고딕", "malgun.ttf", "malgunbd.ttf"),
        ("NanumGothic", "NanumGothic.ttf", "NanumGothicBold.ttf"),
        ("DejaVu Sans", "DejaVuSans.ttf", "DejaVuSans-Bold.ttf"),
        ("Liberation Sans", "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf"),
        ("Arial", "arial.ttf", "arialbd.ttf"),
    };

    private readonly ConcurrentDictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte[]> _bytes = new(StringComparer.Ordinal);
    private readonly Lazy<Dictionary<string, string>> _index = new(IndexFontFolders);

    /// <summary>
    /// 이 해석기를 PDFsharp 에 건다(처음 한 번만). 다른 해석기가 먼저 걸려 있으면 건드리지 않고 <c>false</c>.
    /// </summary>
    public static bool EnsureInstalled()
    {
        lock (Gate)
        {
            GlobalFontSettings.FontResolver ??= Instance;
            return ReferenceEquals(GlobalFontSettings.FontResolver, Instance);
        }
    }

    /// <summary>글꼴 파일 하나를 가족 이름으로 건다 — 돌려준 이름으로 <c>XFont</c> 를 만들면 그 파일로 그린다.</summary>
    public string Register(string fontFile)
    {
        var family = "file:" + Path.GetFullPath(fontFile);
        _files[family] = Path.GetFullPath(fontFile);
        return family;
    }

    /// <summary>가족 이름(또는 대체 순서)에 맞는, 이 PC 에서 찾은 글꼴 파일. 없으면 <c>null</c>.</summary>
    public string? FindFile(string? familyName, bool bold = false)
    {
        if (familyName is not null && _files.TryGetValue(familyName, out var registered)) return registered;
        var named = Known.Where(k => string.Equals(k.Family, familyName, StringComparison.OrdinalIgnoreCase));
        foreach (var (_, regular, boldFile) in named.Concat(Known))
        {
            var path = bold ? Lookup(boldFile) ?? Lookup(regular) : Lookup(regular);
            if (path is not null) return path;
        }
        return null;
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var path = FindFile(familyName, bold);
        if (path is null) return null;
        // The bold face is simulated when only a regular file was found.
        var boldFound = !bold || Known.Any(k => string.Equals(k.Bold, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
        return new FontResolverInfo(path, bold && !boldFound, italic);
    }

    public byte[]? GetFont(string faceName)
        => _bytes.GetOrAdd(faceName, File.ReadAllBytes);

    private string? Lookup(string fileName) => _index.Value.TryGetValue(fileName, out var path) ? path : null;

    /// <summary>파일 이름 → 경로. 앱이 담은 글꼴이 시스템 글꼴보다 먼저다.</summary>
    private static Dictionary<string, string> IndexFontFolders()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
        {
            ReportFonts.AppFontsFolder,
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
            "/usr/share/fonts", "/usr/local/share/fonts",
            Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, ".fonts"),
        };
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f)))
            foreach (var file in Directory.EnumerateFiles(folder, "*.?tf", options))
                index.TryAdd(Path.GetFileName(file), file);
        return index;
    }
}
