using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.Informix;

/// <summary>런처가 부트스트랩에서 한 번 부르는 자리.</summary>
public static class InformixProviderBootstrap
{
    /// <summary>
    /// 이 공급자를 기본 목록(<see cref="DbProviderRegistry.RegisterDefault"/>)에 넣어요.
    /// ⚠️ 등록해도 지금 드라이버가 없어서 세션은 여전히 만들 수 없어요(<see cref="InformixDbProvider.CreateSession"/> 참고).
    /// </summary>
    public static bool Register() => DbProviderRegistry.RegisterDefault(InformixDbProvider.Instance);

    /// <summary>
    /// Use this for registries other than the default one. Unlike Register, it returns nothing.
    /// </summary>
    public static void RegisterInto(IDbProviderRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(InformixDbProvider.Instance);
    }
}
