namespace MelraFen.Core.Models
{
    /// <summary>
    /// 워크스페이스 트리 노드 종류.
    /// </summary>
    public enum WorkspaceNodeKind
    {
        /// <summary>
        /// Only Folder nodes hold children. A Work node is a leaf.
        /// </summary>
        Folder,
        Work
    }
}
