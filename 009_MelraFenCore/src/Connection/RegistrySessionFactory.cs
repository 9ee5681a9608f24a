using System;
using MelraFen.Abstractions;
using MelraFen.Core.Models;
using MelraFen.Core.Providers;

namespace MelraFen.Core.Connection;

/// <summary>
/// <see cref="ReconnectCoordinator.Reconnect"/>에 넘길 세션 팩토리를 한 줄로 만든다.
/// </summary>
public static class RegistrySessionFactory
{
    /// <summary>
    /// 기본 드라이버 레지스트리에서 세션을 만드는 팩토리 — 연결마다 새
    /// DbProviderRegistry 를 기본 등록으로 만들어 쓴다.
    /// </summary>
    public static Func<ConnectionInfo, IOracleSession> FromDefaultRegistrations()
        => info => Create(DbProviderRegistry.CreateDefault(), info);

    /// <summary>
    /// 주어진 드라이버 레지스트리에서 세션을 만드는 팩토리.
    /// </summary>
    public static Func<ConnectionInfo, IOracleSession> From(IDbProviderRegistry registry)
    {
        System.ArgumentNullException.ThrowIfNull(registry, nameof(registry));
        return info => Create(registry, info);
    }

    /// <summary>
    /// 레지스트리에서 연결의 드라이버를 골라 실제 DB 세션을 만든다.
    /// 드라이버 세션이 기존 세션을 감싼 어댑터면 안의 세션을 그대로 돌려주고,
    /// 아니면 기존 세션 인터페이스로 감싸 돌려준다.
    /// </summary>
    public static IOracleSession Create(IDbProviderRegistry registry, ConnectionInfo info)
    {
        System.ArgumentNullException.ThrowIfNull(registry, nameof(registry));
        System.ArgumentNullException.ThrowIfNull(info, nameof(info));
        // The connection's Provider both picks the driver and goes into the neutral connection
        // info.
        IDbSession session = registry.Get(info.Provider).CreateSession(ConnectionInfoBridge.ToNeutral(info, info.Provider));
        // An adapter is unwrapped rather than wrapped again, so the caller gets the inner session
        // and not a facade over the adapter.
        if (session is DbSessionAdapter adapter) return adapter.Inner;
        return new LegacySessionFacade(session);
    }
}
