/*
 * Returns NamingIssue lists for one owner through a supplied session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface INamingLintService
{
    Task<IReadOnlyList<NamingIssue>> LintAsync(string owner, IOracleSession session, CancellationToken ct = default);
}
