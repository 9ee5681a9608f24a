/*
 * Row comparison state; unlike line diffs, it can mark a row as modified.
 */
namespace MelraFen.Core.Services
{
    public enum DiffRowKind
    {
        Unchanged,
        Added,
        Deleted,
        Modified
    }
}
