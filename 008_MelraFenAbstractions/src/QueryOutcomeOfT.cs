using System.Diagnostics.CodeAnalysis;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Abstractions;

/// <summary>
/// 값이 있는 조회의 결과. 성공이면 null 이 아닌 값을 담고, 아니면 실패 사유를 담는다.
/// </summary>
/// <remarks>
/// 판별은 예외 모양이 아니라 <see cref="DbFailureKind"/> 로 한다.
/// </remarks>
public readonly struct QueryOutcome<T>
{
    /// <summary>
    /// As with QueryOutcome, default leaves _isOk false, so an unfilled result is read as a failure
    /// and never as a success holding a null value.
    /// </summary>
    private readonly bool _isOk;
    private readonly T? _value;
    private readonly DbFailure? _failure;
    private readonly DbFeature _missingFeature;

    private QueryOutcome(bool isOk, T? value, DbFailure? failure, DbFeature missingFeature)
    {
        _isOk = isOk;
        _value = value;
        _failure = failure;
        _missingFeature = missingFeature;
    }

    // ─── 들여다보기 ───────────────────────────────────────────

    /// <summary>성공했으면 <c>true</c>. 이 확인 없이 <see cref="Value"/> 를 꺼내면 예외가 난다.</summary>
    public bool IsSuccess => _isOk;

    /// <summary>
    /// 실패의 종류. 성공이면 <see cref="DbFailureKind.None"/>.
    /// </summary>
    public DbFailureKind Kind => _isOk ? DbFailureKind.None : (_failure ?? QueryOutcome.Uninitialized).Kind;

    /// <summary>
    /// 이 실패의 원인이 된 기능. 모를 때는 <see cref="DbFeature.None"/>.
    /// </summary>
    public DbFeature MissingFeature => _missingFeature;

    /// <summary>
    /// 성공값. 성공하지 않은 결과에서 꺼내면 null 대신 예외 — 권한 없음을 빈 값으로 착각 못 하게 해요.
    /// </summary>
    public T Value
        => _isOk && _value is not null
            ? _value
            : throw new InvalidOperationException(
                $"성공하지 않은 결과에서 값을 꺼낼 수 없어요 (사유: {Kind}). "
                + "먼저 IsSuccess 또는 TryGetValue 로 확인하세요. 원문: "
                + (_failure ?? QueryOutcome.Uninitialized).Message);

    /// <summary>
    /// 값을 들여다본다. 확인 없이 꺼내도 된다.
    /// </summary>
    public bool TryGetValue([MaybeNullWhen(false)] out T value)
    {
        // Ok refuses null, so a success always carries a value. The null check also keeps the
        // MaybeNullWhen(false) contract on the out value.
        if (_isOk && _value is not null)
        {
            value = _value;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>실패 사유. 성공한 결과에서 꺼내면 예외가 난다.</summary>
    public DbFailure Failure => _isOk
        ? throw new InvalidOperationException(
            "성공한 결과에는 실패 사유가 없어요. 먼저 IsSuccess 또는 TryGetFailure 로 확인하세요.")
        : _failure ?? QueryOutcome.Uninitialized;

    /// <summary>실패 사유를 들여다본다. 확인 없이 꺼내도 된다.</summary>
    public bool TryGetFailure([NotNullWhen(true)] out DbFailure? failure)
    {
        if (_isOk)
        {
            failure = null;
            return false;
        }
        failure = _failure ?? QueryOutcome.Uninitialized;
        return true;
    }

    // ─── 만들기 ───────────────────────────────────────────────

    /// <summary>성공. <paramref name="value"/> 는 null 이면 안 돼요 — null 은 값 없음이나 실패의 기호예요.</summary>
    public static QueryOutcome<T> Ok(T value)
    {
        // Null would be indistinguishable from a missing value. For a nullable value type such as
        // int?, a null argument is rejected as well. For other value types the check is always
        // false.
        if (value is null)
        {
            throw new ArgumentNullException(
                nameof(value),
                "성공한 결과에 null 을 담을 수 없어요. 값이 없으면 성공이 아니에요 — "
                    + "QueryOutcome<T>.Unknown(...) 이나 실패 사유를 쓰세요.");
        }
        return new(isOk: true, value, failure: null, DbFeature.None);
    }

    /// <summary>
    /// 볼 수 없음.
    /// </summary>
    /// <param name="objectName">대상의 이름. 안내문에 그대로 실린다.</param>
    /// <param name="errorCode">DB 가 알려준 오류 번호. 모르면 null.</param>
    /// <param name="message">안내문. 모르면 null.</param>
    public static QueryOutcome<T> NotPermitted(string objectName, int? errorCode = null, string? message = null)
        => new(isOk: false, value: default, QueryOutcome.MakeNotPermitted(objectName, errorCode, message), DbFeature.None);

    /// <summary>이 DB 제품에 없는 기능.</summary>
    public static QueryOutcome<T> NotSupported(DbFeature feature, string? message = null)
        => new(isOk: false, value: default, QueryOutcome.MakeNotSupported(feature, message), feature);

    /// <summary>
    /// 구현체가 해석한 실패.
    /// </summary>
    public static QueryOutcome<T> Failed(DbFailure failure) => Failed(failure, DbFeature.None);

    /// <summary>
    /// 구현체가 해석한 실패. 원인 기능을 모르면 <see cref="DbFeature.None"/>.
    /// </summary>
    public static QueryOutcome<T> Failed(DbFailure failure, DbFeature missingFeature)
    {
        // This is the same guard as the non-generic Failed. Its hint names the generic Ok so the
        // error message points to the right factory.
        QueryOutcome.Guard(failure, okHint: "QueryOutcome<T>.Ok(값)");
        return new(isOk: false, value: default, failure, missingFeature);
    }

    /// <summary>분류하지 못한 실패.</summary>
    /// <param name="objectName">대상의 이름. 모르면 null.</param>
    public static QueryOutcome<T> Unknown(string message, int? errorCode = null, string? objectName = null)
        => new(isOk: false, value: default, new DbFailure(DbFailureKind.Unknown, errorCode, message, objectName), DbFeature.None);

    /// <summary>
    /// 값을 버리고 성공 여부와 실패 사유만 넘긴다.
    /// </summary>
    public QueryOutcome Discard()
    {
        if (!_isOk)
        {
            // The missing feature is carried across, so a NotSupported result stays identifiable
            // after the value is dropped. A default struct becomes a failed outcome built from
            // Uninitialized.
            return QueryOutcome.Failed(_failure ?? QueryOutcome.Uninitialized, _missingFeature);
        }
        return QueryOutcome.Ok();
    }

    /// <summary>
    /// Only the type name is printed on success, never the value itself.
    /// </summary>
    public override string ToString()
        => _isOk ? $"Ok({typeof(T).Name})" : $"{Kind}: {(_failure ?? QueryOutcome.Uninitialized).Message}";
}
