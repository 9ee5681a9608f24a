namespace MelraFen.Core.Services;

/// <summary>
/// Record representing index-related recommendations.
/// </summary>
public record IndexRecommendation(
    string TableName,
    string Recommendation,
    RecommendationKind Kind,
    string SuggestedSql);
