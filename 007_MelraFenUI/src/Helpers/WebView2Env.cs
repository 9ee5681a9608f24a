using System.IO;
using Microsoft.Web.WebView2.Core;

namespace MelraFen.UI.Helpers;

/// <summary>
/// WebView2 공유 환경 — UserData 폴더를 LocalAppData\MelraFen\WebView2 로 고정
/// (C2 ERD 다이어그램 · C4 리포트 빌더 공용).
/// </summary>
public static class WebView2Env
{
    public static readonly string UserDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen", "WebView2");

    private static CoreWebView2Environment? _shared;

    public static async System.Threading.Tasks.Task<CoreWebView2Environment> GetAsync()
    {
        // The environment is created once and reused, so every WebView2 control using it shares
        // one user data folder.
        if (_shared is not null) return _shared;
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(UserDataFolder);
        _shared = await CoreWebView2Environment.CreateAsync(userDataFolder: UserDataFolder);
        return _shared;
    }
}
