namespace MelraFen.Core.Services;

using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

/// <summary>
/// IStatManagerService 의 Oracle 구현 — ALL_TAB_STATISTICS 조회와 DBMS_STATS 호출.
/// 프로시저는 CALL 문으로 부르고 소유자·테이블명은 바인드로 넘긴다.
/// </summary>
public class StatManagerService : IStatManagerService
{
    private const string StatColumns =
        "SELECT TABLE_NAME, NUM_ROWS, BLOCKS, AVG_ROW_LEN, LAST_ANALYZED, STATTYPE_LOCKED " +
        "FROM ALL_TAB_STATISTICS ";

    public async Task<TableStatInfo> GetTableStatsAsync(
        string owner, string tableName, IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(tableName);

        // OBJECT_TYPE 'TABLE' keeps partition and subpartition rows out, so one table gives one row.
        var sql = StatColumns +
                  "WHERE OWNER = :owner AND TABLE_NAME = :tableName AND OBJECT_TYPE = 'TABLE'";
        var table = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(sql,
                new Dictionary<string, object> { ["owner"] = owner.ToUpperInvariant(), ["tableName"] = tableName.ToUpper() }, ct),
            $"{owner}.{tableName} 통계(ALL_TAB_STATISTICS)");

        // No row means the table does not exist or is not visible to this user; that is not the
        // same as a table whose statistics were never gathered.
        if (table.Rows.Count == 0)
            throw new InvalidOperationException($"{owner}.{tableName} 테이블을 찾을 수 없습니다 (없거나 조회 권한이 없습니다).");
        return ToStat(table.Rows[0]);
    }

    public async Task GatherTableStatsAsync(
        string owner, string tableName, IOracleSession session, CancellationToken ct = default)
        => await CallAsync("DBMS_STATS.GATHER_TABLE_STATS", owner, tableName, session, "통계 수집", ct);

    public async Task LockTableStatsAsync(
        string owner, string tableName, IOracleSession session, CancellationToken ct = default)
        => await CallAsync("DBMS_STATS.LOCK_TABLE_STATS", owner, tableName, session, "통계 잠금", ct);

    public async Task UnlockTableStatsAsync(
        string owner, string tableName, IOracleSession session, CancellationToken ct = default)
        => await CallAsync("DBMS_STATS.UNLOCK_TABLE_STATS", owner, tableName, session, "통계 잠금 해제", ct);

    public async Task<IReadOnlyList<TableStatInfo>> GetSchemaSummaryAsync(
        string owner, IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);

        // Tables never analysed are listed too, with empty figures, so the summary shows what still
        // needs gathering.
        var sql = StatColumns +
                  "WHERE OWNER = :owner AND OBJECT_TYPE = 'TABLE' ORDER BY TABLE_NAME";
        var table = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(sql, new Dictionary<string, object> { ["owner"] = owner.ToUpperInvariant() }, ct),
            $"{owner} 스키마 통계 현황(ALL_TAB_STATISTICS)");
        return table.Rows.Cast<DataRow>().Select(ToStat).ToList().AsReadOnly();
    }

    /// <summary>
    /// The first two positional parameters of these DBMS_STATS procedures are ownname and tabname.
    /// A failed call throws, so the caller's status line shows the database message.
    /// </summary>
    private static async Task CallAsync(string procedure, string owner, string tableName,
        IOracleSession session, string what, CancellationToken ct)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(tableName);
        var result = await session.ExecuteAsync($"CALL {procedure}(:owner, :tableName)",
            new Dictionary<string, object> { ["owner"] = owner.ToUpperInvariant(), ["tableName"] = tableName.ToUpper() }, ct);
        if (!result.IsSuccess)
            throw new InvalidOperationException($"{owner}.{tableName} {what} 실패: {result.ErrorMessage ?? procedure + " 실행 실패"}");
    }

    private static TableStatInfo ToStat(DataRow r) => new(
        r["TABLE_NAME"]?.ToString() ?? "",
        ReadNullableLong(r, "NUM_ROWS"),
        ReadNullableLong(r, "BLOCKS"),
        ReadNullableLong(r, "AVG_ROW_LEN"),
        r["LAST_ANALYZED"] is DateTime d ? d : null,
        // STATTYPE_LOCKED is NULL when unlocked and ALL, DATA or CACHE when some part is locked.
        r["STATTYPE_LOCKED"] is not DBNull && !string.IsNullOrWhiteSpace(r["STATTYPE_LOCKED"]?.ToString()));

    /// <summary>
    /// NUM_ROWS, BLOCKS and AVG_ROW_LEN stay NULL until statistics are gathered, so they map to
    /// null rather than zero.
    /// </summary>
    private static long? ReadNullableLong(DataRow row, string column)
    {
        object? value = row[column];
        if (value is null || value == DBNull.Value) return null;
        return Convert.ToInt64(value);
    }
}
