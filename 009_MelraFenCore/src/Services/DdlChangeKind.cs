namespace MelraFen.Core.Services
{
    /// <summary>스냅샷 비교 결과 종류(항목 8).</summary>
    public enum DdlChangeKind { Added, Removed, Modified }
}
