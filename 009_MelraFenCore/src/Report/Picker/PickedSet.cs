using MelraFen.Abstractions;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 고르기 목록 변화 한 건 — 추가·제거된 키와 그 변화를 발행한 연산의 `OperationId`.
/// 벌크 취소(<c>BulkUndo</c>)는 이 순서쌍으로 길이를 합산해 20건 임계를 판단하고
/// `OperationId` 로 취소를 식별한다 — 고정 레이블로 다른 작업을 취소하는 경로를 닫는다.
/// </summary>
public sealed record PickedSetChange(
    IReadOnlyList<PickKey> Added,
    IReadOnlyList<PickKey> Removed,
    long OperationId);

/// <summary>
/// 고르기 목록(Core : 창 테스트의 `PickedObjects`/`DbObjectPickItem` 을 옮기고 승격).
/// 창·저장소가 없어도 돌아가는 순수 Core 로 두어 불변식을 테스트한다.
///
/// 불변식: 중복 키 0건·스키마 빈 문자열 0건.
/// UI·통지 갱신은 <see cref="Changed"/> **이벤트로만** 한다 — 창 테스트의 폴링 타이머
/// 퇴출 경로(저장 도중 `PickedObjects` 변경이 갱신 없이 묻히던 결함)를 닫는다.
/// 목록은 키 순서(바이트순 사전순 — `PickKeyOrder`)로 정렬한다: 전달 순서가 그대로
/// 드러나는 현장의 흔들림을 없앤다.
///
/// 저장소 계약에는 <see cref="ToObjectNames"/> 로 강타입(`ObjectName`) 목록을 넘긴다.
/// </summary>
public sealed class PickedSet
{
    /// <summary>목록이 실제로 바뀐 뒤에만, 명령 하나에 한 번 발행한다.</summary>
    public event EventHandler<PickedSetChange>? Changed;

    private readonly SortedSet<PickKey> _items = new(PickKeyOrder.Instance);

    public int Count => _items.Count;

    /// <summary>
    /// Returns a snapshot copy; later changes to the set do not show up in it.
    /// </summary>
    public IReadOnlyList<PickKey> Items => _items.ToList();

    public IReadOnlyList<ObjectName> ToObjectNames() => _items.Select(k => k.ToObjectName()).ToList();
    /// <summary>
    /// Ordinal distinct, so "hr" and "HR" count as two schemas.
    /// </summary>
    public int SchemaCount => _items.Select(k => k.Schema).Distinct(StringComparer.Ordinal).Count();

    public bool Contains(PickKey key) => _items.Contains(key);

    /// <summary>한 스키마(대소문자 구분)에 속한 키만 정렬 순서대로 돌려준다.</summary>
    public IReadOnlyList<PickKey> InSchema(string schema)
    {
        if (_items.Count == 0)
        {
            return Array.Empty<PickKey>();
        }

        // Bounds cover exactly one schema, both ends inclusive. For "HR" the range runs from
        // ("HR", "", min) to ("HR\0", "", min). "HRX" falls outside because "HR\0" sorts before it
        // ordinally.
        var lower = new PickKey(schema, string.Empty, (DbObjectType)int.MinValue);
        var upper = new PickKey(schema + "\0", string.Empty, (DbObjectType)int.MinValue);
        return _items.GetViewBetween(lower, upper)
            .Where(k => string.Equals(k.Schema, schema, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>실제로 추가된 건수를 반환한다(이미 있던 키는 세지 않는다).</summary>
    public int AddRange(IEnumerable<PickKey> keys, long operationId)
    {
        var list = keys.ToList();
        // Every key is validated before any is added, so an invalid key throws with the set
        // unchanged.
        foreach (var k in list) Validate(k);

        var added = new List<PickKey>();
        foreach (var k in list)
        {
            if (_items.Add(k))
            {
                added.Add(k);
            }
        }

        Raise(added, Array.Empty<PickKey>(), operationId);
        return added.Count;
    }

    /// <summary>실제로 제거된 건수를 반환한다(없던 키는 세지 않는다).</summary>
    public int RemoveRange(IEnumerable<PickKey> keys, long operationId)
    {
        var removed = new List<PickKey>();
        foreach (var k in keys)
        {
            if (_items.Remove(k))
            {
                removed.Add(k);
            }
        }

        Raise(Array.Empty<PickKey>(), removed, operationId);
        return removed.Count;
    }

    /// <summary>
    /// 추가와 제거를 한 묶음으로 적용하고 변화를 한 번만 발행한다.
    /// 제거를 먼저 적용한다 — 같은 키가 양쪽에 있으면 결과에 남는다.
    /// </summary>
    public void Apply(IEnumerable<PickKey> add, IEnumerable<PickKey> remove, long operationId)
    {
        var toAdd = add.ToList();
        // Add keys are validated before any removal runs, so a bad key throws with nothing
        // removed.
        foreach (var k in toAdd) Validate(k);

        var added = new List<PickKey>();
        var removed = new List<PickKey>();
        // A key that is both present and in both lists is removed, then added back. It ends in the
        // set and appears in both Removed and Added.
        foreach (var k in remove)
        {
            if (_items.Remove(k))
            {
                removed.Add(k);
            }
        }

        foreach (var k in toAdd)
        {
            if (_items.Add(k))
            {
                added.Add(k);
            }
        }

        Raise(added, removed, operationId);
    }

    /// <summary>지워진 건수만 반환(<c>RemoveRange</c> 와 같은 이유 — 로그가 추정이 아니어야 한다).</summary>
    public int Clear(long operationId)
    {
        if (_items.Count == 0)
        {
            return 0;
        }

        // Snapshot before clearing so the event can list every removed key.
        var removed = _items.ToList();
        _items.Clear();
        Raise(Array.Empty<PickKey>(), removed, operationId);
        return removed.Count;
    }

    private static void Validate(PickKey k)
    {
        if (string.IsNullOrWhiteSpace(k.Schema))
        {
            throw new ArgumentException($"스키마가 빈 오브젝트는 고를 수 없어요(ENG-3 · I-R7): {k.Name}", nameof(k));
        }

        // Names are rejected only when null or empty, while schemas are also rejected when
        // whitespace-only.
        if (string.IsNullOrEmpty(k.Name))
        {
            throw new ArgumentException("이름이 빈 오브젝트는 고를 수 없어요.", nameof(k));
        }
    }

    private void Raise(IReadOnlyList<PickKey> added, IReadOnlyList<PickKey> removed, long operationId)
    {
        if (added.Count == 0 && removed.Count == 0)
        {
            return; // 무변경 명령(중복 추가·없는 키 제거)은 이벤트도 침묵한다.
        }

        Changed?.Invoke(this, new PickedSetChange(added, removed, operationId));
    }
}
