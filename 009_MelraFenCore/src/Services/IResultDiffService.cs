using System.Data;

namespace MelraFen.Core.Services;

/// <summary>
/// Compares two in-memory tables.
/// </summary>
public interface IResultDiffService
{
    /// <summary>İki DataTable'ı keyColumns üzerinden karşılaştır.</summary>
    ResultDiffResult Diff(DataTable left, DataTable right, IReadOnlyList<string> keyColumns);
}
