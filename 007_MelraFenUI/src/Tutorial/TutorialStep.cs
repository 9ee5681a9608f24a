namespace MelraFen.UI.Tutorial;

/// <summary>튜토리얼 단계 모델 (Order/Title/Body/AnchorName은 JSON 필드명 유지).</summary>
public record TutorialStep(
      int Order, string Title, string Body, string? AnchorName,
      string? TitleKey = null, string? BodyKey = null);
