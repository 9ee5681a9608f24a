using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Services;

/// <summary>
/// 테이블 용량 예측 기능용 자동화 서비스
/// Oracle ALL_TABLES 통계 + DBA_SEGMENTS/USER_SEGMENTS 연동
/// </summary>
public class TableCapacityService
{
    // 성장률 계산: 시간을 일 단위(일 수 / 365)로 환산해 제곱/연방식에 대입합니다.
    // 예) 분기 91일 → 91/365 ≈ 0.249년. 반기 182일 → 0.499년.

    /// <summary>분기 기간(일) - 표 이름(3개월)과 일치하는 3개월.</summary>
    public const int DaysQuarter = 91;

    /// <summary>반기 기간(일)</summary>
    public const int DaysHalfYear = 182;

    /// <summary>년간 기간(일)</summary>
    public const int DaysYear = 365;

    /// <summary>3년 기간(일)</summary>
    public const int Days3Year = 1095;

    /// <summary>5년 기간(일)</summary>
    public const int Days5Year = 1825;

    /// <summary>
    /// 분석에 사용할 성장 시나리오(연간 성장률, CAGR). 단일 추정치 대신 범위로 보여줍니다.
    /// 기간별 증가율은 <c>(1 + r)^(days/365)</c> 로 환산합니다.
    /// </summary>
    private static readonly double[] GrowthScenarios = { 0.05, 0.2, 0.5, 1.0 };

    /// <summary>기간 표시 정의 — (Days, PeriodKey, ko fallback). 라벨은 L.T 런타임 조회.</summary>
    private static readonly (int Days, string Key, string Fallback)[] Periods =
    {
        (DaysQuarter,   "Win_TableCapacity_Period_Quarter",  "분기 (3개월)"),
        (DaysHalfYear,  "Win_TableCapacity_Period_HalfYear", "반기 (6개월)"),
        (DaysYear,      "Win_TableCapacity_Period_Year",     "년간 (1년)"),
        (Days3Year,     "Win_TableCapacity_Period_3Year",    "3년"),
        (Days5Year,     "Win_TableCapacity_Period_5Year",    "5년"),
    };

    /// <summary>
    /// 현재 데이터량·통계 컬럼·행 길이로 기간별 예측치를 투영합니다(Oracle 없이 산출 가능).
    /// 행 수는 BYTES를 행길이로 나누는 급조가 아니라 NUM_ROWS × 증가율로 환산 –
    /// NULL/0이면 0을 그대로 돌려 소비 측이 산출불가로 풀어낼 수 있게 합니다.
    /// </summary>
    private static System.Collections.Generic.List<CapacityProjection> BuildProjections(TableStats stats)
    {
        var projections = new System.Collections.Generic.List<CapacityProjection>();

        long currentBytes = stats.CurrentBytes;
        // With no known size, the list is empty, so none of the projections, row projections
        // included, appear.
        if (currentBytes <= 0)
            return projections;

        // The output is period-major: 5 periods × 4 scenarios = 20 entries, in the order of
        // Periods and then GrowthScenarios.
        foreach (var (days, periodKey, periodFallback) in Periods)
        {
            string periodName = L.T(periodKey, periodFallback);

            foreach (var rate in GrowthScenarios)
            {
                // Periods are measured in days over a 365-day year. Example: 91 days at 20% gives
                // 1.2^(91/365) ≈ 1.046.
                double yearsFraction = days / (double)DaysYear;
                double growthMultiplier = Math.Pow(1 + rate, yearsFraction);

                // NUM_ROWS × 증가율. 컬럼이 없거나 0이면 0(산출불가)로 투영
                long projectedRows = stats.NumRows is > 0 ? (long)(stats.NumRows.Value * growthMultiplier) : 0;
                long projectedBytes = (long)(currentBytes * growthMultiplier);

                // 위험도 분포용(예측치 대비 현재 배율) — 테이블 자체의 health가 아님
                double ratio = (double)projectedBytes / Math.Max(currentBytes, 1);

                // The ratio equals the growth multiplier apart from rounding, so the colour
                // depends only on rate and period. Example: 100% growth over 5 years gives 2^5 =
                // 32, which is Red. 5% over one quarter gives about 1.012, which is Green.
                string riskColor = ratio switch
                {
                    < 1.1 => "Green",
                    < 2.0 => "YellowGreen",
                    < 5.0 => "Orange",
                    < 10.0 => "OrangeRed",
                    _ => "Red"
                };

                projections.Add(new CapacityProjection(
                    PeriodName: periodName,
                    Days: days,
                    AnnualGrowthRate: rate,
                    ProjectedRows: projectedRows,
                    ProjectedBytes: projectedBytes,
                    FormattedSize: FormatBytes(projectedBytes),
                    RiskColor: riskColor
                ));
            }
        }

        return projections;
    }

