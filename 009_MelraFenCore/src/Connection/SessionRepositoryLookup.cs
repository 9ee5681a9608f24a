using System.Collections.Generic;

namespace MelraFen.Core.Connection;

/// <summary>
/// 세션 ID 로 연결 탭과 그 연결의 저장소를 찾는다.
/// </summary>
public static class SessionRepositoryLookup
{
    /// <summary>세션을 맡은 연결 탭의 저장소를 찾는다. 없으면 null.</summary>
    public static IObjectRepository? RepoFor(IEnumerable<ISessionScopedRepositoryHolder> connections, System.Guid sessionId)
    {
        System.ArgumentNullException.ThrowIfNull(connections, nameof(connections));
        foreach (var connection in connections)
        {
            // The first match wins, so if two tabs share a session id only the earlier one is
            // found.
            if (connection.SessionId == sessionId) return connection.ObjectRepo;
        }
        return null;
    }

    /// <summary>위와 같으되 연결 탭 자체를 돌려준다.</summary>
    public static bool TryGet(IEnumerable<ISessionScopedRepositoryHolder> connections, System.Guid sessionId, out ISessionScopedRepositoryHolder? connection)
    {
        System.ArgumentNullException.ThrowIfNull(connections, nameof(connections));
        foreach (var c in connections)
        {
            if (c.SessionId != sessionId) continue;
            connection = c;
            return true;
        }
        // No match, including an empty sequence, yields false and a null out value.
        connection = null;
        return false;
    }
}
