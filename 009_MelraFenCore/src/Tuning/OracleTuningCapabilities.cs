namespace MelraFen.Core.Tuning;

/// <summary>
/// 대상 Oracle 환경에서 쓸 수 있는 튜닝 기능 단계(플랜/런타임/딕셔너리)와 기능 저하 목록.
/// </summary>
public sealed record OracleTuningCapabilities(
    PlanCapabilityTier Plan,
    RuntimeCapabilityTier Runtime,
    DictionaryCapabilityTier Dictionary,
    IReadOnlyList<string> Degradations);
