/*
 * Declares an emitter for one notation that turns a DiagramGraph into a DiagramEmitResult using
 * PlantUmlOptions.
 */
namespace MelraFen.Diagrams.Export;

public interface IDiagramNotationEmitter
{
    DiagramNotation Notation { get; }

    string FileExtension { get; }

    DiagramEmitResult Emit(DiagramGraph graph, PlantUmlOptions options);
}
