namespace MelraFen.Core.Capabilities
{
    /// <summary>화면 차단 조회 포트. 읽기 전용.</summary>
    public interface ICapabilityView
    {
        /// <summary>이 스냅샷이 어떤 세션의 것인지(사후 대조용).</summary>
        System.Guid SessionId { get; }
        /// <summary>판정 전부 끝나 부족이 진짜 '없음'인지. 중간 시각엔 false.</summary>
        bool IsComplete { get; }
        /// <summary>이 화면 묶음이 차단됐는가. 기능별 판정 메서드를 나열하지 않고 이 질문 하나로 묻는다.</summary>
        bool IsBlocked(AppFeature feature);
        /// <summary>차단이면 이유 묶음을, 아니면 null.</summary>
        bool TryGetBlock(AppFeature feature, out FeatureBlock block);
    }
}
