/*
 * Reads an owner's FkGraph and generates seed SQL from a SeedConfig, with optional integer
 * progress, each through a session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface ISmartSeedService
{
    Task<FkGraph> GetFkGraphAsync(string owner, IOracleSession session, CancellationToken ct = default);
    Task<SeedResult> GenerateSeedSqlAsync(SeedConfig config, IOracleSession session, IProgress<int>? progress = null, CancellationToken ct = default);
}
