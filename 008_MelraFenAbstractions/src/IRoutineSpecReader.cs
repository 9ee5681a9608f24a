using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions;

/// <summary>
/// The reads of one code object's standing definition — its status, its source
/// body, its arguments — and of indexes and triggers, building blocks toward
/// DDL extraction.
/// </summary>
public interface IRoutineSpecReader
{
    /// <summary>
    /// The standing status of a procedure, function, package, package body or type.
    /// </summary>
    Task<QueryOutcome<string>> GetStatusAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default);

    /// <summary>
    /// The body of a procedure, function, package, package body or type, one line per entry.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<string>>> GetSourceAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default);

    /// <summary>
    /// The arguments of a procedure or function.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<RoutineArgumentInfo>>> GetArgumentsAsync(
        ObjectName routine, CancellationToken ct = default);

    /// <summary>
    /// The standalone definition of an index.
    /// </summary>
    Task<QueryOutcome<IndexInfo>> GetIndexAsync(
        ObjectName index, CancellationToken ct = default);

    /// <summary>
    /// The standalone definition of a trigger.
    /// </summary>
    Task<QueryOutcome<TriggerInfo>> GetTriggerAsync(
        ObjectName trigger, CancellationToken ct = default);
}
