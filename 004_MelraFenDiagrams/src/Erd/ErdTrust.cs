/*
 * Declares matching trust levels for keys and relations, each defaulting to Unknown.
 */
namespace MelraFen.Diagrams.Erd;

public enum ErdKeyTrust
{
    Unknown,
    Inferred,
    Constraint
}

public enum ErdRelationTrust
{
    Unknown,
    Inferred,
    Constraint
}
