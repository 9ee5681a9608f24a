/*
 * Builds DmlPreview values for update, insert and delete from string-keyed rows whose values may
 * be null. Only the primary-key lookup and the execution of a preview are asynchronous.
 */
namespace MelraFen.Core.Services;

public interface ILiveGridService
{
    Task<IReadOnlyList<string>> GetPrimaryKeysAsync(string tableName, CancellationToken ct = default);
    DmlPreview GenerateUpdateDml(string tableName, IReadOnlyList<string> pkColumns,
        Dictionary<string, string?> oldRow, Dictionary<string, string?> newRow);
    /// <summary>
    /// Insert is the only generator that takes no primary-key columns.
    /// </summary>
    DmlPreview GenerateInsertDml(string tableName, Dictionary<string, string?> newRow);
    DmlPreview GenerateDeleteDml(string tableName, IReadOnlyList<string> pkColumns, Dictionary<string, string?> row);
    Task<bool> ExecuteDmlAsync(DmlPreview preview, CancellationToken ct = default);
}
