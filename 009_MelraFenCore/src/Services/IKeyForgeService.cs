/*
 * Loads, saves and resets KeyMapping lists and returns the defaults. GetDefaultsAsync is the only
 * member without a cancellation token.
 */
namespace MelraFen.Core.Services;

public interface IKeyForgeService
{
    Task<IReadOnlyList<KeyMapping>> GetMappingsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<KeyMapping>> GetDefaultsAsync();
    Task SaveMappingsAsync(IReadOnlyList<KeyMapping> mappings, CancellationToken ct = default);
    Task ResetToDefaultsAsync(CancellationToken ct = default);
}
