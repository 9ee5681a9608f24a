/*
 * Returns LintIssue lists for one object, given its owner, name and type, or for a whole owner's
 * schema. Both calls go through a session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface ILintScopeService
{
    Task<IReadOnlyList<LintIssue>> AnalyzeObjectAsync(string owner, string name, string objectType, IOracleSession session, CancellationToken ct = default);
    Task<IReadOnlyList<LintIssue>> AnalyzeSchemaAsync(string owner, IOracleSession session, CancellationToken ct = default);
}
