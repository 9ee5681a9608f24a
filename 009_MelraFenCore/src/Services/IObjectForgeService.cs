/*
 * Three synchronous generators turn spec objects into DDL strings without a session. ExecuteAsync
 * alone uses a session, to run DDL text.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IObjectForgeService
{
    string GenerateSequenceDdl(SequenceSpec spec);
    string GenerateViewDdl(ViewSpec spec);
    string GenerateMViewDdl(MViewSpec spec);
    Task ExecuteAsync(string ddl, IOracleSession session, CancellationToken ct = default);
}
