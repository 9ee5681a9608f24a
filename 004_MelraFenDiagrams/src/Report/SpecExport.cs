using MelraFen.Core.Report;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// 조회명세서 내보내기 단계 진행 판.
/// 마친 수 <c>Done</c>, 전체 <c>Total</c>, 지금 다루는 것 <c>CurrentItem</c>.
/// </summary>
public readonly record struct SpecExportProgress(int Done, int Total, string CurrentItem);

/// <summary>조회명세서 내보내기 끝 — 성공 여부 <c>Ok</c>, 크기 <c>Bytes</c>, 까닭 <c>Reason</c>, 빠진 것 <c>Omissions</c>.</summary>
public sealed record SpecExportResult(bool Ok, long Bytes, string Reason, IReadOnlyList<SpecNote> Omissions);
