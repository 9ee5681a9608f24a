/*
 * Declares a named ERD emitter that turns an ErdModel and emit options into an ErdEmitResult.
 */
namespace MelraFen.Diagrams.Erd;

public interface IErdEmitter
{
    string Name { get; }

    ErdEmitResult Emit(ErdModel model, ErdEmitOptions options);
}
