/*
 * Maps a Db2 SQLCODE to a DbFailureKind through a fixed static lookup table. A null code, or any
 * code missing from the table, comes back as Unknown. The class holds no state beyond that table,
 * so one instance can serve any number of callers.
 */
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.Db2;

/// <summary>
/// <see cref="IDbErrorClassifier"/> 의 Db2 축이에요 — SQLCODE → <see cref="DbFailureKind"/> 분류표.
/// </summary>
public sealed class Db2ErrorClassifier : IDbErrorClassifier
{
    /// <summary>분류표 — SQLCODE 하나에 답 하나예요.</summary>
    private static readonly IReadOnlyDictionary<int, DbFailureKind> Table =
        new Dictionary<int, DbFailureKind>
        {
            // ── PermissionDenied ─────────────────────────────────────────────────────
            [-204]  = DbFailureKind.NotPermitted,
            [-551]  = DbFailureKind.NotPermitted,
            [-552]  = DbFailureKind.NotPermitted,
            [-553]  = DbFailureKind.NotPermitted,
            [-1336] = DbFailureKind.NotPermitted,
            [-30082] = DbFailureKind.NotPermitted,

            // ── ResourceConflict ─────────────────────────────────────────────────────
            [-104]  = DbFailureKind.ResourceConflict,
            [-203]  = DbFailureKind.ResourceConflict,
            [-206]  = DbFailureKind.ResourceConflict,
            [-119]  = DbFailureKind.ResourceConflict,
            [-158]  = DbFailureKind.ResourceConflict,
            [-180]  = DbFailureKind.ResourceConflict,
            [-181]  = DbFailureKind.ResourceConflict,
            [-401]  = DbFailureKind.ResourceConflict,
            [-440]  = DbFailureKind.ResourceConflict,
            [-802]  = DbFailureKind.ResourceConflict,
        };

    /// <summary>
    /// 표에서 찾지 못하면 <see cref="DbFailureKind.Unknown"/>.
    /// </summary>
    public DbFailureKind Classify(int? errorCode)
    {
        // Null means the caller had no numeric code. It takes the same Unknown result as an
        // unmapped code.
        if (errorCode is null)
        {
            return DbFailureKind.Unknown;
        }

        // Example: -551 gives NotPermitted and -104 gives ResourceConflict. A positive value such
        // as 100, which the table does not hold, gives Unknown.
        return Table.TryGetValue(errorCode.Value, out var fact) ? fact : DbFailureKind.Unknown;
    }
}
