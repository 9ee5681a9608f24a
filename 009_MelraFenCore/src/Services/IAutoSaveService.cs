/*
 * Starts saving from a caller-supplied TabState provider at an optional interval, and stops it.
 * Recovery entries can be read or cleared asynchronously.
 */
namespace MelraFen.Core.Services;

public interface IAutoSaveService
{
    void Start(Func<IReadOnlyList<TabState>> tabsProvider, TimeSpan? interval = null);
    void Stop();
    Task<IReadOnlyList<AutoSaveEntry>> GetRecoveryEntriesAsync(CancellationToken ct = default);
    Task ClearRecoveryAsync(CancellationToken ct = default);
}
