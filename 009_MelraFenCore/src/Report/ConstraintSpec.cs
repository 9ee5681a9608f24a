/*
 * Immutable record of one constraint; Columns defaults to null when omitted.
 */
namespace MelraFen.Core.Report;

public sealed record ConstraintSpec(
    string ConstraintName,
    string ConstraintType,
    string SearchCondition,
    string Status,
    IReadOnlyList<string>? Columns = null);
