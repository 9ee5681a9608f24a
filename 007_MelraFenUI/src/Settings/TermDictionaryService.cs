/*
 * Keeps a list of term dictionary files, stores it as JSON under the local application data
 * folder, and merges the active files into one case-insensitive map from a Korean word to a term
 * name. The private constructor loads the list and builds the map; AddDictionary and
 * RemoveDictionary both end in SaveAndReload, which writes the list and rebuilds the map from
 * disk. Lookup only reads the merged map, so direct edits to Dictionaries are not seen until
 * RebuildLookup runs.
 */
using System.IO;
using System.Text;
using System.Text.Json;

using ExcelDataReader;

namespace MelraFen.UI.Settings;

/// <summary>용어 사전 파일 항목 (.xls 대상)</summary>
public class TermDictionary
{
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// 용어 사전 .xls 형식:
///   row0~1: 헤더  row2+: C열(idx 2)=한글 단어, E열(idx 4)=용어명
///   활성 사전을 모두 합쳐 한글 단어로 용어명을 찾는다.
/// </summary>
public sealed class TermDictionaryService
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen", "term_dicts.json");

    private static TermDictionaryService? _instance;
    public static TermDictionaryService Instance => _instance ??= new TermDictionaryService();

    public List<TermDictionary> Dictionaries { get; private set; } = [];

    /// <summary>
    /// Replaced as a whole by RebuildLookup rather than cleared, so Lookup sees either the old map
    /// or the finished new one.
    /// </summary>
    private Dictionary<string, string> _lookup = new(StringComparer.OrdinalIgnoreCase);

    private TermDictionaryService()
    {
        // A missing or unreadable config file leaves Dictionaries empty, and an empty map is still
        // built.
        try
        {
            if (File.Exists(ConfigPath))
            {
                string json = File.ReadAllText(ConfigPath);
                Dictionaries = JsonSerializer.Deserialize<List<TermDictionary>>(json) ?? [];
            }
        }
        catch
        {
        }

        RebuildLookup();
    }

    public void SaveAndReload()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            // A failed write is ignored; the change still holds in memory and in the rebuilt map,
            // but is lost on the next start.
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(Dictionaries, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }

        RebuildLookup();
    }

    public void RebuildLookup()
    {
        Dictionary<string, string> merged = new(StringComparer.OrdinalIgnoreCase);
        // When two active files hold the same word, the one later in the list wins because each
        // load overwrites keys: A gives X, B after it gives Y, the map returns Y.
        foreach (TermDictionary dict in Dictionaries.Where(d => d.IsActive && File.Exists(d.FilePath)))
        {
            try
            {
                // A file that fails partway is skipped, but rows read before the failure stay in
                // merged.
                LoadXlsRows(dict.FilePath, merged);
            }
            catch
            {
            }
        }

        _lookup = merged;
    }

    /// <summary>
    /// 사전 파일을 읽어 앞 두 행을 건너뛰고 C열→E열 쌍을 <paramref name="target"/> 에 넣는다.
    /// </summary>
    private static void LoadXlsRows(string path, Dictionary<string, string> target)
    {
        // 한글 .xls 는 CP949(EUC-KR) 바이트라 이 코드가 깔려 있어야 한다.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream);

        int rowNum = 0;
        while (reader.Read())
        {
            rowNum++;
            // rowNum is 1-based, so rows 1 and 2 are skipped and data starts at the third row.
            if (rowNum <= 2)
            {
                continue;
            }

            string key = reader.GetValue(2)?.ToString()?.Trim() ?? "";
            string val = reader.GetValue(4)?.ToString()?.Trim() ?? "";
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(val))
            {
                target[key] = val;
            }
        }
    }

    public (int added, string message) AddDictionary(string filePath, string name)
    {
        // Parsing into a throwaway map first means an unreadable file returns an error without
        // being added.
        Dictionary<string, string> tempLookup = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            LoadXlsRows(filePath, tempLookup);
        }
        catch (Exception ex)
        {
            return (0, "파일 읽기 오류: " + ex.Message);
        }

        // Re-adding a known path (case ignored) only renames it and keeps its IsActive value.
        TermDictionary? existing = Dictionaries.FirstOrDefault(d => string.Equals(d.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            existing.Name = name;
        }
        else
        {
            Dictionaries.Add(new TermDictionary { Name = name, FilePath = filePath, IsActive = true });
        }

        SaveAndReload();
        // The count is distinct words in this file alone, not the merged total.
        return (tempLookup.Count, $"{tempLookup.Count:N0}개 용어 로드 완료");
    }

    public void RemoveDictionary(TermDictionary dict)
    {
        Dictionaries.Remove(dict);
        SaveAndReload();
    }

    public string? Lookup(string korean)
    {
        return _lookup.TryGetValue(korean.Trim(), out string? v) ? v : null;
    }

    public bool HasEntries => _lookup.Count > 0;

    public int EntryCount => _lookup.Count;
}
