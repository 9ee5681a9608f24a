using System;

namespace MelraFen.Core.Connection {
    /// <summary>
    /// 세션 라이프사이클 이벤트 출처.
    /// 구독만 있고 아직 이벤트를 내지 않는 상태는 정상 상태.
    /// </summary>
    public interface ISessionLifecycleSource
    {
        /// <summary>
        /// The events carry the session Guid. SessionRetiring comes before SessionClosed, so
        /// subscribers can release resources while the session still exists.
        /// </summary>
        event EventHandler<Guid>? SessionOpened;
        event EventHandler<Guid>? SessionRetiring;
        event EventHandler<Guid>? SessionClosed;
        void RetireSession(Guid sessionId);
    }
}
