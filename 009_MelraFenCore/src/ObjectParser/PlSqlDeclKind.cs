/*
 * Five PL/SQL declaration categories, from plain variables to user exceptions.
 */
namespace MelraFen.Core.ObjectParser
{
    /// <summary>선언 종류.</summary>
    public enum PlSqlDeclKind
    {
        Variable,
        Constant,
        Cursor,
        Type,
        Exception
    }
}