    /// <summary>Oracle 에서 통계·세그먼트를 모아 <see cref="CapacityReport"/>를 만듭니다.</summary>
    public async Task<CapacityReport?> AnalyzeAsync(IOracleSession session, string owner, string tableName, CancellationToken ct = default)
    {
        TableStats? stats = await FetchStatsAsync(session, owner, tableName, ct);
        if (stats == null)
            return null;

        var projections = BuildProjections(stats);
        return new CapacityReport(stats, projections);
    }

    private static async Task<TableStats?> FetchStatsAsync(IOracleSession session, string owner, string tableName, CancellationToken ct)
    {
        // The catalog stores unquoted names in upper case. A mixed-case quoted identifier will not
        // match after this conversion and will fail with "not found".
        string ownerU = owner.ToUpperInvariant();
        string tableU = tableName.ToUpperInvariant();

        // 1. 테이블 통계 기본정보 (USER_/DBA_ 무관, ALL_TABLES + 통계 컬럼)
        var tableResult = await session.ExecuteAsync(@"
SELECT t.TABLE_NAME,
       t.OWNER,
       t.NUM_ROWS       AS NUM_ROWS,
       t.AVG_ROW_LEN    AS AVG_ROW_LEN,
       t.BLOCKS         AS BLOCKS,
       t.LAST_ANALYZED
FROM   ALL_TABLES t
WHERE  t.TABLE_NAME = :tableName
AND    t.OWNER      = :owner
AND    ROWNUM       = 1",
            new System.Collections.Generic.Dictionary<string, object?>
            {
                ["tableName"] = tableU,
                ["owner"] = ownerU
            }, ct);

        if (!tableResult.IsSuccess) throw new InvalidOperationException(tableResult.ErrorMessage ?? "통계 조회 쿼리 실패");
        // A table that is missing or not visible throws instead of returning null. In practice
        // AnalyzeAsync only returns null if this method returns null.
        if (tableResult.Data == null || tableResult.Data.Rows.Count == 0) throw new InvalidOperationException($"{ownerU}.{tableU} 을(를) ALL_TABLES에서 찾을 수 없습니다");

        var row = tableResult.Data.Rows[0];
        long? numRows = ReadNullableLong(row, "NUM_ROWS");
        long? avgRowLen = ReadNullableLong(row, "AVG_ROW_LEN");
        long? blocks = ReadNullableLong(row, "BLOCKS");

        // 2. 크기 산출 — DBA_SEGMENTS → USER_SEGMENTS 순으로 시도.
        var (fetchedSize, fetchedSource, noteFromFetch) = await FetchSegmentBytesAsync(session, ownerU, tableU, ct);

        long currentBytes = fetchedSize;
        SegmentSizeSource sizeSource = fetchedSource;
        string? sizeSourceNote = noteFromFetch;

        // 세그먼트 조회는 됐으나 크기가 0 이하인 경우 —
        // 화면·리포트에 '산출불가'로 읽히는 Unavailable로 내리고 사유를 설명합니다.
        if (sizeSource != SegmentSizeSource.Unavailable && currentBytes <= 0)
        {
            sizeSource = SegmentSizeSource.Unavailable;
            // "??=" keeps the failure reason from FetchSegmentBytesAsync and only fills in the
            // no-segment note when none was given.
            sizeSourceNote ??= L.T("Win_TableCapacity_SizeNote_NoSegment", "세그먼트가 아직 할당되지 않았어요");
        }

        // 크기를 못 얻었으면 블록 수 → NUM_ROWS×AVG_ROW_LEN 순으로 추정
        if (currentBytes == 0 && blocks is > 0)
        {
            // Assumes an 8192-byte block size for every table, so a tablespace with another block
            // size is scaled wrongly. Example: 1,000 blocks give 8,192,000 bytes, shown as 7.8 MB.
            currentBytes = blocks.Value * 8192L;
        }
        // This runs only if the block estimate left the size at zero. When BLOCKS is null or zero,
        // 50,000 rows × 120 bytes gives 6,000,000 bytes.
        if (currentBytes == 0 && numRows is > 0 && avgRowLen is > 0)
        {
            currentBytes = numRows.Value * avgRowLen.Value;
        }

        // LAST_ANALYZED is null for tables that were never analyzed. LastAnalyzedStr then shows
        // the "needs ANALYZE" text.
        DateTime? lastAnalyzed = row["LAST_ANALYZED"] == DBNull.Value
            ? null
            : Convert.ToDateTime(row["LAST_ANALYZED"]);

        return new TableStats(
            TableName: row["TABLE_NAME"]?.ToString() ?? tableName,
            Owner: row["OWNER"]?.ToString() ?? owner,
            NumRows: numRows,
            AvgRowLen: avgRowLen,
            CurrentBytes: currentBytes,
            LastAnalyzed: lastAnalyzed,
            Blocks: blocks,
            SizeSource: sizeSource,
            SizeSourceNote: sizeSourceNote);
    }

