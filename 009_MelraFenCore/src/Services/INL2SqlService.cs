/*
 * Generates SQL from natural-language text with schema context and reviews SQL against that same
 * context. It reports IsConfigured synchronously.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface INL2SqlService
{
    Task<NL2SqlResult> GenerateSqlAsync(string naturalLanguageQuery, string schemaContext, CancellationToken ct = default);
    Task<string> ReviewSqlAsync(string sql, string schemaContext, CancellationToken ct = default);
    bool IsConfigured { get; }
}
