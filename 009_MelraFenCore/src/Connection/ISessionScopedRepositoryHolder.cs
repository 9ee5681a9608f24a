using System;

namespace MelraFen.Core.Connection {
    /// <summary>
    /// 세션에 묶인 객체 탐색 저장소 소유자.
    /// </summary>
    public interface ISessionScopedRepositoryHolder
    {
        /// <summary>
        /// ObjectRepo is valid only for the session with this SessionId.
        /// </summary>
        Guid SessionId { get; }
        IObjectRepository ObjectRepo { get; }
    }
}
