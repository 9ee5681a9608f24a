using System.Text.Json;
using MelraFen.Core.Models;

namespace MelraFen.Core;

/// <summary>
/// SQL 즐겨찾기를 JSON 파일 하나에 둔다. 호출마다 파일 전체를 읽고, 추가·수정·삭제는 전체를 다시 쓴다.
/// </summary>
public class FavoriteRepository
{
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "favorites.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>저장된 순서대로 돌려준다. 파일이 없거나 읽을 수 없으면 빈 목록.</summary>
    public List<SqlFavorite> Load()
    {
        if (!File.Exists(DataPath)) return [];
        try { return JsonSerializer.Deserialize<List<SqlFavorite>>(File.ReadAllBytes(DataPath), JsonOpts) ?? []; }
        catch (JsonException) { return []; }
    }

    public void Add(SqlFavorite favorite)
    {
        ArgumentNullException.ThrowIfNull(favorite);
        var all = Load();
        all.Add(favorite);
        Save(all);
    }

    /// <summary>같은 Id 의 항목을 바꾼다. 없는 Id 면 아무것도 바꾸지 않는다.</summary>
    public void Update(SqlFavorite favorite)
    {
        ArgumentNullException.ThrowIfNull(favorite);
        var all = Load();
        var idx = all.FindIndex(f => f.Id == favorite.Id);
        if (idx < 0) return;
        all[idx] = favorite;
        Save(all);
    }

    public void Delete(Guid id)
    {
        var all = Load();
        all.RemoveAll(f => f.Id == id);
        Save(all);
    }

    private static void Save(List<SqlFavorite> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
        File.WriteAllBytes(DataPath, JsonSerializer.SerializeToUtf8Bytes(all, JsonOpts));
    }
}
