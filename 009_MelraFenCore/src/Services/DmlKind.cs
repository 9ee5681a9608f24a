/*
 * The three data-changing statement kinds: insert, update and delete.
 */
namespace MelraFen.Core.Services
{
    public enum DmlKind { Insert, Update, Delete }
}
