namespace MelraFen.Core.Models;

/// <summary>
/// 알림 임계치 정의 — 주의/위험 2단계
/// </summary>
public record AlertThreshold(
    /// <summary>임계치 식별 이름</summary>
    string Name,
    /// <summary>측정 메트릭 종류</summary>
    string Metric,
    /// <summary>주의(경고) 임계값</summary>
    double WarningLevel,
    /// <summary>위험(심각) 임계값</summary>
    double CriticalLevel,
    /// <summary>임계치 활성화 여부</summary>
    bool IsEnabled = true);
