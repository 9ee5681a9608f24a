/*
 * Two synchronous source rewriters, one taking breakpoint line numbers and one an object name, sit
 * beside async calls that run PL/SQL and read DebugBreakpoint lists through a session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IPlsqlDebuggerService
{
    string InsertDebugOutput(string source, IReadOnlyList<int> breakpointLines);
    Task<DebugRunResult> RunWithDebugAsync(string plsql, IOracleSession session, CancellationToken ct = default);
    Task<IReadOnlyList<DebugBreakpoint>> GetBreakpointsAsync(string objectName, IOracleSession session, CancellationToken ct = default);
    string GenerateInstrumentedCode(string source, string objectName);
}
