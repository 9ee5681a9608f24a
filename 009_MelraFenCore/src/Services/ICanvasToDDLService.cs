/*
 * Produces a CanvasDdlResult for one owner. It works either asynchronously from ERD JSON text or
 * synchronously from already-built ErdTable lists.
 */
namespace MelraFen.Core.Services;

public interface ICanvasToDDLService
{
    Task<CanvasDdlResult> ParseAndGenerateAsync(string owner, string erdJson, CancellationToken ct = default);
    CanvasDdlResult GenerateDdl(string owner, IReadOnlyList<ErdTable> tables);
}
