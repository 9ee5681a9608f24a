namespace MelraFen.Abstractions;

/// <summary>One foreign-key constraint, described from the foreign table's side.</summary>
/// <remarks>
/// <para><c>FromTable</c> is where the constraint is <em>defined</em> (the table holding the
/// key), and <c>ToTable</c> is the table it points <em>at</em>.</para>
/// </remarks>
/// <param name="ConstraintName">The foreign key's own unqualified name.</param>
/// <param name="FromTable">The foreign table: where the constraint is defined.</param>
/// <param name="ToTable">The parent: the primary-key table the constraint points at.</param>
/// <param name="Columns">
/// The constrained pairs. More than one means a composite key.
/// </param>
/// <param name="DeleteRule">What deleting a parent row does to its dependents.</param>
/// <param name="UpdateRule">What rewriting a parent's key does to its dependents.</param>
/// <param name="State">Whether the constraint is enforced.</param>
/// <param name="ReferencedConstraintName">
/// The unqualified name of the parent's key constraint this one points at, or <see langword="null"/>
/// when none was provided.
/// </param>
public sealed record ForeignKeyInfo(
    string ConstraintName,
    ObjectName FromTable,
    ObjectName ToTable,
    IReadOnlyList<ForeignKeyColumnPair> Columns,
    FkDeleteRule DeleteRule,
    FkUpdateRule UpdateRule,
    FkConstraintState State,
    string? ReferencedConstraintName = null)
{
    /// <summary>
    /// True when the constraint references its own table — an employee whose manager is a
    /// row in the same table. Name and schema are compared ordinally.
    /// </summary>
    public bool IsSelfReference =>
        string.Equals(FromTable.Name, ToTable.Name, StringComparison.Ordinal)
        && string.Equals(FromTable.Schema, ToTable.Schema, StringComparison.Ordinal);

    /// <summary>
    /// True when the constraint crosses a schema boundary, or <see langword="null"/> when the
    /// answer cannot be known because either end's <see cref="ObjectName.Schema"/> was not
    /// recorded.
    /// </summary>
    public bool? IsCrossSchema =>
        FromTable.HasSchema && ToTable.HasSchema
            ? !string.Equals(FromTable.Schema, ToTable.Schema, StringComparison.Ordinal)
            : null;

    /// <summary>
    /// True when the key has more than one column ⇒ a composite key, where a join condition
    /// between these two tables has to carry every pair, not just one.
    /// </summary>
    public bool IsComposite => Columns.Count > 1;
}
