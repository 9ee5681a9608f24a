namespace MelraFen.Diagrams.Export;

/// <summary>외부 도구 한 개를 찾아본 결과예요.</summary>
/// <param name="Status">상태.</param>
/// <param name="Path">위치.</param>
/// <param name="Source">근거.</param>
/// <param name="Version">버전 문자열.</param>
/// <param name="Detail">상세 설명.</param>
/// <param name="Warning">찾았지만 쓰지 않은 후보에 대한 경고.</param>
public sealed record ExternalToolProbe(
    ExternalToolStatus Status, string Path, string Source, string? Version = null, string? Detail = null,
    string? Warning = null);
