/*
 * Carries the result of one SQL run and converts it into typed outcomes. QueryResult is a mutable
 * record of success, error, data table, affected rows and timing, and its Rows getter refuses to
 * hand out rows from a failed or tableless result. The QueryResultBridge extension methods check
 * IsSuccess first. On failure they build a DbFailure through an error classifier; otherwise they
 * wrap the table or the row count.
 */
using System.Data;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Models;

public class QueryResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public int? ErrorCode { get; set; }
    public DataTable? Data { get; set; }
    public int AffectedRows { get; set; }
    public long ElapsedMs { get; set; }
    public string Sql { get; set; } = string.Empty;
    public QueryResultType ResultType { get; set; }

    /// <summary>
    /// 결과 표의 행. 실패했거나 표가 없으면 빈 목록이 아니라 예외예요
    /// (<see cref="Connection.QueryFailureGuard.RequireTable"/>) — 실패를 0건으로 읽지 않도록.
    /// </summary>
    public DataRowCollection Rows => Connection.QueryFailureGuard.RequireTable(this, "결과 행").Rows;
}

public static class QueryResultBridge
{
    // 성공했지만 결과 표가 없는 경우에 쓰는 메시지.
    public const string SuccessWithoutTableMessage =
        "조회는 성공했는데 결과 표가 없어요. DML/DDL 결과를 표로 읽으려 했거나, 표를 채우는 경로가 빠졌어요.";

    // 드라이버가 오류 메시지를 비워 둔 경우.
    public const string MissingMessageText = "드라이버가 오류 메시지를 주지 않았어요.";

    public static DbFailure ToFailure(this QueryResult result, IDbErrorClassifier classifier)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(classifier);

        // ToFailure only applies to failures and throws on success, which is why the other bridge
        // methods call it only after checking IsSuccess.
        if (result.IsSuccess)
        {
            throw new InvalidOperationException(
                "성공한 결과에는 실패 사유가 없어요. 먼저 QueryResult.IsSuccess 를 확인하세요.");
        }

        // An empty or whitespace driver message is replaced, so the failure always carries
        // readable text.
        var message = string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? MissingMessageText
            : result.ErrorMessage!;

        return new DbFailure(
            Normalize(classifier.Classify(result.ErrorCode)),
            result.ErrorCode,
            message);
    }

    public static QueryOutcome ToOutcome(this QueryResult result, IDbErrorClassifier classifier)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(classifier);

        if (!result.IsSuccess)
        {
            return QueryOutcome.Failed(result.ToFailure(classifier));
        }

        return QueryOutcome.Ok();
    }

    public static QueryOutcome<DataTable> ToTableOutcome(this QueryResult result, IDbErrorClassifier classifier)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(classifier);

        if (!result.IsSuccess)
        {
            return QueryOutcome<DataTable>.Failed(result.ToFailure(classifier));
        }

        var table = result.Data;
        // Success with null Data becomes Unknown rather than Ok or Failed, so callers can tell it
        // apart from an empty table.
        return table is null
            ? QueryOutcome<DataTable>.Unknown(SuccessWithoutTableMessage)
            : QueryOutcome<DataTable>.Ok(table);
    }

    public static QueryOutcome<int> ToRowCountOutcome(this QueryResult result, IDbErrorClassifier classifier)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(classifier);

        if (!result.IsSuccess)
        {
            return QueryOutcome<int>.Failed(result.ToFailure(classifier));
        }

        return QueryOutcome<int>.Ok(result.AffectedRows);
    }

    /// <summary>
    /// Any kind other than Transient, Fatal or Unknown, such as None, becomes Unknown, so a failure
    /// never carries a non-failure kind from the classifier.
    /// </summary>
    private static DbFailureKind Normalize(DbFailureKind kind) =>
        kind is DbFailureKind.Transient or DbFailureKind.Fatal or DbFailureKind.Unknown
            ? kind
            : DbFailureKind.Unknown; // 옛 분류기처럼 None을 돌려준 경우는 Unknown으로 접는다.
}
