/*
 * Answers metadata queries by handing object and schema listings to an optional injected catalog
 * reader. Every other query gets an Unknown outcome instead of an empty result. The reader is set
 * once in the constructor, and both delegating methods read it; when it is null they also return
 * Unknown. Object listings also need a non-blank schema before the reader is called, and reader
 * failures pass through with their missing-feature detail.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core;

namespace MelraFen.Providers.Oracle
{
    /// <summary>
    /// **오브젝트 카탈로그 조회기에 기대는 메타데이터 저장소** — 스키마의 오브젝트 목록과 스키마 목록은
    /// 주입된 카탈로그 조회기에서 읽어요.
    ///
    /// **실패를 꾸며 내지 않아요** — 읽지 못하면 그 이유를 담아 돌려주고(`MissingFeature`), 만들어 내지 않아요.
    /// 맡은 조회기가 없는 항목은 빈 목록이 아니라 '모름'으로 답해요.
    /// </summary>
    public sealed class ReaderBackedMetadataRepository : IMetadataRepository
    {
        /// <summary>
        /// Null means no reader was injected. It is set only in the constructor, so both delegating
        /// methods see the same value.
        /// </summary>
        private readonly IObjectCatalogReader? _catalog;

        /// <summary>조회기가 없는 항목의 대답이에요 — 빈 목록 대신 '모름'을 돌려줘요.</summary>
        private static QueryOutcome<T> NotProvided<T>(string what) =>
            QueryOutcome<T>.Unknown(
                $"이 메타데이터 우산에는 '{what}' 를 맡은 조회기가 주입되지 않았어요. 없는 것이 아니라 이 구성에서 읽지 않는 것이에요 — 조회기를 주입하면 답해요.");

        public ReaderBackedMetadataRepository(IObjectCatalogReader? catalogReader = null)
        {
            _catalog = catalogReader;
        }

        public async Task<QueryOutcome<IReadOnlyList<DbObject>>> GetObjectsAsync(
            DbObjectType type, string? schema = null, CancellationToken ct = default)
        {
            // This check runs before the schema check, so a missing reader is reported even when
            // the schema is also missing.
            if (_catalog == null)
                return NotProvided<IReadOnlyList<DbObject>>("오브젝트 목록");

            // 스키마가 없으면 여기서 거절해요(격리) — 남의 스키마를 골랐는데 내 걸 여는 사고를 막아요.
            if (string.IsNullOrWhiteSpace(schema))
                return QueryOutcome<IReadOnlyList<DbObject>>.Unknown(
                    "스키마를 지정해야 오브젝트 목록을 읽어요. 스키마 없이 조회하면 접속 계정 것으로 조용히 떨어져, 남의 스키마를 골랐는데 내 것이 열리는 사고가 나요.");

            // The null-forgiving operator holds here because null and blank schemas already
            // returned above.
            var result = await _catalog.GetObjectsAsync(schema!, type, ct).ConfigureAwait(false);
            // On failure, the reader's failure and MissingFeature are carried unchanged into this
            // outcome type, so callers still see why it could not read.
            if (!result.TryGetValue(out var list)) return QueryOutcome<IReadOnlyList<DbObject>>.Failed(result.Failure!, result.MissingFeature);
            // Unwraps each catalog item to its DbObject and copies them into a new list in the
            // same order; for example, three items give a three-object list.
            return QueryOutcome<IReadOnlyList<DbObject>>.Ok(list!.Items.Select(i => i.Object).ToList());
        }

        /// <summary>
        /// These return already-completed tasks without consulting the reader, even when one was
        /// injected.
        /// </summary>
        public Task<QueryOutcome<IReadOnlyList<DbColumnInfo>>> GetColumnsAsync(ObjectName table, CancellationToken ct = default) =>
            Task.FromResult(NotProvided<IReadOnlyList<DbColumnInfo>>("컬럼 목록"));
        public Task<QueryOutcome<DataTable>> GetIndexesAsync(ObjectName table, CancellationToken ct = default) =>
            Task.FromResult(NotProvided<DataTable>("인덱스 목록"));
        public Task<QueryOutcome<DataTable>> GetTriggersAsync(ObjectName table, CancellationToken ct = default) =>
            Task.FromResult(NotProvided<DataTable>("트리거 목록"));
        public Task<QueryOutcome<DataTable>> GetMetaAsync(DbObjectType type, ObjectName name, CancellationToken ct = default) =>
            Task.FromResult(NotProvided<DataTable>("부가 정보"));

        public async Task<QueryOutcome<IReadOnlyList<SchemaEntry>>> GetSchemasAsync(CancellationToken ct = default)
        {
            if (_catalog == null) return NotProvided<IReadOnlyList<SchemaEntry>>("스키마 목록");
            // Returns the Visible part of the reader's schema result as it is, so its success or
            // failure becomes this method's answer.
            return (await _catalog.GetSchemasAsync(ct).ConfigureAwait(false)).Visible;
        }

        public Task<QueryOutcome<DataTable>> GetCompileErrorsAsync(ObjectName name, DbObjectType type,
            CancellationToken ct = default) =>
            Task.FromResult(NotProvided<DataTable>("컴파일 오류 목록"));

        public Task<QueryOutcome<string>> GetDdlAsync(DbObjectType type, ObjectName name, CancellationToken ct = default) =>
            Task.FromResult(NotProvided<string>("DDL 원문"));
        public Task<QueryOutcome<IReadOnlyDictionary<string, string>>> GetColumnCommentsAsync(ObjectName table, CancellationToken ct = default) =>
            Task.FromResult(NotProvided<IReadOnlyDictionary<string, string>>("컬럼 코멘트"));
    }
}
