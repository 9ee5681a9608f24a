/*
 * Periodically writes the titles and contents of the open tabs to one recovery.json file under the
 * user's application-data folder, and can read that file back or delete it for crash recovery.
 * Start keeps a callback that supplies the current tabs and starts a repeating timer. Each tick
 * calls SaveAsync, which overwrites the file with a fresh snapshot. GetRecoveryEntriesAsync and
 * ClearRecoveryAsync use the same fixed path, and any failure while reading or parsing gives an
 * empty list.
 */
using System.Text.Json;

namespace MelraFen.Core.Services;

public record AutoSaveEntry(string TabTitle, string Content, DateTime SavedAt);

public class AutoSaveService : IAutoSaveService
{
    private readonly string _dir;
    private System.Timers.Timer? _timer;
    private Func<IReadOnlyList<TabState>>? _provider;

    public AutoSaveService()
    {
        _dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelraFen", "autosave");
        Directory.CreateDirectory(_dir);
    }

    public void Start(Func<IReadOnlyList<TabState>> tabsProvider, TimeSpan? interval = null)
    {
        // Stop runs first and disposes any earlier timer, so calling Start twice leaves one timer
        // running with the newest provider and interval.
        Stop();
        _provider = tabsProvider;
        _timer    = new System.Timers.Timer((interval ?? TimeSpan.FromSeconds(30)).TotalMilliseconds);
        // The save task is discarded, so the timer does not wait for it. With AutoReset true the
        // handler fires on every interval, which is every 30 seconds when no interval is given.
        _timer.Elapsed += (_, _) => _ = SaveAsync();
        _timer.AutoReset = true;
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private async Task SaveAsync()
    {
        if (_provider is null) return;
        try
        {
            // Each entry is stamped with the local time of the snapshot, and the whole list
            // replaces the previous file instead of being appended to it.
            var entries = _provider().Select(t => new AutoSaveEntry(t.Title, t.Content, DateTime.Now)).ToList();
            var json = JsonSerializer.Serialize(entries, _json);
            await File.WriteAllTextAsync(Path.Combine(_dir, "recovery.json"), json);
        }
        catch { }
    }

    public async Task<IReadOnlyList<AutoSaveEntry>> GetRecoveryEntriesAsync(CancellationToken ct = default)
    {
        var path = Path.Combine(_dir, "recovery.json");
        if (!File.Exists(path)) return Array.Empty<AutoSaveEntry>();
        try
        {
            var json    = await File.ReadAllTextAsync(path, ct);
            var entries = JsonSerializer.Deserialize<List<AutoSaveEntry>>(json);
            return (IReadOnlyList<AutoSaveEntry>?)entries?.AsReadOnly() ?? Array.Empty<AutoSaveEntry>();
        }
        catch { return Array.Empty<AutoSaveEntry>(); }
    }

    public Task ClearRecoveryAsync(CancellationToken ct = default)
    {
        var path = Path.Combine(_dir, "recovery.json");
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = false };
}
