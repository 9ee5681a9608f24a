/*
 * Declares a render target, identified by its Mode, that asynchronously prepares a
 * DiagramRenderPlan from source text, a dark flag and labels.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Diagrams.Export;

public interface IDiagramRenderTarget
{
    DiagramRenderMode Mode { get; }

    Task<DiagramRenderPlan> PrepareAsync(
        string                source,
        bool                  dark,
        DiagramLabels         labels,
        CancellationToken     ct = default);
}
