/*
 * Central place for help file locations: a Help folder with an img subfolder under the user's
 * local application data, a per-language HTML file name, and the URL of that file on the virtual
 * host.
 */
using System.IO;

namespace MelraFen.UI.Help;

public static class HelpPdfPaths
{
    public const string VirtualHost = "help.local";

    public const string ImgUrlPrefix = "img/";

    public const string CacheFileName = "help_cache.json";

    public static readonly string HelpFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen", "Help");

    public static readonly string ImgFolder = Path.Combine(HelpFolder, "img");

    public static readonly string CacheFilePath = Path.Combine(HelpFolder, CacheFileName);

    public static string HtmlFileName(string lang) => "help_" + Normalize(lang) + ".html";

    public static string HtmlPath(string lang) => Path.Combine(HelpFolder, HtmlFileName(lang));

    public static string HtmlUrl(string lang) => $"https://{VirtualHost}/{HtmlFileName(lang)}";

    public static void EnsureFolders()
    {
        Directory.CreateDirectory(HelpFolder);
        Directory.CreateDirectory(ImgFolder);
    }

    public static string Normalize(string lang)
    {
        // Only exact lowercase "ko", "ja" and "en" pass through; anything else, including "EN" or
        // null, becomes "ko".
        return lang is "ko" or "ja" or "en" ? lang : "ko";
    }
}
