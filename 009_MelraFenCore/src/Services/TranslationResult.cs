namespace MelraFen.Core.Services;

/// <summary>SQL 번역 결과</summary>
public record TranslationResult(string OriginalSql, string KoreanExplanation, IReadOnlyList<string> Steps);
