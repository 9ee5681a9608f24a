namespace MelraFen.Core.SqlAnalysis;

/// <summary>caret 위치의 SQL 키워드 → 쿠션어 개념 설명 (C11 알맹이).</summary>
public sealed record SqlConceptHint(string Keyword, string ResourceKey, string Tip, string Icon, string Accent);
