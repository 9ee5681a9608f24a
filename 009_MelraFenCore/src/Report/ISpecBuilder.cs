using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Core.Report;

/// <summary>
/// 데이터베이스 명세서 본문 C# 구축 경계.
/// 다이얼로그가 먼저 명세서 본문을 C#으로 모으고(그동안 진행 표시·취소 가능), 마지막에 HTML을 문서 형식으로 렌더한다.
/// </summary>
public interface ISpecBuilder
{
    /// <param name="progress">null 허용.</param>
    Task<SpecDocument> BuildAsync(SpecBuildRequest request, IProgress<SpecBuildProgress>? progress = null, CancellationToken ct = default);
}
