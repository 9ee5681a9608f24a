namespace MelraFen.Core.Models;

/// <summary>실행 전 사전 점검의 결과.</summary>
public sealed record PrecheckResult(PrecheckOutcome Outcome);