    /// <summary>
    /// 세그먼트 크기(바이트)를 DBA_SEGMENTS → USER_SEGMENTS 순으로 조회합니다.
    /// <para>
    /// 둘 다 못 읽으면 0과 사유를 돌려줍니다 — 상위에서 블록 수·NUM_ROWS×AVG_ROW_LEN 추정으로 대체합니다.
    /// </para>
    /// </summary>
    private static async Task<(long Bytes, SegmentSizeSource Source, string? Note)> FetchSegmentBytesAsync(IOracleSession session, string ownerU, string tableU, CancellationToken ct)
    {
        var ps = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["tableName"] = tableU,
            ["owner"] = ownerU
        };

        // DBA_SEGMENTS — 남의 스키마 테이블까지
        var dba = await session.ExecuteAsync(@"
SELECT SUM(s.BYTES) AS BYTES
FROM   DBA_SEGMENTS s
WHERE  s.OWNER        = :owner
AND    s.SEGMENT_NAME = :tableName
AND    s.SEGMENT_TYPE IN ('TABLE', 'TABLE PARTITION', 'TABLE SUBPARTITION')", ps, ct);

        // SUM over zero matching rows yields a single NULL row. TryReadSum treats that as unread,
        // so an unallocated segment falls through to USER_SEGMENTS.
        if (TryReadSum(dba, out long dbaBytes))
        {
            return (dbaBytes, SegmentSizeSource.DbaSegments, null);
        }

        // USER_SEGMENTS — DBA_SEGMENTS 권한이 없을 때 접속 계정 소유분에 한해
        var user = await session.ExecuteAsync(@"
SELECT SUM(s.BYTES) AS BYTES
FROM   USER_SEGMENTS s
WHERE  s.SEGMENT_NAME = :tableName
AND    s.SEGMENT_TYPE IN ('TABLE', 'TABLE PARTITION', 'TABLE SUBPARTITION')
AND    :owner         = USER", ps, ct);

        if (TryReadSum(user, out long userBytes))
        {
            return (userBytes, SegmentSizeSource.UserSegments, null);
        }

        // 둘 다 못 읽었다 — 사유를 길잡이용으로 한 줄에 묶습니다.
        string note = (!dba.IsSuccess && !user.IsSuccess)
            ? L.F("Win_TableCapacity_SizeNote_BothFailed", "DBA_SEGMENTS: {0} / USER_SEGMENTS: {1}", Short(dba.ErrorMessage), Short(user.ErrorMessage))
            : !dba.IsSuccess
                ? L.F("Win_TableCapacity_SizeNote_DbaFailed", "DBA_SEGMENTS 를 못 읽어요({0}). USER_SEGMENTS 는 접속 계정 소유분만 담으므로, 남의 스키마 테이블이거나 세그먼트가 없는 경우예요", Short(dba.ErrorMessage))
                : L.T("Win_TableCapacity_SizeNote_NoSegment", "세그먼트가 아직 할당되지 않았어요");

        // Zero here is a sentinel meaning "unknown". The caller replaces it with an estimate from
        // blocks or rows.
        return (0, SegmentSizeSource.Unavailable, note);
    }

    private static long? ReadNullableLong(DataRow row, string column)
    {
        object? v = row[column];
        return (v == null || v == DBNull.Value) ? null : Convert.ToInt64(v);
    }

    /// <summary>단일 집계(SUM) 쿼리 결과에서 값을 읽습니다.</summary>
    private static bool TryReadSum(QueryResult result, out long value)
    {
        value = 0;
        // A failed query, no data, and an empty result all count as "not read". This lets the
        // caller try the next source without having to inspect errors.
        if (!result.IsSuccess || result.Data == null || result.Data.Rows.Count == 0)
            return false;

        object? v = result.Data.Rows[0][0];
        if (v == null || v == DBNull.Value)
            return false;

        // This can throw if the value does not fit in a long. NUMBER sums larger than
        // long.MaxValue are not caught here.
        value = Convert.ToInt64(v);
        return true;
    }

    private static string Short(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return L.T("Win_TableCapacity_SizeNote_NoReason", "사유 없음");

        // Only the first line is kept, at most 120 characters, so two reasons fit together in the
        // one-line note.
        string firstLine = message.Split('\n')[0].Trim();
        return firstLine.Length > 120 ? firstLine[..120] : firstLine;
    }

    /// <summary>
    /// 바이트를 사람이 읽기 쉬운 단위로 표시합니다.
    /// <para>
    /// 단위: 1024 기반 binary 단위 — B, KB, MB, GB, TB. 0 이하는 "0 B"입니다.
    /// </para>
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        // Zero and negative byte counts are shown as "0 B", matching how projections treat unknown
        // sizes.
        if (bytes <= 0)
            return "0 B";
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:F1} KB";
        // The long suffix keeps 1024³ and 1024⁴ from overflowing int arithmetic. 1024 * 1024 still
        // fits in an int.
        if (bytes < 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes < 1024L * 1024 * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        return $"{bytes / (1024.0 * 1024 * 1024 * 1024):F2} TB";
    }

