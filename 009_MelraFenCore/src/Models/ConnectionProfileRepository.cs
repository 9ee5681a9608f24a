using System.Runtime.Versioning;
using System.Text.Json;
using MelraFen.Core.Security;

namespace MelraFen.Core.Models;

/// <summary>
/// 저장된 접속 프로필을 JSON 파일 하나에 둔다. 호출마다 파일 전체를 읽고, 저장·삭제는 전체를 다시 쓴다.
/// 비밀번호는 파일에 <see cref="SecureVault"/> (DPAPI CurrentUser) 로 보호해 적는다.
/// </summary>
[SupportedOSPlatform("windows")]
public class ConnectionProfileRepository
{
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "connections.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>저장된 순서대로 돌려준다. 파일이 없거나 읽을 수 없으면 빈 목록.</summary>
    public List<ConnectionProfile> Load()
    {
        var profiles = ReadAll();
        foreach (var p in profiles)
            // 보호되지 않은 채 적힌 값(평문)은 그대로 쓴다.
            p.Password = SecureVault.IsEncrypted(p.Password) ? SecureVault.Decrypt(p.Password) : p.Password;
        return profiles;
    }

    /// <summary>같은 Id 가 있으면 그 자리를 바꾸고, 없으면 끝에 붙인다.</summary>
    public void Upsert(ConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var profiles = ReadAll();
        var stored = new ConnectionProfile
        {
            Id = profile.Id,
            Name = profile.Name,
            Provider = profile.Provider,
            Host = profile.Host,
            Port = profile.Port,
            ServiceName = profile.ServiceName,
            UserId = profile.UserId,
            Password = SecureVault.Encrypt(profile.Password),
            Mode = profile.Mode,
            InputMethod = profile.InputMethod,
            TnsAlias = profile.TnsAlias,
            TnsAdmin = profile.TnsAdmin,
        };
        var idx = profiles.FindIndex(p => p.Id == profile.Id);
        if (idx >= 0) profiles[idx] = stored;
        else profiles.Add(stored);
        WriteAll(profiles);
    }

    public void Delete(Guid id)
    {
        var profiles = ReadAll();
        profiles.RemoveAll(p => p.Id == id);
        WriteAll(profiles);
    }

    private static List<ConnectionProfile> ReadAll()
    {
        if (!File.Exists(DataPath)) return [];
        try { return JsonSerializer.Deserialize<List<ConnectionProfile>>(File.ReadAllBytes(DataPath), JsonOpts) ?? []; }
        catch (JsonException) { return []; }
    }

    private static void WriteAll(List<ConnectionProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
        File.WriteAllBytes(DataPath, JsonSerializer.SerializeToUtf8Bytes(profiles, JsonOpts));
    }
}
