using System.Data;

namespace MelraFen.Core.Services;

/// <summary>
/// Stores query results with their SQL for later reuse.
/// </summary>
public interface IResultVaultService
{
    /// <summary>Bir DataTable'ı sonuç vault'una kaydeder.</summary>
    Task<SavedResult> SaveResultAsync(string name, DataTable data, string sql, CancellationToken ct = default);

    /// <summary>Vault'taki tüm sonuçları listeler.</summary>
    Task<IReadOnlyList<SavedResult>> ListAsync(CancellationToken ct = default);

    /// <summary>Kaydedilmiş sonucun verisini yükler.</summary>
    Task<DataTable?> LoadDataAsync(string id, CancellationToken ct = default);

    /// <summary>Belirtilen sonucu vault'tan siler.</summary>
    Task DeleteAsync(string id, CancellationToken ct = default);
}
