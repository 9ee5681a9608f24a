/*
 * Compares one object's source between two owners through a session, or two DDL strings under a
 * label with no session. Both return a SourceDiffResult.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface ISourceDiffService
{
    Task<SourceDiffResult> CompareObjectAsync(string objectName, string objectType,
        string sourceOwner, string targetOwner,
        IOracleSession session, CancellationToken ct = default);

    Task<SourceDiffResult> CompareDdlAsync(string ddl1, string ddl2, string label,
        CancellationToken ct = default);
}
