using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>
/// <see cref="SpecBuilder"/> 요청 — 사용자가 **방금 한 요청**에 대한 자료만 담는다.
///
/// <see cref="Title"/>는 호출부가 정한다 — 서비스 표시 라벨이지 보고서 표지제목이 아니다. 여기서 보고서에
/// 알맞게 바꿔 쓰지 않아야, 화면 표시와 보고서 표지 사이의 맞춤을 이 레이어가 몰래 정하는 일이 없다.
/// </summary>
public sealed record SpecBuildRequest(
    string Title,
    DbProviderId Provider,
    string ConnectionLabel,
    IReadOnlyList<ObjectName> Tables,
    string ToolName = "MelraFen",
    string ToolVersion = "0.6",
    IReadOnlyList<SpecTarget>? Targets = null);