    // ============================================================================
    // 데이터 클래스
    // ============================================================================

    /// <summary>
    /// 테이블의 현재 스냅샷 — 이름·행 수·크기·통계 시점.
    /// NumRows가 NULL이면 통계 없음(ANALYZE 필요), AvgRowLen은 평균 행 길이(바이트)입니다.
    /// </summary>
    public record TableStats(
        string TableName,
        string Owner,
        long? NumRows,
        long? AvgRowLen,
        long CurrentBytes,
        DateTime? LastAnalyzed,
        long? Blocks,
        SegmentSizeSource SizeSource = SegmentSizeSource.Unavailable,
        string? SizeSourceNote = null)
    {
        public string LastAnalyzedStr => LastAnalyzed?.ToString("yyyy-MM-dd HH:mm") ?? L.T("Win_TableCapacity_NoStatsShort", "통계 없음 (ANALYZE 필요)");
        /// <summary>
        /// Any one positive figure counts as having stats, including an estimated CurrentBytes. So
        /// HasStats can be true even when NUM_ROWS has never been gathered.
        /// </summary>
        public bool HasStats => (NumRows is > 0) || (AvgRowLen is > 0) || (Blocks is > 0) || (CurrentBytes > 0);

        /// <summary>크기 출처별 판정 — <see cref="TableSizeSourceRules.Judge"/>에 맡깁니다.</summary>
        public TableSizeVerdict SizeVerdict => TableSizeSourceRules.Judge(SizeSource, CurrentBytes, Blocks);

        /// <summary>크기 출처 라벨.</summary>
        public string SizeSourceLabel => L.T(SizeVerdict.LabelKey, SizeVerdict.LabelFallback);
    }

    /// <summary>
    /// 기간별 예측치. '기간'은 일(days) 기준으로만 다루며,
    /// 증가율은 (1+rate)^(days/365)로 환산합니다. ProjectedRows는 산출불가면 0입니다.
    /// </summary>
    public record CapacityProjection(
        string PeriodName,
        int Days,
        double AnnualGrowthRate,
        long ProjectedRows,
        long ProjectedBytes,
        string FormattedSize,
        string RiskColor);

    /// <summary>
    /// 테이블 용량 분석 리포트
    /// </summary>
    public record CapacityReport(
        TableStats Stats,
        System.Collections.Generic.List<CapacityProjection> Projections);
}
