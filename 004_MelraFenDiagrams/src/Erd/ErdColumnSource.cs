/*
 * Declares where an ERD column list came from; NotRead is the zero default.
 */
namespace MelraFen.Diagrams.Erd;

public enum ErdColumnSource
{
    NotRead,
    FromCode,
    Dictionary
}
