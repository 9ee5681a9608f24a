using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions;

/// <summary>
/// The reads of one object's standing definition and its relatives,
/// building blocks toward DDL extraction.
/// </summary>
public interface IObjectSpecReader
{
    /// <summary>
    /// Table and column comments of <paramref name="view"/>.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<string>>> GetViewCommentAsync(
        ObjectName view, CancellationToken ct = default);

    /// <summary>
    /// The standing definition of <paramref name="view"/>.
    /// </summary>
    Task<QueryOutcome<ViewDefinitionInfo>> GetViewDefinitionAsync(
        ObjectName view, CancellationToken ct = default);

    /// <summary>The standing definition of <paramref name="sequence"/>.</summary>
    Task<QueryOutcome<SequenceInfo>> GetSequenceAsync(
        ObjectName sequence, CancellationToken ct = default);

    /// <summary>
    /// What <paramref name="synonym"/> points at.
    /// </summary>
    Task<QueryOutcome<SynonymTargetInfo>> GetSynonymTargetAsync(
        ObjectName synonym, CancellationToken ct = default);

    /// <summary>
    /// Whether the connected account can see <paramref name="target"/>.
    /// </summary>
    Task<QueryOutcome<bool>> IsObjectVisibleAsync(
        ObjectName target, CancellationToken ct = default);

    /// <summary>The standing definition of <paramref name="link"/>.</summary>
    Task<QueryOutcome<DbLinkInfo>> GetDbLinkAsync(
        ObjectName link, CancellationToken ct = default);
}
