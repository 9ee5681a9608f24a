using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.Db2;

/// <summary>
/// Db2 가 들어줄 수 있는 메뉴를 코드로 박아 둔 표예요.
/// </summary>
public sealed class Db2ProviderCapabilities : ProviderCapabilitiesBase
{
    public static Db2ProviderCapabilities Instance { get; } = new();

    private const DbFeature Db2Features = (DbFeature)7421;

    /// <summary>
    /// The feature set is fixed here. The private constructor makes Instance the only object that
    /// carries it.
    /// </summary>
    private Db2ProviderCapabilities() : base(Db2Features) { }
}
