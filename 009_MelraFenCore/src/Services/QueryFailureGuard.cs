using System;
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

/// <summary>
/// <see cref="QueryResult"/> 에서 데이터 표를 꺼낼 때 쓰는 통일 규약이에요.
///
/// <para><b>결과가 없는 것</b>과 <b>조회가 실패한 것</b>은 천지 차이라서, 둘을 같은 모양(null + IsSuccess=false)으로 돌려주다 보니 호출부가 일일이
/// <c>result.IsSuccess</c> 를 떠올려야 했어요. 떠올리지 못한 곳은 실패를 "조건에 맞는 행 없음" 으로 잘못 그렸어요. 이 헬퍼는 그 검사를 깜빡할 수 없게 하려는 것이에요.</para>
///
/// <para><b>쓰는 법</b> — 조회 실패를 일반 예외로 넘기려면:
/// <code>
/// DataTable data = result.RequireTable("전체 테이블 수 조회");
/// </code>
/// 결과 표는 필요 없고 성공만 확인하면 되는 호출은:
/// <code>
/// result.RequireSuccess("인덱스 상태 조회");
/// </code>
/// </para>
/// </summary>
public static class QueryFailureGuard
{
    /// <summary>"결과가 0건인 것이 아니다" 를 강조. 호출부 메시지에 이걸 박아 두면 덜 헷갈려요.</summary>
    public const string NotEmptyButFailedHint = "결과가 0건인 것이 아니라 조회 자체가 실패했습니다.";

    /// <summary>
    /// 드라이버가 <see cref="QueryResult.ErrorMessage"/> 에 사유를 채우지 않았을 때 쓰는 대체 문구.
    /// </summary>
    public const string NoDriverMessage = "드라이버가 오류 메시지를 주지 않았습니다.";

    /// <summary>조회는 성공했지만 표를 받지 못한 경우의 문구.</summary>
    public const string SuccessWithoutTableMessage = "조회는 성공했는데 결과 표를 받지 못했습니다.";

    /// <summary>
    /// 조회가 성공했고 표도 있으면 그 <see cref="DataTable"/> 을, 아니면 <see cref="OracleQueryException"/> 을 던져요.
    /// </summary>
    /// <param name="what">어떤 조회인지 — 사용자에게 보이는 문장 앞에 붙어요. (예: "전체 테이블 수 조회")</param>
    public static DataTable RequireTable(this QueryResult result, string what)
    {
        // A null result is a caller bug and is reported as such, never as a failed query.
        ArgumentNullException.ThrowIfNull(result);

        // IsSuccess is checked before Data, so a failed query always throws, even if Data happens
        // to be set.
        if (!result.IsSuccess)
            throw Failure(result, $"{what} 조회에 실패했습니다 — {Reason(result)}");

        // Success with a null table is also an error here. Callers that get a table back can rely
        // on it being non-null.
        return result.Data ?? throw Failure(result, $"{what} — {SuccessWithoutTableMessage}");
    }

    /// <summary>
    /// 조회가 성공했는지만 확인해요. 결과 표는 쓰지 않는 호출용이에요.
    /// </summary>
    /// <param name="what">어떤 작업인지 — 사용자에게 보이는 문장 앞에 붙어요.</param>
    public static void RequireSuccess(this QueryResult result, string what)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (!result.IsSuccess)
            throw Failure(result, $"{what} 실행에 실패했습니다 — {Reason(result)}");
    }

    /// <summary>
    /// Every message ends with the "not zero rows" hint. The SQL and error code travel with the
    /// exception so the failing statement can be traced.
    /// </summary>
    private static OracleQueryException Failure(QueryResult result, string headline)
        => new($"{headline} {NotEmptyButFailedHint}", result.Sql, result.ErrorCode);

    /// <summary>
    /// A blank or whitespace-only driver message is replaced, so the text after the dash is never
    /// empty.
    /// </summary>
    private static string Reason(QueryResult result)
        => string.IsNullOrWhiteSpace(result.ErrorMessage) ? NoDriverMessage : result.ErrorMessage!;
}
