using MelraFen.Core.Report;

namespace MelraFen.Diagrams.Report;

/// <param name="Title">책갈피에 적힐 제목</param>
public sealed record SpecPdfPart(string Title, string PdfPath);

/// <summary>
/// PDF의 고정 문장. 넘기지 않은 항목은 한국어 기본값을 쓴다.
/// </summary>
public sealed record SpecPdfLabels(
    string Toc = "목차",
    string NoTocFont = "목차 쪽과 쪽 번호를 그리지 못했습니다. 한글 글꼴 파일을 찾지 못했습니다. 왼쪽 책갈피로 찾아가십시오.",
    string RightsReview = "목차 쪽을 OFL 글꼴이 아닌 글꼴로 그렸습니다. 이 PDF 를 밖으로 배포하려면 글꼴 재배포 권리를 확인하십시오.",
    string TitleShortened = "목차 쪽에서 긴 이름을 줄여 적었습니다. 책갈피와 본문에는 전체 이름이 있습니다.",
    string ResolverTaken = "목차 쪽과 쪽 번호를 그리지 못했습니다. 다른 글꼴 설정이 먼저 걸려 있습니다.",
    // 「{0}」=걸린 글자.
    string MissingGlyphs = "목차 쪽에서 글꼴에 없는 글자가 □ 로 보일 수 있습니다: {0} (책갈피·본문은 정상입니다)",
    // 「{0}」=글꼴 파일 이름.
    string InstalledFontNotBundled = "목차 글꼴로 이 PC 에 설치된 글꼴({0})을 썼습니다 — 앱이 담은 파일이 아닙니다. 이 PC 를 벗어나면 같은 글꼴이 없을 수 있습니다.",
    string ErdNotIncluded = "ERD 는 이 PDF 안에 없습니다 — 보고서 창의 ERD 탭에서 따로 내보내십시오.");

/// <summary>
/// Request for one specification PDF: a title, cover lines, and parts that are separate PDF files,
/// each with its bookmark title. Labels defaults to null instead of a SpecPdfLabels instance
/// because a parameter default must be a compile-time constant.
/// </summary>
public sealed record SpecPdfRequest(
    string Title,
    IReadOnlyList<string> CoverLines,
    IReadOnlyList<SpecPdfPart> Parts,
    bool Landscape = false,
    SpecPdfLabels? Labels = null,
    // 목차 글꼴 후보 파일 목록.
    IReadOnlyList<string>? FontCandidates = null);

/// <summary>
/// 목차 한 줄 — 제목과 시작 쪽 번호.
/// </summary>
public sealed record SpecPdfTocEntry(string Title, int StartPage);

/// <summary>
/// 완성된 PDF의 쪽 수, 목차 쪽 수, 목차, 목차 글꼴 파일, 바이트 수, 빠진 항목.
/// </summary>
public sealed record SpecPdfAssembly(
    int PageCount, int TocPageCount, IReadOnlyList<SpecPdfTocEntry> Toc,
    IReadOnlyList<string> TocLines, string FontFile, long Bytes,
    IReadOnlyList<SpecNote> Omissions);
