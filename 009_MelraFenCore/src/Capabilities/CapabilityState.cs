namespace MelraFen.Core.Capabilities
{
    /// <summary>화면 탐지 진행 상태. Unknown은 가용이 아니고 적용도 아니다.</summary>
    public enum CapabilityState { Unknown, Available, Blocked }
}
