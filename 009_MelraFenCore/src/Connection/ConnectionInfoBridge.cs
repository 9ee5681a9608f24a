/*
 * Copies an old Oracle connection record into the provider-neutral DbConnectionInfo. The caller
 * supplies the provider id, and the connection mode is mapped value by value.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection;

/// <summary>
/// 옛 Oracle 접속 정보를 중립 모델로 옮겨요.
/// </summary>
public static class ConnectionInfoBridge
{
    /// <summary>
    /// 옛 모델의 값을 그대로 옮기고 Provider 만 호출자가 대요.
    /// </summary>
    public static DbConnectionInfo ToNeutral(this ConnectionInfo info, DbProviderId provider)
    {
        // A null record throws before any field is read.
        ArgumentNullException.ThrowIfNull(info);
        // ServiceName lands in Database; every other field keeps its name and is copied as-is.
        return new DbConnectionInfo
        {
            Name = info.Name,
            Provider = provider,
            Host = info.Host,
            Port = info.Port,
            Database = info.ServiceName,
            UserId = info.UserId,
            Password = info.Password,
            Mode = ToNeutralMode(info.Mode),
            InputMethod = info.InputMethod,
            TnsAlias = info.TnsAlias,
            TnsAdmin = info.TnsAdmin,
            RawConnectionString = info.RawConnectionString,
        };
    }

    /// <summary>
    /// Each of the three known modes maps to its namesake. Any other value, such as a cast integer,
    /// throws instead of falling back to Normal.
    /// </summary>
    public static DbConnectionMode ToNeutralMode(ConnectionMode mode) => mode switch
    {
        ConnectionMode.Normal => DbConnectionMode.Normal,
        ConnectionMode.Sysdba => DbConnectionMode.Sysdba,
        ConnectionMode.Sysoper => DbConnectionMode.Sysoper,
        _ => throw new ArgumentOutOfRangeException(
            nameof(mode), mode, "중립 모델에 대응하는 접속 모드가 없어요."),
    };
}
