/*
 * Declares the ERD bridge outcomes; Accepted is zero, so a status that is never set reads as
 * Accepted.
 */
namespace MelraFen.Diagrams.Report;

public enum ErdBridgeStatus
{
    Accepted,
    NotJson,
    WrongNamespace,
    UnknownKind,
    NotInModel
}
