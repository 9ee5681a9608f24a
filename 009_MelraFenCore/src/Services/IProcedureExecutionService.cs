/*
 * Reads ProcParam lists for an object, whose type defaults to PROCEDURE, and executes it with
 * named IN values. It also enables and reads DBMS_OUTPUT, with a buffer size that defaults to
 * 100000.
 */
namespace MelraFen.Core.Services;

public interface IProcedureExecutionService
{
    Task<IReadOnlyList<ProcParam>> GetParamsAsync(string objectName, string objectType = "PROCEDURE",
        CancellationToken ct = default);
    Task<ProcExecResult> ExecuteAsync(string objectName, Dictionary<string, string?> inValues,
        CancellationToken ct = default);
    Task<string> GetDbmsOutputAsync(CancellationToken ct = default);
    Task EnableDbmsOutputAsync(int bufferSize = 100000, CancellationToken ct = default);
}
