using MelraFen.Abstractions;

namespace MelraFen.Core.Models;

/// <summary>
/// 옛(Oracle 시절) 접속 정보. 중립 모델 <see cref="DbConnectionInfo"/> 와는
/// <c>Connection.ConnectionInfoBridge</c> 가 서로 옮겨요.
/// </summary>
public class ConnectionInfo
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 드라이버를 고르는 값. 옛 모델은 Oracle 만 알았으므로 정하지 않으면 Oracle 이에요.
    /// </summary>
    public DbProviderId Provider { get; set; } = DbProviderId.Oracle;

    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }

    /// <summary>서비스 이름 — 중립 모델의 Database 에 해당해요.</summary>
    public string ServiceName { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public ConnectionMode Mode { get; set; }
    public ConnectionInputMethod InputMethod { get; set; }

    /// <summary>TNS alias 입력 방식에서만 쓰고, 아니면 null.</summary>
    public string? TnsAlias { get; set; }
    public string? TnsAdmin { get; set; }

    /// <summary>직접 입력한 접속 문자열. 있으면 그대로 써요.</summary>
    public string? RawConnectionString { get; set; }
}
