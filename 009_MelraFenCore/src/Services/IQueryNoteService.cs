/*
 * Lists, searches by keyword, saves and deletes QueryNote records by string id, all asynchronously
 * and cancellable.
 */
namespace MelraFen.Core.Services;

public interface IQueryNoteService
{
    Task<IReadOnlyList<QueryNote>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<QueryNote>> SearchAsync(string keyword, CancellationToken ct = default);
    Task SaveAsync(QueryNote note, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
