using MelraFen.Core.Models;

namespace MelraFen.Core.Connection;

/// <summary>
/// Tracks open sessions plus a per-session lease count and a retiring set; lease and retire state
/// change under _sync, as do the _sessions writes in CreateSessionAsync and CloseSession, while
/// Dispose touches _sessions without taking the lock.
/// </summary>
public class ConnectionManager : IDisposable, ISessionLifecycleSource
{
    private readonly Func<ConnectionInfo, IOracleSession> _sessionFactory;
    private readonly Dictionary<Guid, IOracleSession> _sessions = new();
    private readonly object _sync = new();
    private readonly Dictionary<Guid, int> _leaseCounts = new();
    private readonly HashSet<Guid> _retiring = new();
    private bool _disposed;

    public ConnectionManager(Func<ConnectionInfo, IOracleSession> sessionFactory)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
    }

    /// <summary>현재 연결된 세션들.</summary>
    public IReadOnlyDictionary<Guid, IOracleSession> Sessions => _sessions;

    /// <summary>세션이 만들어졌어요.</summary>
    public event EventHandler<Guid>? SessionOpened;

    /// <summary>세션이 '은퇴 예약됐어요' 로 물러났어요. Dispose·제거는 아직 일어나지 않았어요 — RetireSession 은 락을 푼 다음에 이 이벤트를 올려요.</summary>
    public event EventHandler<Guid>? SessionRetiring;

    /// <summary>세션이 완전히 제거됐어요 — 즉시 닫기, 리스 없는 은퇴, 마지막 리스 반납 또는 전체 정리.</summary>
    public event EventHandler<Guid>? SessionClosed;

    /// <summary>새 Oracle 연결을 만들어요. 성공한 연결은 닫지 않고 등록해 계속 열어둬요.</summary>
    public async Task<IOracleSession> CreateSessionAsync(
        ConnectionInfo info, CancellationToken ct = default)
    {
        var session = _sessionFactory(info);
        await session.ConnectAsync(ct);
        // A session is registered only after ConnectAsync succeeds; if connecting throws, nothing
        // is added and no SessionOpened is raised.
        lock (_sync) _sessions[session.Id] = session;
        SessionOpened?.Invoke(this, session.Id);
        return session;
    }

    /// <summary>
    /// 은퇴 예약 없이 즉시 닫고 제거해요. 리스 카운트는 건드리지 않아요.
    /// </summary>
    public CloseOutcome CloseSession(Guid sessionId)
    {
        var closed = false;
        lock (_sync)
        {
            if (_sessions.TryGetValue(sessionId, out var session))
            {
                // Closes immediately even if leases are outstanding; lease counts and the retiring
                // mark are left as they are.
                session.Dispose();
                _sessions.Remove(sessionId);
                closed = true;
            }
        }
        if (closed)
        {
            SessionClosed?.Invoke(this, sessionId);
            return CloseOutcome.Closed;
        }
        return CloseOutcome.NotFound;
    }

    /// <summary>
    /// 세션을 쓰는 동안 잡는 리스예요. 돌려받은 토큰을 Dispose 하면 반납돼요. 알 수 없는 세션이면 던져요.
    /// </summary>
    public IDisposable AcquireLease(Guid sessionId)
    {
        lock (_sync)
        {
            if (!_sessions.ContainsKey(sessionId))
            {
                throw new KeyNotFoundException(
                    $"존재하지 않는(또는 이미 제거된) 세션에 리스를 발급할 수 없어요: {sessionId}. " +
                    "조용한 무동작 대신 시끄럽게 던진다(U4).");
            }
            // A missing entry yields zero, so the first lease stores 1.
            _leaseCounts.TryGetValue(sessionId, out var c);
            _leaseCounts[sessionId] = c + 1;
            return new Lease(this, sessionId);
        }
    }

    private void ReleaseLease(Guid sessionId)
    {
        var closed = false;
        lock (_sync)
        {
            // A token whose count was already cleared by DisposeAndRemove finds no entry and does
            // nothing, so a late release never drives a count negative.
            if (!_leaseCounts.TryGetValue(sessionId, out var c)) return;   // DisposeAndRemove 가 이미 지운 짝에는 아무 일도 없음
            c--;
            if (c > 0)
            {
                _leaseCounts[sessionId] = c;
                return;
            }
            _leaseCounts.Remove(sessionId);
            // Only a session marked retiring is closed here; an unmarked session stays open after
            // its count reaches zero.
            if (_retiring.Contains(sessionId)) closed = DisposeAndRemove(sessionId);   // 마지막 리스가 돌아온 시점에 닫음
        }
        // Raised after the lock is released so handlers can call back into the manager without
        // deadlocking.
        if (closed) SessionClosed?.Invoke(this, sessionId);
    }

    /// <summary>
    /// 리스가 0이면 즉시 닫고 맵에서 떼요. 1 이상이면 은퇴 예약만 올려두고 돌아와요 — 마지막 리스가 반납될 때 ReleaseLease 가 닫아요. 알 수 없는 Id 는 무동작이에요.
    /// </summary>
    public void RetireSession(Guid sessionId)
    {
        var retiredNow = false;
        var closed = false;
        lock (_sync)
        {
            if (!_sessions.ContainsKey(sessionId)) return;   // U4: 알 수 없는 Id 는 무동작
            // With at least one holder the session is only marked; it closes when the last lease
            // comes back in ReleaseLease.
            if (_leaseCounts.TryGetValue(sessionId, out var c) && c > 0)
            {
                // HashSet.Add returns false when the Id is already marked, so a repeated retire
                // raises SessionRetiring only once.
                retiredNow = _retiring.Add(sessionId);   // 이미 예약돼 있으면 다시 알리지 않음
            }
            else
            {
                closed = DisposeAndRemove(sessionId);
            }
        }
        // 이벤트는 락이 풀린 다음에 올려요
        if (retiredNow) SessionRetiring?.Invoke(this, sessionId);
        // A retire with no holders goes straight to SessionClosed and raises no SessionRetiring.
        if (closed) SessionClosed?.Invoke(this, sessionId);
    }

    public int HolderCount(Guid sessionId)
    {
        lock (_sync) return _leaseCounts.TryGetValue(sessionId, out var c) ? c : 0;
    }

    public bool IsRetiring(Guid sessionId)
    {
        lock (_sync) return _retiring.Contains(sessionId);
    }

    /// <summary>
    /// Caller must hold _sync. Returns true only if a session was actually removed, yet always
    /// clears the retiring mark and lease count.
    /// </summary>
    private bool DisposeAndRemove(Guid sessionId)
    {
        var removed = false;
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            session.Dispose();
            _sessions.Remove(sessionId);
            removed = true;
        }
        _retiring.Remove(sessionId);
        // 리스 카운트는 닫음 여부와 무관하게 항상 정리해요.
        _leaseCounts.Remove(sessionId);
        return removed;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Ids are copied before Clear so SessionClosed can still be raised for each one
        // afterwards.
        var ids = new List<Guid>(_sessions.Keys);
        foreach (var session in _sessions.Values)
            session.Dispose();
        _sessions.Clear();
        _disposed = true;
        foreach (var id in ids)
            SessionClosed?.Invoke(this, id);
    }

    /// <summary>리스 토큰: Dispose 되면 리스를 한 번만 반납해요.</summary>
    private sealed class Lease : IDisposable
    {
        private readonly ConnectionManager _owner;
        private readonly Guid _sessionId;
        private bool _released;

        public Lease(ConnectionManager owner, Guid sessionId)
        {
            _owner = owner;
            _sessionId = sessionId;
        }

        public void Dispose()
        {
            // Releases exactly once per token; disposing the same token again does not decrement
            // the count a second time.
            if (_released) return;
            _released = true;
            _owner.ReleaseLease(_sessionId);
        }
    }
}
