/*
 * Keeps an observable list of per-session holders and one active holder, kept in step with the
 * open, retiring and closed events of an `ISessionLifecycleSource`. The constructor subscribes to
 * those events and `Dispose` unsubscribes. An opened id gets a holder from the factory. A retiring
 * id is marked and, if it was active, gives the active role to the nearest live neighbour while it
 * is still listed. A closed id is unmarked and removed, and a successor is picked. `Active`
 * changes only through `SetActive`, which raises `ActiveChanged` once per real change.
 */
namespace MelraFen.Core.Connection;

/// <summary>
/// 축 D — <see cref="ISessionLifecycleSource"/> 의 세션 수명주기를 듣는 단일 받침. 보기 모델의 각자
/// 구독 대신 놓여, ActiveConnection 교체는 ActiveChanged 한 신호로만 일어나게 한다.
/// </summary>
public sealed class ActiveConnectionCoordinator<T> : IDisposable
    where T : class, ISessionScopedRepositoryHolder
{
    private readonly ISessionLifecycleSource _manager;
    private readonly Func<Guid, T> _factory;
    /// <summary>
    /// Ids between their retiring and closed events; `PickLiveNear` never hands the active role to
    /// a holder whose id is here.
    /// </summary>
    private readonly HashSet<Guid> _retiring = new();
    private bool _disposed;

    public ActiveConnectionCoordinator(ISessionLifecycleSource manager, Func<Guid, T> factory)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _manager.SessionOpened += OnSessionOpened;
        _manager.SessionRetiring += OnSessionRetiring;
        _manager.SessionClosed += OnSessionClosed;
    }

    public System.Collections.ObjectModel.ObservableCollection<T> OpenConnections { get; } = new();

    public T? Active { get; private set; }

    public IReadOnlyCollection<Guid> RetiringIds => _retiring;

    public event Action<T?>? ActiveChanged;

    public event Action<T>? ConnectionRetiring;

    public bool IsRetiring(Guid sessionId) => _retiring.Contains(sessionId);

    /// <summary>
    /// 세션 ID 로 열린 접속의 도메인 레포를 찾는다.
    /// </summary>
    public IObjectRepository RepoFor(Guid sessionId)
        => SessionRepositoryLookup.RepoFor(OpenConnections, sessionId);

    public void SetActive(T? connection)
    {
        // Setting the same reference again, including null to null, raises no event.
        if (ReferenceEquals(Active, connection)) return;
        // Null is allowed and means no active connection; a non-null holder must already be in
        // `OpenConnections`.
        if (connection is not null && !OpenConnections.Contains(connection))
            throw new InvalidOperationException("열린 접속 목록에 없는 접속으로는 활성 전환할 수 없습니다(INV-5).");
        Active = connection;
        ActiveChanged?.Invoke(Active);
    }

    public bool SetActiveBySessionId(Guid sessionId)
    {
        foreach (var c in OpenConnections)
        {
            // Picks the first holder with a matching id; since it comes from the list, `SetActive`
            // will not throw here.
            if (c.SessionId == sessionId) { SetActive(c); return true; }
        }
        return false;
    }

    /// <summary>
    /// Nothing is removed here; the list changes only when the source later raises the retiring and
    /// closed events.
    /// </summary>
    public void CloseConnection(Guid sessionId) => _manager.RetireSession(sessionId);

    private void OnSessionOpened(object? sender, Guid id)
    {
        // A repeated open event for an id already listed is ignored, so the factory runs at most
        // once per listed id.
        if (Find(id) is not null) return;
        var connection = _factory(id);
        OpenConnections.Add(connection);
        // Only the first connection opened while none is active becomes active.
        if (Active is null) SetActive(connection);
    }

    private void OnSessionRetiring(object? sender, Guid id)
    {
        // `HashSet.Add` returns false for an id already marked, so `ConnectionRetiring` fires once
        // per id until its close clears the mark.
        if (!_retiring.Add(id)) return;
        var target = Find(id);
        if (target is not null) ConnectionRetiring?.Invoke(target);
        if (Active is not null && Active.SessionId == id)
        {
            // The retiring holder is still listed, so its own slot is passed as `skipIndex`. For
            // example, with [A,B,C] and B active at index 1, d=0 skips 1, then d=1 tries 2 and
            // returns C. A missing target gives -1, which `PickLiveNear` treats as 0 with nothing
            // skipped.
            var index = target is null ? -1 : OpenConnections.IndexOf(target);
            SetActive(PickLiveNear(index, index));
        }
    }

    private void OnSessionClosed(object? sender, Guid id)
    {
        // The mark is cleared even when no holder is listed for the id.
        _retiring.Remove(id);
        var target = Find(id);
        if (target is null) return;
        var wasActive = Active is not null && Active.SessionId == id;
        // The index is taken before removal, so afterwards the right-hand neighbour sits at that
        // index. For example, closing active B in [A,B,C] leaves [A,C], and `PickLiveNear(1)`
        // returns C at d=0.
        var index = OpenConnections.IndexOf(target);
        OpenConnections.Remove(target);
        if (wasActive) SetActive(PickLiveNear(index));
    }

    /// <summary>
    /// 접속이 닫혔을 때 이어 받을 활성 접속 — <paramref name="index"/> 근처(거리순, 같은 거리면 오른쪽 먼저)의
    /// 살아 있는(퇴장 중이 아닌) 접속. 전부 퇴장 중이면 null. <paramref name="skipIndex"/> 는 아직 컬렉션에
    /// 남아 있는 인덱스 제외용.
    /// </summary>
    private T? PickLiveNear(int index, int skipIndex = -1)
    {
        // An empty list yields null, and so does a search that meets only retiring holders.
        var count = OpenConnections.Count;
        if (count == 0) return null;
        // A negative start index is clamped to 0.
        if (index < 0) index = 0;
        for (var d = 0; d < count; d++)
        {
            // Step 0 tries only the start index; each later step d tries index+d before index-d,
            // so the right side wins ties. Out-of-range indexes are skipped.
            foreach (var i in d == 0 ? new[] { index } : new[] { index + d, index - d })
            {
                if (i < 0 || i >= count || i == skipIndex) continue;
                var candidate = OpenConnections[i];
                if (!_retiring.Contains(candidate.SessionId)) return candidate;
            }
        }
        return null;
    }

    private T? Find(Guid id) => OpenConnections.FirstOrDefault(c => c.SessionId == id);

    public void Dispose()
    {
        // A second call does nothing; after the first, lifecycle events no longer update this
        // object.
        if (_disposed) return;
        _disposed = true;
        _manager.SessionOpened -= OnSessionOpened;
        _manager.SessionRetiring -= OnSessionRetiring;
        _manager.SessionClosed -= OnSessionClosed;
    }
}
