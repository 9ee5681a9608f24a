/*
 * How a statement touches a table: a read or one of four writes.
 */
namespace MelraFen.Core.ObjectParser
{
    public enum TableAccessType
    {
        Select,
        Insert,
        Update,
        Delete,
        Merge
    }
}
