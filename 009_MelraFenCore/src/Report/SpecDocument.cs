using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>
/// C# 으로 다 모은 명세서 한 벌(<see cref="ISpecBuilder.BuildAsync"/> 의 결과) — 표지 정보, 본문 항목,
/// 그림, 못 받은 몫의 비고. 렌더러(HTML·Excel·PDF)는 이것만 읽고 DB 에 다시 묻지 않는다.
/// </summary>
/// <param name="Title">호출부가 정한 문서 제목(<see cref="SpecBuildRequest.Title"/>).</param>
/// <param name="Provider">DB 제품.</param>
/// <param name="ConnectionLabel">개인정보가 섞이지 않은 접속 꼬리표. 없으면 비어 있거나 null.</param>
/// <param name="GeneratedAt">만든 시각(로컬 시각).</param>
/// <param name="ToolName">만든 도구 이름.</param>
/// <param name="ToolVersion">만든 도구 버전.</param>
/// <param name="Entries">본문 항목, 대상 순서대로.</param>
/// <param name="Figures">그림. 없으면 빈 목록.</param>
/// <param name="Notes">받지 못한 몫과 그 사유. 없으면 빈 목록.</param>
public sealed record SpecDocument(
    string Title,
    DbProviderId Provider,
    string? ConnectionLabel,
    DateTime GeneratedAt,
    string ToolName,
    string ToolVersion,
    IReadOnlyList<SpecEntry> Entries,
    IReadOnlyList<SpecFigure> Figures,
    IReadOnlyList<SpecNote> Notes);
