using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions;

/// <summary>Foreign key constraint reads.</summary>
public interface IForeignKeyReader
{
    /// <summary>
    /// Constraints declared on the table.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetOutgoingForeignKeysAsync(
        ObjectName table, CancellationToken ct = default);

    /// <summary>
    /// Constraints whose referenced parent is the table.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetIncomingForeignKeysAsync(
        ObjectName table, CancellationToken ct = default);

    /// <summary>
    /// Every constraint of the schema.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetForeignKeysForSchemaAsync(
        string schema, CancellationToken ct = default);
}
