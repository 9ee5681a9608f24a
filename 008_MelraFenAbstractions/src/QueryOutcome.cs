using System.Diagnostics.CodeAnalysis;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Abstractions;

/// <summary>
/// 값이 없는 조회의 결과. 성공했나 — 값을 담지 않는다.
/// </summary>
/// <remarks>
/// 실패를 예외로 내보내지 않고 성공·지원 안 됨·볼 수 없음·실패를 결과 안에 담아 돌려준다.
/// </remarks>
public readonly struct QueryOutcome
{
    /// <summary>
    /// In default(QueryOutcome), _isOk is false and _failure is null, so a never-filled outcome
    /// reads as a failure and never as success. Every accessor substitutes Uninitialized for the
    /// null slot.
    /// </summary>
    private readonly bool _isOk;
    private readonly DbFailure? _failure;
    /// <summary>
    /// Only the NotSupported factory and the two-argument Failed set this. All other factories
    /// leave it as DbFeature.None.
    /// </summary>
    private readonly DbFeature _missingFeature;

    private QueryOutcome(bool isOk, DbFailure? failure, DbFeature missingFeature)
    {
        _isOk = isOk;
        _failure = failure;
        _missingFeature = missingFeature;
    }

    // ─── 들여다보기 ───────────────────────────────────────────

    /// <summary>성공했으면 <c>true</c>. 이 확인 없이 <see cref="Failure"/> 를 꺼내면 예외가 난다.</summary>
    public bool IsSuccess => _isOk;

    /// <summary>
    /// 실패의 종류. 성공이면 <see cref="DbFailureKind.None"/>.
    /// </summary>
    public DbFailureKind Kind => _isOk ? DbFailureKind.None : (_failure ?? Uninitialized).Kind;

    /// <summary>
    /// 이 실패의 원인이 된 기능. 모를 때는 <see cref="DbFeature.None"/>.
    /// </summary>
    public DbFeature MissingFeature => _missingFeature;

    /// <summary>
    /// 실패 사유. 성공한 결과에서 꺼내면 예외가 난다.
    /// </summary>
    public DbFailure Failure => _isOk
        ? throw new InvalidOperationException(
            "성공한 결과에는 실패 사유가 없어요. 먼저 IsSuccess 또는 TryGetFailure 로 확인하세요.")
        : _failure ?? Uninitialized;

    /// <summary>실패 사유를 들여다본다. 확인 없이 꺼내도 된다.</summary>
    public bool TryGetFailure([NotNullWhen(true)] out DbFailure? failure)
    {
        if (_isOk)
        {
            failure = null;
            return false;
        }
        // The true path never returns null, even on a default struct, which keeps the
        // NotNullWhen(true) promise.
        failure = _failure ?? Uninitialized;
        return true;
    }

    // ─── 만들기 ───────────────────────────────────────────────

    /// <summary>성공.</summary>
    public static QueryOutcome Ok() => new(isOk: true, failure: null, DbFeature.None);

    /// <summary>
    /// 볼 수 없음.
    /// </summary>
    /// <param name="objectName">대상의 이름. 안내문에 그대로 실린다.</param>
    /// <param name="errorCode">DB 가 알려준 오류 번호. 모르면 null.</param>
    /// <param name="message">안내문. 모르면 null.</param>
    public static QueryOutcome NotPermitted(string objectName, int? errorCode = null, string? message = null)
        => new(isOk: false, failure: MakeNotPermitted(objectName, errorCode, message), DbFeature.None);

    /// <summary>이 DB 제품에 없는 기능.</summary>
    public static QueryOutcome NotSupported(DbFeature feature, string? message = null)
        => new(isOk: false, failure: MakeNotSupported(feature, message), feature);

    /// <summary>
    /// 구현체가 해석한 실패.
    /// </summary>
    public static QueryOutcome Failed(DbFailure failure) => Failed(failure, DbFeature.None);

    /// <summary>
    /// 구현체가 해석한 실패. 원인 기능을 모르면 <see cref="DbFeature.None"/>.
    /// </summary>
    public static QueryOutcome Failed(DbFailure failure, DbFeature missingFeature)
    {
        // A failure whose Kind is None is refused. Otherwise IsSuccess would be false while Kind
        // reported None.
        Guard(failure, okHint: "QueryOutcome.Ok()");
        return new(isOk: false, failure, missingFeature);
    }

    /// <summary>분류하지 못한 실패.</summary>
    /// <param name="objectName">대상의 이름. 모르면 null.</param>
    public static QueryOutcome Unknown(string message, int? errorCode = null, string? objectName = null)
        => new(isOk: false, failure: new DbFailure(DbFailureKind.Unknown, errorCode, message, objectName), DbFeature.None);

    // ─── 표시 ─────────────────────────────────────────────────

    public override string ToString()
        => _isOk ? "Ok" : $"{Kind}: {(_failure ?? Uninitialized).Message}";

    // ─── 내부 ─────────────────────────────────────────────────

    /// <summary>
    /// 채워지지 않은 결과에서 빈 슬롯을 그대로 노출하지 않는 대용품.
    /// </summary>
    internal static readonly DbFailure Uninitialized = new(
        DbFailureKind.Unknown,
        default(int?),
        "결과가 설정되지 않았어요. 아직 아무 조회도 하지 않았거나, 결과를 채우는 경로가 빠졌어요.",
        null);

    /// <summary>
    /// The generic QueryOutcome&lt;T&gt; shares this, so both report the same wording. A caller's
    /// message replaces the default text entirely, but objectName is still recorded.
    /// </summary>
    internal static DbFailure MakeNotPermitted(string objectName, int? errorCode, string? message)
        => new(
            DbFailureKind.NotPermitted,
            errorCode,
            message ?? $"'{objectName}' 을(를) 볼 수 없어요. 권한이 없거나, 이 DB 에 그 객체가 없어요.",
            objectName);

    /// <summary>
    /// The feature's enum name is stored in the object-name slot. The error code is always null
    /// here.
    /// </summary>
    internal static DbFailure MakeNotSupported(DbFeature feature, string? message)
        => new(
            DbFailureKind.NotSupported,
            null,
            message ?? $"이 DB 제품에는 '{feature}' 기능이 없어요.",
            feature.ToString());

    /// <summary>None 을 실패로 넣는 것은 거부한다.</summary>
    internal static void Guard(DbFailure failure, string okHint)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (failure.Kind == DbFailureKind.None)
        {
            throw new ArgumentException(
                $"DbFailureKind.None 으로는 실패를 만들 수 없어요. 성공이면 {okHint} 을 쓰세요.",
                nameof(failure));
        }
    }
}
