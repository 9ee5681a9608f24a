/*
 * Turns failed QueryResult values into OracleQueryException through extension methods, because
 * QueryResult itself does not throw. RequireTable and RequireSuccess check IsSuccess and build a
 * headline from the caller's label and the driver's reason; Failure appends the hint and carries
 * the SQL and error code along.
 */
using System;
using System.Data;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection;

/// <summary>
/// 실패한 조회·실행을 예외로 바꾸는 규칙 — QueryResult 는 throw 하지 않으므로 호출자가 직접 판정해야 한다.
/// </summary>
public static class QueryFailureGuard
{
    public const string NotEmptyButFailedHint = "결과가 0건인 것이 아니라 조회 자체가 실패했습니다.";
    public const string NoDriverMessage = "드라이버가 오류 메시지를 주지 않았습니다.";
    public const string SuccessWithoutTableMessage = "조회는 성공했는데 결과 표를 받지 못했습니다.";

    public static DataTable RequireTable(this QueryResult result, string what)
    {
        System.ArgumentNullException.ThrowIfNull(
            result, nameof(result));
        if (!result.IsSuccess) throw Failure(result, $"{what} 조회에 실패했습니다 — {Reason(result)}");
        // A success with null Data still throws, so callers never receive a null table.
        return result.Data ?? throw Failure(result, $"{what} — {SuccessWithoutTableMessage}");
    }

    public static void RequireSuccess(this QueryResult result, string what)
    {
        System.ArgumentNullException.ThrowIfNull(
            result, nameof(result));
        if (!result.IsSuccess) throw Failure(result, $"{what} 실행에 실패했습니다 — {Reason(result)}");
    }

    private static OracleQueryException Failure(QueryResult result, string headline) =>
        new OracleQueryException(
            $"{headline} {NotEmptyButFailedHint}",
            result.Sql,
            result.ErrorCode);

    /// <summary>
    /// A null, empty or whitespace-only driver message falls back to NoDriverMessage.
    /// </summary>
    private static string Reason(QueryResult result) =>
        string.IsNullOrWhiteSpace(result.ErrorMessage) ? NoDriverMessage : result.ErrorMessage!;
}
