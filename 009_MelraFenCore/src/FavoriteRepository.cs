using System.Text.Json;
using MelraFen.Core.Models;

namespace MelraFen.Core;

/// <summary>즐겨찾기 SQL 저장소 — 사용자 AppData 의 JSON 파일 하나에 목록을 통째로 읽고 쓴다.</summary>
public class FavoriteRepository
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _path;

    public FavoriteRepository()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelraFen", "favorites.json"))
    {
    }

    /// <summary>저장 파일 위치를 정해 만든다.</summary>
    public FavoriteRepository(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    /// <summary>저장된 즐겨찾기 전부. 파일이 없거나 읽을 수 없으면 빈 목록.</summary>
    public List<SqlFavorite> Load()
    {
        if (!File.Exists(_path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<SqlFavorite>>(File.ReadAllBytes(_path), JsonOpts) ?? [];
        }
        catch (JsonException) { return []; }
    }

    public void Add(SqlFavorite favorite)
    {
        ArgumentNullException.ThrowIfNull(favorite);
        var all = Load();
        all.Add(favorite);
        SaveAll(all);
    }

    /// <summary>같은 Id 의 즐겨찾기를 바꾼다. 없는 Id 면 아무것도 하지 않는다.</summary>
    public void Update(SqlFavorite favorite)
    {
        ArgumentNullException.ThrowIfNull(favorite);
        var all = Load();
        var idx = all.FindIndex(f => f.Id == favorite.Id);
        if (idx < 0) return;
        all[idx] = favorite;
        SaveAll(all);
    }

    public void Delete(Guid id)
    {
        var all = Load();
        if (all.RemoveAll(f => f.Id == id) > 0)
            SaveAll(all);
    }

    private void SaveAll(List<SqlFavorite> all)
    {
        // The folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(all, JsonOpts));
    }
}
