/*
 * Reads the current NlsSettings and changes the date format, the schema, or a whole NlsSettings
 * value. Each call goes through a supplied IOracleSession.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface INLSwitchService
{
    Task<NlsSettings> GetCurrentAsync(IOracleSession session, CancellationToken ct = default);
    Task SetDateFormatAsync(string format, IOracleSession session, CancellationToken ct = default);
    Task SetSchemaAsync(string schema, IOracleSession session, CancellationToken ct = default);
    Task SetNlsAsync(NlsSettings settings, IOracleSession session, CancellationToken ct = default);
}
