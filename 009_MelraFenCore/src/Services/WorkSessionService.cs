/*
 * Stores named tab sessions as one JSON file per name in a sessions folder under application data,
 * which the constructor creates. Each name is turned into a file name by GetPath, so save, load
 * and delete for the same name all reach the same file.
 */
using System.Text.Json;

namespace MelraFen.Core.Services;

public class WorkSessionService : IWorkSessionService
{
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    private readonly string _dir;

    public WorkSessionService()
    {
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "MelraFen", "sessions");
        Directory.CreateDirectory(_dir);
    }

    public async Task SaveAsync(string name, IReadOnlyList<TabState> tabs, CancellationToken ct = default)
    {
        // SavedAt is local time from DateTime.Now, and ListAsync sorts on it, newest first.
        var session = new WorkSession(name, DateTime.Now, tabs);
        var path    = GetPath(name);
        var json    = JsonSerializer.Serialize(session, _json);
        // Saving under an existing name overwrites that session's file.
        await File.WriteAllTextAsync(path, json, ct);
    }

    public async Task<IReadOnlyList<WorkSession>> ListAsync(CancellationToken ct = default)
    {
        var files    = Directory.GetFiles(_dir, "*.json");
        var sessions = new List<WorkSession>();
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            // Files that cannot be read or parsed are skipped, so one bad session does not hide
            // the others.
            try
            {
                var json    = await File.ReadAllTextAsync(f, ct);
                var session = JsonSerializer.Deserialize<WorkSession>(json);
                if (session != null) sessions.Add(session);
            }
            catch { }
        }
        return sessions.OrderByDescending(s => s.SavedAt).ToList().AsReadOnly();
    }

    public async Task<WorkSession?> LoadAsync(string name, CancellationToken ct = default)
    {
        var path = GetPath(name);
        if (!File.Exists(path)) return null;
        var json = await File.ReadAllTextAsync(path, ct);
        // Unlike ListAsync, a malformed file here throws to the caller.
        return JsonSerializer.Deserialize<WorkSession>(json);
    }

    public Task DeleteAsync(string name, CancellationToken ct = default)
    {
        var path = GetPath(name);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string GetPath(string name)
    {
        // Each invalid file-name character becomes '_', so different names can collide: "a/b" and
        // "a_b" both map to a_b.json.
        var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(_dir, $"{safe}.json");
    }
}
