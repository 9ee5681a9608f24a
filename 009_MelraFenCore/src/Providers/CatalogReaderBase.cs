using System.Data;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Providers;
namespace MelraFen.Core.Providers;

/// <summary>
/// 카탈로그 뷰를 읽는 공통 기능. 반환할 때는 <see cref="QueryOutcome{T}"/> 로 감싸요.
/// </summary>
public abstract class CatalogReaderBase
{
    protected IDbSession Session { get; }
    protected ISqlDialect Dialect => Session.Dialect;

    protected CatalogReaderBase(IDbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Session = session;
    }

    /// <summary>
    /// 스키마 칸이 비었는지.
    /// </summary>
    protected static bool HasSchema(ObjectName name) => !string.IsNullOrWhiteSpace(name.Schema);

    /// <summary>
    /// 스키마 칸이 비어 조회하지 않았을 때의 결과. 조회하고도 행이 없을 때의
    /// 빈 목록(성공)과 섞지 않도록 Unknown 으로 돌려줘요.
    /// </summary>
    protected static QueryOutcome<T> MissingSchema<T>(ObjectName name) =>
        QueryOutcome<T>.Unknown(
            $"'{name}' 에 스키마가 없어서 조회하지 않았어요. 스키마 없이 조회하면 접속 계정 것으로 " +
            "조용히 떨어져, 남의 스키마를 골랐는데 내 것이 열리는 사고가 나요.",
            objectName: name.ToString());

    /// <summary>
    /// Whitespace-only schema counts as missing.
    /// </summary>
    protected static bool HasSchema(string? schema) => !string.IsNullOrWhiteSpace(schema);

    /// <summary>
    /// Catalog queries always go through the parameterised overload.
    /// </summary>
    protected Task<QueryOutcome<DataTable>> QueryAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, CancellationToken ct = default) =>
        Session.ExecuteAsync(sql, parameters, ct);
}
