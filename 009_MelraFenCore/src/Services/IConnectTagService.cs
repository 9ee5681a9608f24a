/*
 * Stores ConnectTag records addressed by profile name through async get, save and remove calls.
 * IsProdEnvironment is synchronous and works on a tag the caller already holds.
 */
namespace MelraFen.Core.Services;

public interface IConnectTagService
{
    Task<IReadOnlyList<ConnectTag>> GetAllTagsAsync(CancellationToken ct = default);
    Task SaveTagAsync(ConnectTag tag, CancellationToken ct = default);
    Task<ConnectTag> GetTagAsync(string profileName, CancellationToken ct = default);
    Task RemoveTagAsync(string profileName, CancellationToken ct = default);
    bool IsProdEnvironment(ConnectTag tag);
}
