using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 임대 기반 `IObjectCatalogReader`(어댑터). 고르기 창은 `ObjectTreeControl` +
/// `IncrementalTree` + `AsyncTreeState` + `SchemaLoadDispatcher` 묶음을 그대로 재사용하는데
/// 이 묶음은 `IObjectCatalogReader` 위에서만 동작하므로, 임대형 세션에도 같은
/// 리더가 필요하다.
///
/// 매 호출마다 세션을 임대→`Catalog` 를 그 동안만 쓰는 기존 패턴
/// (`EditorToolBar.WithCatalogAsync`)을 그대로 따른다 — 보고서 창 본체(`ReportForm`)가
/// 캐시하던 <c>_catalog</c> 스냅샷 함정을 재도입하지 않는다.
/// </summary>
public sealed class LeasedCatalogReader : IObjectCatalogReader
{
    /// <summary>출처가 아직 연결되지 않았을 때의 이유(文言 템플릿).</summary>
    public const string NoSourceReason = "보고서 창 세션이 없습니다 (접속이 없거나 끊겼습니다).";
    public const string NoCatalogReason = "이 DB 제품은 보고서 트리 조회를 지원하지 않습니다.";

    // 세션 임대자 — 생성자 주입 또는 SetSource 로 연결한다.
    private Func<CancellationToken, Task<QueryOutcome<ReportSessionLease>>>? _borrow;

    public LeasedCatalogReader(
        Func<CancellationToken, Task<QueryOutcome<ReportSessionLease>>>? borrow = null) => _borrow = borrow;

    /// <summary>세션이 생길 때마다(첫 연결·교체) 창이 출처를 연결한다.</summary>
    public bool HasSource => _borrow is not null;
    /// <summary>
    /// Passing null disconnects the reader; later calls return NoSourceReason until a source is set
    /// again.
    /// </summary>
    public void SetSource(Func<CancellationToken, Task<QueryOutcome<ReportSessionLease>>>? borrow) => _borrow = borrow;

    public async Task<SchemaListResult> GetSchemasAsync(CancellationToken ct = default)
    {
        // Wrapped in Ok only to fit WithCatalogAsync; the listing carries its own per-field
        // outcomes.
        var r = await WithCatalogAsync(
            async c => QueryOutcome<SchemaListResult>.Ok(await c.GetSchemasAsync(ct).ConfigureAwait(false)),
            ct).ConfigureAwait(false);
        if (r.TryGetValue(out var listing))
        {
            return listing;
        }

        // A failed outcome without a failure value becomes an Unknown failure carrying
        // NoSourceReason.
        var fail = r.TryGetFailure(out var f) ? f : new DbFailure(DbFailureKind.Unknown, null, NoSourceReason);
        // Both outcome fields get the same failure, so a caller reading either one sees the error
        // instead of an empty list.
        return new SchemaListResult(
            QueryOutcome<IReadOnlyList<SchemaEntry>>.Failed(fail),
            default, null, null,
            QueryOutcome<bool>.Failed(fail),
            DateTimeOffset.Now);
    }

    public Task<QueryOutcome<IReadOnlyList<string>>> GetSchemasWithoutVisibleObjectsAsync(
        CancellationToken ct = default) =>
        WithCatalogAsync(c => c.GetSchemasWithoutVisibleObjectsAsync(ct), ct);

    public Task<QueryOutcome<CatalogObjectList>> GetObjectsAsync(
        string schema, DbObjectType type, CancellationToken ct = default) =>
        WithCatalogAsync(c => c.GetObjectsAsync(schema, type, ct), ct);

    public Task<QueryOutcome<CatalogObjectList>> GetObjectsOfSchemaAsync(
        string schema, IReadOnlyCollection<DbObjectType> types, CancellationToken ct = default) =>
        WithCatalogAsync(c => c.GetObjectsOfSchemaAsync(schema, types, ct), ct);

    public Task<QueryOutcome<ObjectSearchResult>> SearchAsync(ObjectSearchRequest request, CancellationToken ct = default) =>
        WithCatalogAsync(c => c.SearchAsync(request, ct), ct);

    /// <summary>
    /// 임대→`Catalog` 단일 호출→반납(EditorToolBar.WithCatalogAsync 패턴). 임대 수명이
    /// 호출 하나를 넘지 않는다.
    ///
    /// 제품이 카탈로그를 지원하지 않는 세션(<see cref="ReportSessionLease.Catalog"/> == null)은
    /// 빈 결과가 아니라 미지원으로 반환한다 — 빈 결과로 받으면 "스키마가 없다"로 캐시되고
    /// 재진입이 막혀, 카탈로그 지원 DB 로 교체해도 고를 수 없었다.
    /// </summary>
    private async Task<QueryOutcome<T>> WithCatalogAsync<T>(
        Func<IObjectCatalogReader, Task<QueryOutcome<T>>> call, CancellationToken ct)
    {
        // Read the field once, so a SetSource during the call cannot swap the borrower between the
        // null check and the call.
        var borrow = _borrow;
        if (borrow is null)
        {
            return QueryOutcome<T>.Unknown(NoSourceReason);
        }

        var lease = await borrow(ct).ConfigureAwait(false);
        if (!lease.TryGetValue(out var session))
        {
            // Lease failures pass through unchanged; only an outcome with neither a value nor a
            // failure is reported as no source.
            return lease.TryGetFailure(out var f) ? QueryOutcome<T>.Failed(f)
                : QueryOutcome<T>.Unknown(NoSourceReason);
        }

        // The session is disposed when this block exits, whether the call returns, fails or
        // throws, so a lease never outlives one call.
        await using (session.ConfigureAwait(false))
        {
            if (session.Catalog is null)
            {
                // Reported as unsupported rather than empty, so the tree does not cache this
                // session as having no schemas.
                return QueryOutcome<T>.Unknown(session.CatalogUnavailableReason ?? NoCatalogReason);
            }

            // Awaited inside the using block so the session stays alive until the catalog call
            // completes.
            return await call(session.Catalog).ConfigureAwait(false);
        }
    }
}
