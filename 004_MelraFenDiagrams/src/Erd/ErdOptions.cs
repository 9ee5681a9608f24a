/*
 * Declares ERD entity roles and identifier styles; Selected and Original are the zero defaults.
 */
namespace MelraFen.Diagrams.Erd;

public enum ErdEntityRole
{
    Selected,
    Neighbor,
    Stub
}

public enum ErdIdentifierStyle
{
    Original,
    AsciiAlias
}
