namespace MelraFen.Core.Tuning;

/// <summary>
/// 결과 검증(기준 SQL vs 후보 SQL 의 결과 일치 여부 비교)의 한도 스위치.
/// </summary>
public sealed class FingerprintOptions
{
    /// <summary>
    /// 행 해시 계산에 쓸 최대 행 개수. 기본 5,000.
    /// </summary>
    public int KeepRowsMax { get; init; } = 5000;

    /// <summary>
    /// 후보 하나의 검증 실행 전체에 허락하는 시간 한도. 기본 30초.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 불일치 분석에 보관할 샘플 행 개수. 기본 50.
    /// </summary>
    public int DiffSampleRows { get; init; } = 50;
}
