using System;
using System.Collections.Generic;
using MelraFen.Core.Capabilities;

namespace MelraFen.UI.Capabilities;

/// <summary>
/// 세션별 권한 결과를 담는 저장소예요. 도우미가 읽는 자리이고 값을 넣지는 않아요.
/// 바름 판정의 근거는 항상 DB가 답한 사실(CapabilitySnapshot)이에요.
/// </summary>
public sealed class CapabilityRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, ICapabilityView> _views = new();
    private Guid? _current;

    /// <summary>활성 세션이나 세션의 결과가 바뀌면 알려 줘요. 세션 id를 함께 줘요.</summary>
    public event EventHandler<Guid>? Changed;

    /// <summary>지금 화면에 잡힌 세션이에요. 아직 없으면 비어 있어요.</summary>
    public Guid? CurrentSessionId
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>세션 하나의 결과를 돌려줘요. 하나도 없으면 모름이에요.</summary>
    public ICapabilityView For(Guid sessionId)
    {
        lock (_gate)
        {
            // A stored view is only returned when its own SessionId matches the key; otherwise the
            // caller gets an unknown snapshot.
            if (_views.TryGetValue(sessionId, out var view) && view.SessionId == sessionId)
                return view;
        }

        // The fallback is built outside the lock and is never stored.
        return CapabilitySnapshot.Unknown(sessionId, isComplete: false);
    }

    /// <summary>지금 세션의 결과예요. 활성 세션이 아직 없으면 모름이에요.</summary>
    public ICapabilityView Current
        => CurrentSessionId is { } id ? For(id) : CapabilitySnapshot.Unknown(Guid.Empty, isComplete: false);

    /// <summary>활성 세션을 알려요. 아직 결과가 없으면 모름이 돼요.</summary>
    public void Activate(Guid sessionId)
    {
        lock (_gate) _current = sessionId;
        // Changed is raised outside the lock, so handlers may call back into the registry without
        // deadlocking.
        Raise(sessionId);
    }

    /// <summary>세션의 결과를 적어요. 같은 세션의 이전 결과는 덮어써요.</summary>
    public void Replace(ICapabilityView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        lock (_gate)
            _views[view.SessionId] = view;

        Raise(view.SessionId);
    }

    /// <summary>접속을 끊어서 잊었을 때 불러요. 활성 세션을 잊으면 모름으로 돌아가요.</summary>
    public void Forget(Guid sessionId)
    {
        bool removed;
        lock (_gate)
        {
            removed = _views.Remove(sessionId);
            if (_current == sessionId)
            {
                _current = null;
                // Clearing the active session alone still raises Changed, even when no result was
                // stored for it.
                removed = true;
            }
        }

        if (removed)
            Raise(sessionId);
    }

    private void Raise(Guid sessionId) => Changed?.Invoke(this, sessionId);
}
