using System.IO;

namespace MelraFen.UI.Views;

/// <summary>
/// 미니 스펙 미리보기·PDF 원본 HTML 을 두는 폴더. 다이어그램 창의 WebView2 는 이 폴더를
/// 가상 호스트 minispec.local 로 연결해 파일을 주소로 불러온다.
/// </summary>
public static class MiniSpecPaths
{
    public const string VirtualHost = "minispec.local";

    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen", "MiniSpec");

    public static void EnsureFolder() => Directory.CreateDirectory(Folder);

    /// <summary>오브젝트 하나의 미리보기 파일 이름. 파일 이름에 못 쓰는 글자는 '_' 로 바꾼다.</summary>
    public static string PreviewFileName(string? objectName)
    {
        var s = string.IsNullOrWhiteSpace(objectName) ? "object" : objectName;
        foreach (var ch in Path.GetInvalidFileNameChars())
            s = s.Replace(ch, '_');
        return "preview_" + s.Trim() + ".html";
    }

    public static string PreviewPath(string? objectName) => Path.Combine(Folder, PreviewFileName(objectName));

    /// <summary>
    /// The URL uses the virtual host name, not the local file path.
    /// </summary>
    public static string PreviewUrl(string? objectName)
        => $"https://{VirtualHost}/{Uri.EscapeDataString(PreviewFileName(objectName))}";
}
