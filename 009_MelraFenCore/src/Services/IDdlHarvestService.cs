/*
 * Harvests DDL for the given object types into a string-to-string dictionary, with optional
 * (current, total, objectName) progress. BuildCombinedScript then turns that same dictionary into
 * one script string.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDdlHarvestService
{
    Task<Dictionary<string, string>> HarvestAsync(
        IOracleSession session,
        IEnumerable<string> objectTypes,
        IProgress<(int current, int total, string objectName)>? progress = null,
        CancellationToken ct = default);

    string BuildCombinedScript(Dictionary<string, string> ddls);
}
