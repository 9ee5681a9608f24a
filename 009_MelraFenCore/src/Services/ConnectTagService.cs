/*
 * Stores connection tags as one indented JSON array in connect-tags.json under the user's
 * application-data folder, keyed by profile name. Every read loads the whole file again. Every
 * save or removal rewrites the whole file from that read, so there is no cache to keep in step. A
 * missing, unreadable or malformed file reads as an empty list.
 */
using System.Text.Json;

namespace MelraFen.Core.Services;

public class ConnectTagService : IConnectTagService
{
    private readonly string _path;
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public ConnectTagService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraFen");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "connect-tags.json");
    }

    public async Task<IReadOnlyList<ConnectTag>> GetAllTagsAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return Array.Empty<ConnectTag>();
        try
        {
            var json = await File.ReadAllTextAsync(_path, ct);
            return (IReadOnlyList<ConnectTag>?)JsonSerializer.Deserialize<List<ConnectTag>>(json)?.AsReadOnly() ?? Array.Empty<ConnectTag>();
        }
        catch { return Array.Empty<ConnectTag>(); }
    }

    public async Task SaveTagAsync(ConnectTag tag, CancellationToken ct = default)
    {
        // A malformed file reads as empty here, so a save then writes a list that holds only this
        // tag. Profile names are matched ordinally and case-sensitively, and a match is replaced
        // in place.
        var tags = (await GetAllTagsAsync(ct)).ToList();
        var idx = tags.FindIndex(t => t.ProfileName == tag.ProfileName);
        if (idx >= 0) tags[idx] = tag; else tags.Add(tag);
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(tags, _json), ct);
    }

    public async Task<ConnectTag?> GetTagAsync(string profileName, CancellationToken ct = default)
    {
        var tags = await GetAllTagsAsync(ct);
        return tags.FirstOrDefault(t => t.ProfileName == profileName);
    }

    public async Task RemoveTagAsync(string profileName, CancellationToken ct = default)
    {
        // Removing a name that is not present still rewrites the file, and writes an empty array
        // if the file did not exist.
        var tags = (await GetAllTagsAsync(ct)).Where(t => t.ProfileName != profileName).ToList();
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(tags, _json), ct);
    }

    /// <summary>
    /// A tag counts as production when its environment is Prd or when its AutoEnableProdGuard flag
    /// is set. A null tag gives false.
    /// </summary>
    public bool IsProdEnvironment(ConnectTag tag) => tag?.Environment == ConnectEnvironment.Prd || (tag?.AutoEnableProdGuard ?? false);
}
