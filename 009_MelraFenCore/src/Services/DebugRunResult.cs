using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

/// <summary>
/// Oracle procedure debug (PLSQL_PROFILER)
/// </summary>
public record DebugRunResult(
    bool Success,
    string ErrorStack,
    string ErrorBacktrace,
    string DbmsOutput,
    IReadOnlyList<string> ExecutionLog);
