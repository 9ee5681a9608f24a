using System.IO;
using System.Windows;

namespace MelraFen.UI.Themes;

/// <summary>
/// 실행 중 UI 언어를 바꾼다.
///
/// Localization/*.xaml 이 문자열 리소스 사전이고, 여기가 그것을 갈아 끼운다.
/// UI 문자열은 <c>{DynamicResource}</c> 로 붙여 둬야 이 방식으로 바뀐다.
/// </summary>
public static class LocalizationManager
{
    /// <summary>
    /// Slot 2 of the app's merged dictionaries is kept for the language, and ThemeManager uses slot
    /// 0. The App resource order must keep both slots.
    /// </summary>
    private const int DictIndex = 2;

    public static readonly string[] Languages = ["ko", "ja", "en"];

    private static string _current = "ko";

    /// <summary>
    /// This is stored under roaming ApplicationData, while settings.json is under
    /// LocalApplicationData.
    /// </summary>
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraFen");

    private static readonly string SettingsFile = Path.Combine(SettingsDir, "language.txt");

    /// <summary>현재 언어 코드.</summary>
    public static string Current => _current;

    /// <summary>언어를 바꾼다. persist=true 면 다음 실행에도 유지한다.</summary>
    public static void Apply(string lang, bool persist = true)
    {
        // The match is exact and case-sensitive. "KO", an unknown code or null all become "ko".
        if (!Languages.Contains(lang))
        {
            lang = "ko";
        }

        // Current is set before the swap, and FontManager passes it to the font resolver.
        _current = lang;

        // merged[2] 가 언어 사전 자리다.
        // `Source` 를 넣으면 WPF 가 그 자리에 파일의 루트(ResourceDictionary)를 꽂는다.
        ResourceDictionary dict = new()
        {
            Source = new Uri($"pack://application:,,,/MelraFen.UI;component/Localization/{lang}.xaml"),
        };

        // 색 테마(ThemeManager)와 같은 방식으로 갈아 끼운다.
        System.Collections.ObjectModel.Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
        // Replacing the slot makes DynamicResource strings reload.
        if (merged.Count > DictIndex)
        {
            merged[DictIndex] = dict;
        }
        else
        {
            merged.Add(dict);
        }

        if (persist)
        {
            Save();
        }
    }

    /// <summary>저장된 언어. 없거나 못 읽으면 기본값(<c>"ko"</c>).</summary>
    public static string LoadSaved()
    {
        // Any read error is swallowed. Trim allows a trailing newline. An unlisted code falls back
        // to "ko".
        try
        {
            if (File.Exists(SettingsFile))
            {
                string v = File.ReadAllText(SettingsFile).Trim();
                if (Languages.Contains(v))
                {
                    return v;
                }
            }
        }
        catch
        {
        }

        return "ko";
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            // Only the code is written. If the write fails, the choice lasts only for this
            // session.
            File.WriteAllText(SettingsFile, _current);
        }
        catch
        {
        }
    }
}
