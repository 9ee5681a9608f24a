/*
 * Declares the contract for editing a table from a grid. It covers looking up primary-key columns,
 * building UPDATE, INSERT or DELETE statements as DmlPreview values that carry the SQL with the
 * old and new rows, and running a preview's SQL with a bool result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Core.Services
{
    public enum DmlKind { Update, Insert, Delete }

    public record DmlPreview(string Sql, DmlKind Kind, Dictionary<string, string> OldRow, Dictionary<string, string> NewRow)
    {
        /// <summary>
        /// Shows the kind in brackets before the SQL, for example "[Delete] DELETE FROM ...".
        /// </summary>
        public override string ToString() => $"[{Kind}] {Sql}";
    }

    public interface ILiveGridService
    {
        Task<IReadOnlyList<string>> GetPrimaryKeysAsync(string tableName, CancellationToken ct = default);
        DmlPreview GenerateUpdateDml(string tableName, IReadOnlyList<string> pkColumns, Dictionary<string, string> oldRow, Dictionary<string, string> newRow);
        DmlPreview GenerateInsertDml(string tableName, Dictionary<string, string> newRow);
        DmlPreview GenerateDeleteDml(string tableName, IReadOnlyList<string> pkColumns, Dictionary<string, string> row);
        Task<bool> ExecuteDmlAsync(DmlPreview preview, CancellationToken ct = default);
    }
}
