/*
 * Classifies a compared item as added, removed, modified or unchanged.
 */
namespace MelraFen.Core.Compare
{
    public enum DiffKind { Added, Removed, Modified, Same }
}
