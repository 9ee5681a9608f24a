using MelraFen.Core.Report;
using MelraFen.Abstractions;

namespace MelraFen.Diagrams.Report;

/// <summary>명세서 내보내는 과정이 알려 주는 진행 상황 — 대상 중 몇 개를 처리했는지(대용량 스키마에서 Excel 만들기를 진행률로 보여 주기 위해 받아요).</summary>
/// <param name="Processed">지금까지 처리한 대상 개수(내보내기가 끝났을 때는 대상 개수와 같아요).</param>
/// <param name="Total">전체 대상 개수.</param>
/// <param name="Current">지금 처리 중인 대상 이름(진행 표시줄의 설명에 써요).</param>
public readonly record struct SpecExportProgress(int Processed, int Total, string Current);

/// <summary>
/// 명세서를 한 가지 형식으로 만드는 물건 — <see cref="SpecDocument"/> 한 장을 받아 파일로
/// 조립해요. 문서를 만드는 일은 하지 않고, 문서가 이미 들고 있는 내용대로만 옮겨요.
/// </summary>
/// <remarks>
/// <see cref="RequiresUiThread"/> 값으로 호출하는 쪽이 "지금 UI 스레드에서 끝낼 일인가"를 판정해요.
/// </remarks>
public interface ISpecExporter
{
    /// <summary>이 구현체가 만드는 형식 — 형식마다 하나의 구현체예요.</summary>
    SpecExportFormat Format { get; }

    /// <summary>파일 확장자 앞점 포함(예: <c>".docx"</c>, <c>".xlsx"</c>, <c>".html"</c>) — 파일을 고를 때 기본 확장자로 써요.</summary>
    string FileExtension { get; }

    /// <summary>
    /// 조립 과정이 UI 스레드를 요구하는지.
    /// </summary>
    bool RequiresUiThread { get; }

    /// <summary>
    /// 문서를 주어진 경로의 파일로 내보내요.
    /// </summary>
    /// <param name="doc">내보내 나갈 문서.</param>
    /// <param name="filePath">만들 파일의 경로.</param>
    /// <param name="progress">대상(개체) 처리 진행을 알릴 곳 — 선택이에요(넘기지 않으면 아무도 듣지 않아요).</param>
    /// <param name="ct">취소 토큰.</param>
    /// <returns>
    /// 내보내기 결과 — 내보내는 과정에서 잘라내거나 줄인 것은 <see cref="SpecExportResult.Omissions"/> 에 담겨요.
    /// </returns>
    Task<SpecExportResult> ExportAsync(SpecDocument doc, string filePath,
                                       IProgress<SpecExportProgress>? progress = null, CancellationToken ct = default);
}
