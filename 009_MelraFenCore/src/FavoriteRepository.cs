using System.Globalization;
using System.Text.Json;
using MelraFen.Core.Models;

namespace MelraFen.Core;

/// <summary>
/// SQL 즐겨찾기 저장소 — %AppData%\MelraFen\favorites.json 한 파일에 JSON 배열로 둔다.
/// 부르는 때마다 파일을 다시 읽고 쓰므로 여러 창이 같은 목록을 본다.
/// 읽을 수 없는 파일은 덮어쓰지 않고 옆으로 옮겨 둔다(.bad-시각).
/// </summary>
public sealed class FavoriteRepository
{
    private const string FileName = "favorites.json";

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    // One process-wide gate: read-modify-write of the same file must not interleave.
    private static readonly object Gate = new();

    private readonly string _path;

    public FavoriteRepository(string? baseDirectory = null)
    {
        var root = string.IsNullOrWhiteSpace(baseDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraFen")
            : baseDirectory;
        _path = Path.Combine(root, FileName);
    }

    public string FilePath => _path;

    /// <summary>저장된 즐겨찾기 전부(저장된 순서). 파일이 없거나 읽을 수 없으면 빈 목록.</summary>
    public List<SqlFavorite> Load()
    {
        lock (Gate) return ReadAll();
    }

    /// <summary>하나 더한다.</summary>
    public void Add(SqlFavorite favorite)
    {
        ArgumentNullException.ThrowIfNull(favorite);
        lock (Gate)
        {
            var all = ReadAll();
            all.Add(favorite);
            WriteAll(all);
        }
    }

    /// <summary>Id 가 같은 항목을 바꾼다. 없으면 아무 일도 하지 않고 false.</summary>
    public bool Update(SqlFavorite favorite)
    {
        ArgumentNullException.ThrowIfNull(favorite);
        lock (Gate)
        {
            var all = ReadAll();
            var index = all.FindIndex(f => f.Id == favorite.Id);
            if (index < 0) return false;
            all[index] = favorite;
            WriteAll(all);
            return true;
        }
    }

    /// <summary>Id 가 같은 항목을 지운다. 없으면 false.</summary>
    public bool Delete(Guid id)
    {
        lock (Gate)
        {
            var all = ReadAll();
            if (all.RemoveAll(f => f.Id == id) == 0) return false;
            WriteAll(all);
            return true;
        }
    }

    private List<SqlFavorite> ReadAll()
    {
        if (!File.Exists(_path)) return new List<SqlFavorite>();
        string json;
        try
        {
            json = File.ReadAllText(_path);
        }
        catch (IOException)
        {
            return new List<SqlFavorite>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<SqlFavorite>>(json, JsonOpts) ?? new List<SqlFavorite>();
        }
        catch (JsonException)
        {
            // Moved aside rather than overwritten by the next write, so the user's list can still
            // be recovered by hand.
            MoveCorrupt();
            return new List<SqlFavorite>();
        }
    }

    private void WriteAll(List<SqlFavorite> all)
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Temp file then swap: a crash mid-write leaves the previous file intact.
        var tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, JsonOpts));
        try
        {
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
        }
        catch (IOException)
        {
            try { File.Delete(tmp); } catch (IOException) { }
            throw;
        }
    }

    private void MoveCorrupt()
    {
        try
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var target = _path + ".bad-" + stamp;
            for (var n = 1; File.Exists(target); n++)
                target = _path + ".bad-" + stamp + "-" + n.ToString(CultureInfo.InvariantCulture);
            File.Move(_path, target);
        }
        catch (IOException)
        {
            // Left in place; the next read will try again.
        }
    }
}
