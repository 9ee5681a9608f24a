/*
 * Keeps SnippetRecord items that can be listed, searched by keyword, saved, and deleted by string
 * id, each asynchronously.
 */
namespace MelraFen.Core.Services;

public interface ISnippetVaultService
{
    Task<IReadOnlyList<SnippetRecord>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SnippetRecord>> SearchAsync(string keyword, CancellationToken ct = default);
    Task SaveAsync(SnippetRecord snippet, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
