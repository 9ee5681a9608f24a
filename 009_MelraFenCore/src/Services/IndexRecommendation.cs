namespace MelraFen.Core.Services;

/// <summary>
/// Record representing index-related recommendations.
/// </summary>
public record IndexRecommendation(
    string TableName,
    string Description,
    RecommendationKind Kind,
    string? Sql);
