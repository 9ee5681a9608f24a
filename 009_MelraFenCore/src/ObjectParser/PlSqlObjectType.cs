/*
 * PL/SQL unit kinds; package specification and body remain separate values.
 */
namespace MelraFen.Core.ObjectParser
{
    /// <summary>PL/SQL 객체 종류.</summary>
    public enum PlSqlObjectType
    {
        Procedure,
        Function,
        Package,
        PackageBody,
        Trigger
    }
}
