using MelraFen.UI.Themes;

namespace MelraFen.UI.Services;

/// <summary>
/// 표 하나의 크기 — 지금 읽은 그 값이 어떤 값인가.
///
/// 같은 판정을 한 곳으로 모아, 화면과 그림 파일이 이 규칙의 판정을 받는다 (두 곳에 다시 적지 않는다).
/// </summary>
public readonly record struct TableSizeVerdict(
    TableSizeConfidence Confidence, string LabelKey, string LabelFallback);

/// <summary>크기 판정의 규칙.</summary>
public static class TableSizeSourceRules
{
    /// <summary>
    /// 이 크기 숫자가 어떤 숫자인가를 잰다 — 출처가 둘이다:
    /// <list type="bullet">
    ///   <item>실측 — DBA_SEGMENTS(전 스키마)/USER_SEGMENTS(접속 계정 소유분)가 돌려준 실제 할당량.</item>
    ///   <item>추산 — 세그먼트가 없어 읽은 통계의 값 × 규약 상수: 블록 수(×8KB)가 우선,
    ///   행 수(×평균 행 길이)는 보조값. 크기가 없으면 "모름".</item>
    /// </list>
    /// </summary>
    public static TableSizeVerdict Judge(SegmentSizeSource source, long currentBytes, long? blocks)
    {
        // Segment sources are checked before currentBytes, so a measured source stays Measured
        // even when the byte count is zero or negative.
        if (source == SegmentSizeSource.DbaSegments)
            return new TableSizeVerdict(TableSizeConfidence.Measured,
                "Win_TableCapacity_Size_Dba", "실측 · DBA_SEGMENTS 기준 — 실제 할당량 (전 스키마)");
        if (source == SegmentSizeSource.UserSegments)
            return new TableSizeVerdict(TableSizeConfidence.Measured,
                "Win_TableCapacity_Size_User", "실측 · USER_SEGMENTS 기준 — 실제 할당량 (접속 계정 소유분만)");
        // This is reached only when neither segment view answered. A non-positive size then means
        // no statistics either, so no estimate is claimed.
        if (currentBytes <= 0)
            return new TableSizeVerdict(TableSizeConfidence.Unknown,
                "Win_TableCapacity_Size_Unknown", "모름 · 세그먼트도 통계도 못 읽어 크기를 추산조차 못 했어요");
        // A null or non-positive block count falls back to the row-based label.
        return blocks is > 0
            ? new TableSizeVerdict(TableSizeConfidence.Estimated,
                "Win_TableCapacity_Size_EstBlocks", "추산 · 세그먼트를 못 읽어 블록 수 × 8KB 로 계산한 값이에요")
            : new TableSizeVerdict(TableSizeConfidence.Estimated,
                "Win_TableCapacity_Size_EstRows", "추산 · 세그먼트를 못 읽어 행 수 × 평균 행 길이로 계산한 값이에요");
    }
}
