using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Report;

/// <summary>
/// 스펙 보고서의 <b>한 절</b> — 값이 있든, 없다는 근거와 함께 없든, 손대지 못했다는
/// 이유와 함께 없든 *셋 중 하나*다. 그리고 그것이 표시 앞에서 쓰이는 첫 <b>값</b>이다.
///
/// 왜 그냥 빈 목록이 아닌가: 빈 목록은
/// "결과가 0건이다"와 "그 일감을 할 수 없었다"를 구별하지 않는다 — 후자는 비슷한 계정에서 줄을
/// 지우게 하는 결점이다. 여기서는 비우지 않는다.
///
/// <see cref="CanSayNone"/>는 **채집이 끝까지 돌고 자료가 없었을 때만** true다. 채집기가 확인하지
/// 못한 신호를 "NONE"으로 드러내면 거짓말이 된다.
/// </summary>
public readonly struct SpecSection<T>
{
    /// <summary>
    /// This is null only in a default-constructed value. Values turns that into an empty list, and
    /// State then reads Unknown.
    /// </summary>
    private readonly IReadOnlyList<T>? _items;

    private SpecSection(SpecSectionState state, IReadOnlyList<T>? items, string? reason, string? sourceLabel)
    {
        State = state;
        _items = items;
        Reason = reason;
        SourceLabel = sourceLabel;
    }

    /// <summary>이 절이 지금 무엇인가 — 채집이 어떻게 끝났는지가 그대로 담긴다.</summary>
    public SpecSectionState State { get; }

    /// <summary>없는 이유를 **사용자의 말로**. <see cref="SpecSectionState.Ok"/>·
    /// <see cref="SpecSectionState.Empty"/>에서는 비어 있다 — 둘은 이유가 없는 상태다.</summary>
    public string? Reason { get; }

    /// <summary>채집기 — 어느 진단에서 온 자료인가. <see cref="ProvenanceCell"/>의 원천이다.
    /// <see cref="SpecSectionState.Ok"/>·<see cref="SpecSectionState.Empty"/> 둘 다에서 있다.
    /// <see cref="NotCollected"/>·<see cref="NotImplemented"/>로 만든 절에서는 null이다.</summary>
    public string? SourceLabel { get; }

    /// <summary>값. <see cref="SpecSectionState.Ok"/>가 아니면 비어 있다 — 없는 절에서 값을
    /// 찾으려 하면 순회가 0건이 된다. null이 아니다.</summary>
    public IReadOnlyList<T> Values => _items ?? [];

    /// <summary>이 절에 "없다"고 적어도 *이 채집기가 다 본 것*인가.</summary>
    public bool CanSayNone => State == SpecSectionState.Empty;

    /// <summary>채집기가 자료를 드러냈다.</summary>
    public static SpecSection<T> Ok(IReadOnlyList<T> items, string sourceLabel)
    {
        // A null list is a caller error and throws, while an empty list is a valid result.
        ArgumentNullException.ThrowIfNull(items);
        // An empty list never becomes an Ok section. It is reported as Empty instead, so Ok always
        // holds at least one item and a zero-result collection can still claim NONE.
        return items.Count == 0 ? Empty(sourceLabel) : new SpecSection<T>(SpecSectionState.Ok, items, null, sourceLabel);
    }

    /// <summary>채집기가 끝까지 탔고 실제로 자료가 없다 — "NONE" 주장의 작법.</summary>
    public static SpecSection<T> Empty(string sourceLabel) =>
        new(SpecSectionState.Empty, [], reason: null, sourceLabel);

    /// <summary><b>아직 모른다</b> — 이유는 사용자의 말로. 다른 두 상태와 **섞지 않는다**.</summary>
    public static SpecSection<T> NotCollected(string why) => new(SpecSectionState.NotCollected, [], why, null);

    /// <summary>쓰는 도구가 아직 이 기능을 세우지 않았다.</summary>
    public static SpecSection<T> NotImplemented(string why) => new(SpecSectionState.NotImplemented, [], why, null);

    /// <summary>진단 결과를 절로 옮긴다 — **이유가 받침한다**. 버려지는 비성공은
    /// <see cref="DbFailure.Message"/>를 이유로 보존한다.</summary>
    public static SpecSection<T> From(
        QueryOutcome<IReadOnlyList<T>> outcome, string sourceLabel)
    {
        if (outcome.TryGetValue(out var items))
            return Ok(items, sourceLabel);

        // 비성공이면 실패 사유가 있다. 여기서 다시 null-forgiving을 쓰면
        // 나중에 실패가 조용히 지워지는 경로를 만든다.
        outcome.TryGetFailure(out var failure);
        // A non-success outcome without a failure still gets a user-facing reason, so Reason is
        // never null for a section built by From unless it succeeded.
        var why = failure?.Message ?? "사유를 알 수 없어요.";
        // Unlike NotCollected and NotImplemented, a failed outcome keeps its source label, so the
        // provenance still names the diagnostic that was tried.
        return new SpecSection<T>(
            ToState(outcome.Kind), Array.Empty<T>(), why, sourceLabel);
    }

    /// <summary>실패 종류 → 스펙 절 상태. "권한이 막혀 모른다"와 "지원되지 않는다"와
    /// "실패했다"가 다른 말이라는 사례 3의 교훈대로 옮긴다. 그 밖의 종류는 <see cref="SpecSectionState.Unknown"/>이다.</summary>
    public static SpecSectionState ToState(DbFailureKind kind) => kind switch
    {
        DbFailureKind.Timeout => SpecSectionState.Unknown,
        DbFailureKind.NotPermitted => SpecSectionState.NotPermitted,
        DbFailureKind.NotSupported => SpecSectionState.NotSupported,
        DbFailureKind.SqlError => SpecSectionState.Failed,
        DbFailureKind.Canceled => SpecSectionState.Unknown,
        _ => SpecSectionState.Unknown
    };
}
