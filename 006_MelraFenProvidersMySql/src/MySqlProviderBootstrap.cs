using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.MySql;

/// <summary>
/// MySQL 드라이버(<c>MelraFen.Providers.MySql</c>)를 참조하는 앱이 한 번 호출하는 자리.
/// </summary>
public static class MySqlProviderBootstrap
{
    /// <summary>MySqlDbProvider.Instance 를 기본 드라이버로 등록해요.</summary>
    public static bool Register() => DbProviderRegistry.RegisterDefault(MySqlDbProvider.Instance);

    /// <summary>명시한 레지스트리에 등록이 필요할 때(테스트 등) — 기본 드라이버 정책을 건드리지 않아요.</summary>
    public static void RegisterInto(IDbProviderRegistry registry)
    {
        // Only the given registry gets the provider; the process-wide default set by Register is
        // left untouched, so tests can register in isolation.
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(MySqlDbProvider.Instance);
    }
}
