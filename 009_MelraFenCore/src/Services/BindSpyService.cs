/*
 * Reads captured bind values from V$SQL_BIND_CAPTURE, either for one SQL_ID or for SQL_IDs found
 * by a case-insensitive substring search over V$SQL text. Both inputs are checked with regexes and
 * sent as bind parameters. The search path calls GetBindCapturesAsync once per found id, in
 * sequence on the same session, and joins the results. Query failures surface through
 * QueryFailureGuard.RequireTable.
 */
using System.Data;
using System.Text.RegularExpressions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

/// <summary>
/// V$SQL_BIND_CAPTURE를 조회하여 바인드 변수 캡처 값을 반환합니다.
/// </summary>
public class BindSpyService : IBindSpyService
{
    /// <summary>검색어에 허용되지 않은 문자가 포함되지 않도록 검증합니다.</summary>
    private static void ValidateSearchTerm(string term)
    {
        // The allowed set includes % and _, which act as LIKE wildcards, so "A%B" matches any text
        // with A followed later by B.
        if (string.IsNullOrWhiteSpace(term))
            throw new ArgumentException("검색어가 비어 있습니다.");
        // LIKE 패턴 매칭에 사용되는 검색어는 파라미터 바인딩으로 전달되며, 여기서는 길이와 허용 문자만 확인합니다.
        if (!Regex.IsMatch(term, @"^[A-Za-z0-9_$#%\-\. ]{1,1000}$"))
            throw new ArgumentException($"유효하지 않은 검색어: {term}");
    }

    /// <summary>SQL_ID로 캡처된 바인드 변수 목록을 반환합니다.</summary>
    public async Task<IReadOnlyList<BindCapture>> GetBindCapturesAsync(string sqlId, IOracleSession session, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sqlId))
            throw new ArgumentException("SQL_ID를 입력하세요.");
        // The trimmed id must be 1 to 30 ASCII letters or digits. The error message shows the
        // untrimmed input.
        if (!Regex.IsMatch(sqlId.Trim(), @"^[a-zA-Z0-9]{1,30}$"))
            throw new ArgumentException($"유효하지 않은 SQL_ID: {sqlId}");

        var safe = sqlId.Trim().ToUpperInvariant();
        const string sql =
            @"SELECT SQL_ID, CHILD_NUMBER, POSITION, NAME, DATATYPE_STRING,        VALUE_STRING, LAST_CAPTURED FROM V$SQL_BIND_CAPTURE WHERE SQL_ID = :sqlId ORDER BY CHILD_NUMBER, POSITION";

        // The dictionary key "sqlId" supplies the :sqlId placeholder.
        var result = await session.ExecuteAsync(sql, new Dictionary<string, object?> { ["sqlId"] = safe }, ct);
        var data = QueryFailureGuard.RequireTable(result, "V$SQL_BIND_CAPTURE 바인드 캡처(SQL_ID=" + safe + ")");
        // Rows keep the query order, by child number and then position. LAST_CAPTURED becomes null
        // unless the cell holds a DateTime, and DBNull text cells become "".
        return data.Rows.Cast<DataRow>().Select(row => new BindCapture(
            SqlId: row["SQL_ID"]?.ToString() ?? "",
            ChildNumber: Convert.ToInt32(row["CHILD_NUMBER"] ?? 0),
            Position: Convert.ToInt32(row["POSITION"] ?? 0),
            BindName: row["NAME"]?.ToString(),
            Datatype: row["DATATYPE_STRING"]?.ToString(),
            LastCapturedValue: row["VALUE_STRING"]?.ToString(),
            LastCaptured: row["LAST_CAPTURED"] is DateTime dt ? (DateTime?)dt : null
        )).ToList().AsReadOnly();
    }

    /// <summary>SQL 텍스트의 일부로 캡처를 검색합니다.</summary>
    public async Task<IReadOnlyList<BindCapture>> SearchBySqlTextAsync(string partialSql, IOracleSession session, CancellationToken ct = default)
    {
        // Blank input returns an empty list without querying, whereas ValidateSearchTerm would
        // throw on it.
        if (string.IsNullOrWhiteSpace(partialSql)) return Array.Empty<BindCapture>();

        // 검색어 유효성 확인 후 LIKE 패턴 생성
        ValidateSearchTerm(partialSql.Trim());
        // For example, " sel " becomes "%SEL%", which is compared against UPPER(SQL_TEXT).
        var pattern = $"%{partialSql.Trim().ToUpperInvariant()}%";
        // ROWNUM filters before DISTINCT, so at most 20 ids come back, possibly fewer after
        // duplicates are removed.
        const string findSql =
            "SELECT DISTINCT SQL_ID FROM V$SQL WHERE UPPER(SQL_TEXT) LIKE :pattern AND ROWNUM <= 20";
        var result = await session.ExecuteAsync(findSql, new Dictionary<string, object?> { ["pattern"] = pattern }, ct);
        var sqlIds = QueryFailureGuard.RequireTable(result, "V$SQL SQL_ID 검색");
        if (sqlIds.Rows.Count == 0) return Array.Empty<BindCapture>();

        var allCaptures = new List<BindCapture>();
        foreach (System.Data.DataRow row in sqlIds.Rows)
        {
            var id = row["SQL_ID"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(id)) continue;
            // Each id is validated again and queried on its own. A failure throws and discards the
            // captures gathered so far.
            var captures = await GetBindCapturesAsync(id, session, ct);
            allCaptures.AddRange(captures);
        }
        return allCaptures.AsReadOnly();
    }
}
