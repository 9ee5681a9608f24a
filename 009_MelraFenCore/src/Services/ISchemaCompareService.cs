using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Compare;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// 스키마 비교 서비스 인터페이스
/// </summary>
public interface ISchemaCompareService
{
    /// <summary>
    /// 두 Oracle DB의 스키마를 비교합니다.
    /// </summary>
    /// <param name="source">원본 DB 세션</param>
    /// <param name="target">대상 DB 세션</param>
    /// <param name="ct">취소 토큰</param>
    /// <returns>비교 결과</returns>
    Task<IReadOnlyList<SchemaDiffItem>> CompareAsync(IOracleSession source, IOracleSession target, CancellationToken ct = default);
}
