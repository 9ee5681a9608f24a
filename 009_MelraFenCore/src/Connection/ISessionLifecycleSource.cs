namespace MelraFen.Core.Connection;

/// <summary>
/// 세션 수명 이벤트를 내보내는 쪽의 계약이에요.
/// </summary>
public interface ISessionLifecycleSource
{
    /// <summary>
    /// Consumers should expect Opened, then optionally Retiring, then Closed for each Id.
    /// </summary>
    event EventHandler<Guid> SessionOpened;

    /// <summary>세션이 '은퇴 예약됐어요' 로 물러났어요. Dispose·제거는 아직 일어나지 않았어요.</summary>
    event EventHandler<Guid> SessionRetiring;

    event EventHandler<Guid> SessionClosed;
}
