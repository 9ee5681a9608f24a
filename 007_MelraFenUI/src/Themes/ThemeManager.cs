using System.IO;
using System.Windows;

namespace MelraFen.UI.Themes;

/// <summary>
/// 색 테마(Dark/Light/Monokai/Solarized)를 바꾼다.
///
/// Themes/*.xaml 이 색 사전이고, 여기가 그것을 갈아 끼운다.
/// 뷰는 <c>{DynamicResource}</c> 로 색을 참조하므로 사전을 바꾸면 새 색을 본다.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Names are case-sensitive and must match the XAML file names under Themes.
    /// </summary>
    public static readonly string[] Themes = ["Dark", "Light", "Monokai", "Solarized"];

    private static string _current = "Light";

    /// <summary>
    /// Stored in roaming ApplicationData, next to language.txt.
    /// </summary>
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraFen");

    private static readonly string SettingsFile = Path.Combine(SettingsDir, "theme.txt");

    /// <summary>현재 테마 이름.</summary>
    public static string Current => _current;

    /// <summary>테마를 바꾼다. persist=true 면 다음 실행에도 유지한다.</summary>
    public static void Apply(string themeName, bool persist = true)
    {
        // Any unknown name falls back to "Light".
        if (!Themes.Contains(themeName))
        {
            themeName = "Light";
        }

        _current = themeName;

        // merged[0] 이 색 사전 자리다. 그 칸 하나만 바꾼다.
        ResourceDictionary dict = new()
        {
            Source = new Uri($"pack://application:,,,/MelraFen.UI;component/Themes/{themeName}.xaml"),
        };

        Application app = Application.Current;
        // Only slot 0 is replaced, so the font and language dictionaries keep their places.
        if (app.Resources.MergedDictionaries.Count > 0)
        {
            app.Resources.MergedDictionaries[0] = dict;
        }
        else
        {
            app.Resources.MergedDictionaries.Add(dict);
        }

        if (persist)
        {
            Save();
        }
    }

    /// <summary>저장된 테마. 없으면 기본값.</summary>
    public static string LoadSaved()
    {
        // Read errors are swallowed and an unlisted name gives "Light".
        try
        {
            if (File.Exists(SettingsFile))
            {
                string v = File.ReadAllText(SettingsFile).Trim();
                if (Themes.Contains(v))
                {
                    return v;
                }
            }
        }
        catch
        {
        }

        return "Light";
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            // If the write fails, the theme lasts only for this session.
            File.WriteAllText(SettingsFile, _current);
        }
        catch
        {
        }
    }
}
