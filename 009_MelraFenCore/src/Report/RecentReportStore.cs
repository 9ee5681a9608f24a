/*
 * Keeps a most-recent-first list of report entries, capped at ten, in one JSON file under the
 * given base directory or else a MelraFen folder in the user's application-data folder. Load
 * deserializes that file and returns an empty list when it is absent or cannot be read. When the
 * JSON is malformed, Load moves the file aside under a timestamped name and reports that name. Add
 * reloads the list, drops older entries with the same file list (compared case-insensitively),
 * puts the new entry first, caps the list and saves it. Save writes a uniquely named temporary
 * sibling file and then replaces or moves it onto the real path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

public sealed class RecentReportStore
{
    public const int MaxEntries = 10;
    private const string FileName = "report_recent.json";

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _path;

    public RecentReportStore(string? baseDirectory = null)
    {
        var root = string.IsNullOrWhiteSpace(baseDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MelraFen")
            : baseDirectory;
        _path = Path.Combine(root, FileName);
    }

    public string FilePath => _path;

    public RecentReportLoadResult Load()
    {
        if (!File.Exists(_path))
            return new RecentReportLoadResult(Array.Empty<RecentReportEntry>(), null);

        string json;
        try
        {
            json = File.ReadAllText(_path);
        }
        catch (IOException)
        {
            return new RecentReportLoadResult(Array.Empty<RecentReportEntry>(), null);
        }

        try
        {
            // A JSON null root is thrown as a JsonException, so it is moved aside exactly like
            // malformed content.
            var entries = JsonSerializer.Deserialize<List<RecentReportEntry>>(json, JsonOpts)
                          ?? throw new JsonException("최근 보고서 파일의 뿌리가 null 입니다.");
            return new RecentReportLoadResult(Cap(entries), null);
        }
        catch (JsonException)
        {
            var moved = MoveCorrupt();
            return new RecentReportLoadResult(Array.Empty<RecentReportEntry>(), moved);
        }
    }

    public void Add(RecentReportEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var current = Load().Entries.ToList();
        // Entries with an empty file list are never deduplicated, so each such Add keeps its own
        // row.
        if (entry.Files.Count > 0)
        {
            current.RemoveAll(e => e.Files.SequenceEqual(entry.Files, StringComparer.OrdinalIgnoreCase));
        }

        current.Insert(0, entry);
        // Inserting first and then capping drops the oldest entry; e.g. ten stored plus one new
        // gives eleven, trimmed to the first ten.
        Save(Cap(current));
    }

    public static bool CanRestore(RecentReportEntry entry, string? currentConnectionKey)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Both keys must be non-empty and ordinally equal, so two missing keys never count as a
        // match.
        return !string.IsNullOrEmpty(currentConnectionKey)
               && !string.IsNullOrEmpty(entry.ConnectionKey)
               && string.Equals(entry.ConnectionKey, currentConnectionKey, StringComparison.Ordinal);
    }

    private static IReadOnlyList<RecentReportEntry> Cap(List<RecentReportEntry> list) =>
        list.Count > MaxEntries ? list.Take(MaxEntries).ToList() : list;

    private void Save(IReadOnlyList<RecentReportEntry> entries)
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Writing to a separate temporary file first means a failed write leaves the existing list
        // untouched.
        var tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries, JsonOpts));
        try
        {
            if (File.Exists(_path))
                File.Replace(tmp, _path, null);
            else
                File.Move(tmp, _path);
        }
        catch (IOException)
        {
            // The temporary file is removed before the IOException is rethrown to the caller of
            // Add.
            TryDelete(tmp);
            throw;
        }
    }

    private string? MoveCorrupt()
    {
        try
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var target = _path + ".bad-" + stamp;
            // Stamps have one-second resolution, so a clash appends -1, -2 and so on until a free
            // name is found.
            for (var n = 1; File.Exists(target); n++)
            {
                target = _path + ".bad-" + stamp + "-" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            File.Move(_path, target);
            return target;
        }
        catch (IOException)
        {
            // Null tells the caller that the corrupt file could not be moved and is still in
            // place.
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
