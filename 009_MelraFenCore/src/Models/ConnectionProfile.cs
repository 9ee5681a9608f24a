using MelraFen.Abstractions;

namespace MelraFen.Core.Models;

/// <summary>
/// 접속 대화상자에서 이름을 붙여 저장해 둔 접속 정보. <see cref="ConnectionProfileRepository"/> 가
/// 보관하고, 다시 쓸 때는 <see cref="ToConnectionInfo"/> 로 옛 접속 정보로 옮겨요.
/// </summary>
public class ConnectionProfile
{
    /// <summary>저장소에서 프로필을 찾는 열쇠. 이름을 바꿔도 같은 프로필로 남아요.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public DbProviderId Provider { get; set; } = DbProviderId.Oracle;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;

    /// <summary>메모리에서는 평문. 파일에는 저장소가 보호해서 적어요.</summary>
    public string Password { get; set; } = string.Empty;
    public ConnectionMode Mode { get; set; }
    public ConnectionInputMethod InputMethod { get; set; }
    public string? TnsAlias { get; set; }
    public string? TnsAdmin { get; set; }

    public ConnectionInfo ToConnectionInfo() => new()
    {
        Name = Name,
        Provider = Provider,
        Host = Host,
        Port = Port,
        ServiceName = ServiceName,
        UserId = UserId,
        Password = Password,
        Mode = Mode,
        InputMethod = InputMethod,
        TnsAlias = TnsAlias,
        TnsAdmin = TnsAdmin,
    };
}
