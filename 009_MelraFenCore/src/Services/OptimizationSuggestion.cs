/*
 * Value-equal record holding one suggestion's kind, target, reason and action SQL.
 */
namespace MelraFen.Core.Services;

public record OptimizationSuggestion(
    SuggestionKind Kind,
    string Target,
    string Reason,
    string ActionSql);
