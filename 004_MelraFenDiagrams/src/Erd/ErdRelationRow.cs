/*
 * Declares ERD relation end multiplicities and delete rules, which default to Unknown and
 * NoAction.
 */
namespace MelraFen.Diagrams.Erd;

public enum ErdSide
{
    Unknown,
    ExactlyOne,
    ZeroOrOne,
    ZeroOrMany
}

public enum ErdDeleteRule
{
    NoAction,
    Cascade,
    SetNull
}
