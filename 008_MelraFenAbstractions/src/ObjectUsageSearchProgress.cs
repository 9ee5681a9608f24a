namespace MelraFen.Abstractions;

/// <summary>
/// 전수 스캔이 진행 중에 밖으로 내보내는 진행 상황.
/// </summary>
/// <param name="Done">지금까지 마친 스키마 수.</param>
/// <param name="Total">모두 마치면 쌓일 스키마 수.</param>
/// <param name="CurrentSchema">지금 실제로 조회하고 있는 스키마.</param>
/// <param name="CurrentObject">지금 조회하고 있는 객체.</param>
public sealed record ObjectUsageSearchProgress(
    int Done,
    int Total,
    string CurrentSchema,
    string CurrentObject);
