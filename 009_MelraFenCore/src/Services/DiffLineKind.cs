/*
 * Marks a diff line as shared context, added, or removed.
 */
namespace MelraFen.Core.Services
{
    public enum DiffLineKind
    {
        Context,
        Added,
        Removed
    }
}
