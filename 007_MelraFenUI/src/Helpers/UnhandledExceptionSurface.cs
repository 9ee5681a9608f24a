namespace MelraFen.UI.Helpers;

/// <summary>
/// 잡히지 않은 예외 UI 표면화.
/// Helper 책임: 예외 unwrap / 타입+메시지 표시 문자열 합성 / 사용자 취소 시그널 판별.
/// (스크럽은 미포함 — 호출부가 맡는다.)
/// </summary>
public static class UnhandledExceptionSurface
{
    /// <summary>사용자 취소로 발생한 의도 신호인지 판별</summary>
    public static bool IsSilentCancellation(Exception? ex) => ex switch
    {
        null => false,
        OperationCanceledException => true,
        AggregateException ag when ag.InnerExceptions.Count > 0 =>
            ag.InnerExceptions.All(IsSilentCancellation),
        _ => false
    };

    /// <summary>
    /// 리플렉션 호출을 거친 예외는 TargetInvocationException에 감싸져
    /// 도달할 수 있다 → 그 InnerException으로 언랩한다.
    /// AggregateException은 InnerExceptions.Count == 1일 때만 언랩한다 — 여러 개면 조기 언랩으로
    /// 다른 예외가 가려지지 않게 래퍼(Describe → GetType().Name = "AggregateException")를 그대로 둔다.
    /// </summary>
    public static Exception? Unwrap(Exception? ex)
    {
        // The loop peels nested wrappers in any order. Example: TargetInvocationException around
        // an AggregateException with one inner InvalidOperationException ends on the
        // InvalidOperationException.
        while (true)
        {
            if (ex is AggregateException { InnerExceptions.Count: 1 } ag) { ex = ag.InnerExceptions[0]; continue; }
            // A TargetInvocationException with no InnerException is kept as the result.
            if (ex is System.Reflection.TargetInvocationException ti && ti.InnerException is { } inner) { ex = inner; continue; }
            break;
        }
        return ex;
    }

    /// <summary>null → "원인 미상" / 메시지 없음 → "(메시지 없음)" / 일반 → "타입명: 메시지"</summary>
    public static string Describe(Exception? ex)
    {
        var unwrapped = Unwrap(ex);
        // This branch is reached only when the input itself was null.
        if (unwrapped is null) return "예기치 못한 오류가 발생했지만 예외 정보를 얻지 못했어요 (원인 미상).";
        var message = string.IsNullOrWhiteSpace(unwrapped.Message) ? "(메시지 없음)" : unwrapped.Message;
        // GetType().Name has no namespace, e.g. "InvalidOperationException: Sequence contains no
        // elements".
        return unwrapped.GetType().Name + ": " + message;
    }

    /// <summary>Describe(타입+원본 메시지) → OracleErrorHelper 쉬운 말 해석까지(도우미가 모르면 원문 폴백)</summary>
    public static string DescribeForUser(Exception? ex) => Helpers.OracleErrorHelper.GetFriendlyDetail(Describe(ex));
}
