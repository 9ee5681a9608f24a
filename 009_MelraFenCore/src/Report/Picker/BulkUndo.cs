using MelraFen.Abstractions;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 벌크 고르기 취소의 공식: UI 가 갖던 <c>_lastBulkUndo</c>(20건 이상 벌크)를
/// `PickedSet` 이 실제로 발행한 <see cref="PickedSetChange"/> 로 복원한다. 고정 레이블로
/// 다른 작업이 취소되던 경로를 닫는다.
///
/// 기록 규칙:
/// - 추가/제거 합이 20건 이상일 때만 취소할 수 있다,
/// - 같은 `OperationId` 의 변화는 한 묶음으로 누적한다(전체 지우기가 연쇄 Changed 2건을
///   내도 하나로 합쳐진다),
/// - **취소 자신이 낸 변화는 기록하지 않는다** — 기록해 두면 취소 한 번이
///   다시 취소되어 변경이 되돌아간다.
/// 세션 교체 시 <see cref="Reset"/> 으로 기록을 버린다.
/// </summary>
public sealed class BulkUndo
{
    private readonly PickedSet _set;
    private readonly List<PickKey> _added = new();
    private readonly List<PickKey> _removed = new();
    private long _recordOp;
    private bool _hasRecord;
    private long _ignoreOp;

    public BulkUndo(PickedSet set)
    {
        _set = set;
        _set.Changed += OnChanged;
    }

    /// <summary>
    /// 기록이 생겼거나 사라질 때 — 취소 명령 활성화를 UI 스레드에서 갱신하라는 신호다
    /// (마지막 작업이 취소됐어도 표시가 남던 결함을 닫는다).
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>취소할 기록이 있는지 — 20건 미만 같은 작업은 취소할 게 없다.</summary>
    public bool CanUndo => _hasRecord && _added.Count + _removed.Count >= 20;

    /// <summary>마지막 벌크로 추가된 건수(없으면 0 — 표시용).</summary>
    public int AddedCount => CanUndo ? _added.Count : 0;

    /// <summary>마지막 벌크로 제거된 건수(없으면 0 — 표시용).</summary>
    public int RemovedCount => CanUndo ? _removed.Count : 0;

    /// <summary>
    /// 기록된 작업을 취소한다 — 추가된 것은 제거하고 제거된 것은 되돌린다.
    /// 기록이 없으면 `false`(아무 일도 안 함).
    /// <paramref name="operationId"/> 는 취소가 내는 변화에 붙는다 — 이 변화는 기록되지 않는다.
    /// </summary>
    public bool Undo(long operationId)
    {
        if (!CanUndo)
        {
            return false;
        }

        // Copy both lists before Discard clears them. Removed keys are restored and added keys are
        // taken back out.
        var toAdd = _removed.ToList();
        var toRemove = _added.ToList();
        // Set before Apply, because Apply raises Changed synchronously and OnChanged must see this
        // id to skip recording the undo's own change.
        _ignoreOp = operationId;
        Discard();
        _set.Apply(toAdd, toRemove, operationId);
        // Raised here because OnChanged stays silent for the ignored change, and Apply raises
        // nothing at all if the set already matches.
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>기록을 버린다(세션 교체) — 이전 DB 의 작업은 취소 대상이 아니다.</summary>
    public void Reset()
    {
        bool wasEnabled = CanUndo;
        Discard();
        // Notify only when the undo command was enabled, so a reset with nothing recorded stays
        // silent.
        if (wasEnabled)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>기록된 작업의 `OperationId` — 외부가 Undo 호출에 넘겨야 ID 계약이 일관된다.</summary>
    public long OperationId => _hasRecord ? _recordOp : 0;

    private void OnChanged(object? sender, PickedSetChange change)
    {
        bool wasEnabled = CanUndo;
        // Id 0 never counts as the undo's own change, even before any undo has run.
        if (change.OperationId == _ignoreOp && _ignoreOp != 0)
        {
            // 취소 자신의 변화 — 기록해 두면 취소 한 번이 다시 취소된다.
            Discard();
        }
        else
        {
            // A new OperationId starts a fresh record. Repeats of the same id accumulate, so two
            // Changed events from one clear-all still form one batch.
            if (!_hasRecord || _recordOp != change.OperationId)
            {
                Discard();
                _hasRecord = true;
                _recordOp = change.OperationId;
            }

            _added.AddRange(change.Added);
            _removed.AddRange(change.Removed);
        }

        // 취소 가능 여부가 바뀌었거나 취소할 기록이 갱신되면 알린다.
        if (wasEnabled != CanUndo || CanUndo)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Discard()
    {
        _added.Clear();
        _removed.Clear();
        _hasRecord = false;
        _recordOp = 0;
    }
}
