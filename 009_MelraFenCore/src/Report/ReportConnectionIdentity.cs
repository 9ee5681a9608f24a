/*
 * Builds a normalized identity for a report connection from its provider, host, port, service and
 * session user, and separately builds a display label. Identity text is trimmed and upper-cased.
 * When no session user is given, the user id gets an " AS " suffix naming the mode for any mode
 * other than Normal. Record value equality backs AreSame, and Key joins the parts with "|". The
 * label uses user@host/service from trimmed values whose case is kept.
 */
using ConnMode = MelraFen.Core.Models.ConnectionMode;
using MelraFen.Abstractions;
using MelraFen.Core.Models;

namespace MelraFen.Core.Report;

public sealed record ReportConnectionIdentity
{
    private ReportConnectionIdentity(
        DbProviderId provider,
        string host,
        int port,
        string service,
        string sessionUser)
    {
        Provider = provider;
        Host = host;
        Port = port;
        Service = service;
        SessionUser = sessionUser;
    }

    public DbProviderId Provider { get; }

    public string Host { get; }

    public int Port { get; }

    public string Service { get; }

    public string SessionUser { get; }

    public static ReportConnectionIdentity From(ConnectionInfo info, string? sessionUser = null)
    {
        ArgumentNullException.ThrowIfNull(info);
        // e.g. user " scott " in a non-Normal mode gives "SCOTT AS " plus that mode's name
        // upper-cased; a supplied session user is used alone, without any mode suffix.
        var user = string.IsNullOrWhiteSpace(sessionUser)
            ? Norm(info.UserId) + (info.Mode == ConnMode.Normal ? string.Empty : " AS " + info.Mode.ToString().ToUpperInvariant())
            : Norm(sessionUser);
        return new ReportConnectionIdentity(
            info.Provider,
            Norm(info.Host),
            info.Port,
            Norm(info.ServiceName),
            user);
    }

    public string Key =>
        $"{Provider}|{Host}|{Port.ToString()}|{Service}|{SessionUser}";

    /// <summary>
    /// Null on either side yields false, so two nulls are not treated as the same connection.
    /// </summary>
    public static bool AreSame(ReportConnectionIdentity? a, ReportConnectionIdentity? b) =>
        a is not null && b is not null && a.Equals(b);

    private static string Norm(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant();
}

/// <summary>오른쪽 DB 트리에 적을 꼬리표 — 개인정보가 섞이지 않은 값으로만.</summary>
public static class ReportConnectionLabel
{
    /// <summary>
    /// <c>USER_ID@호스트/서비스</c> — 비밀번호·DSN·연결종류(AS SYSDBA)는 일절 싣지 않는다.
    /// 호스트와 사용자가 모두 없으면 null — 꼬리표를 붙이지 않는다.
    /// </summary>
    /// <param name="info">현재(또는 마지막으로 파일을 연) DB 연결.</param>
    public static string? For(ConnectionInfo? info)
    {
        if (info is null)
        {
            return null;
        }

        var user = info.UserId?.Trim() ?? string.Empty;
        var host = info.Host?.Trim() ?? string.Empty;
        if (user.Length == 0 && host.Length == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(info.ServiceName))
        {
            return $"{user}@{host}/{info.ServiceName.Trim()}";
        }

        return user + "@" + host;
    }
}
