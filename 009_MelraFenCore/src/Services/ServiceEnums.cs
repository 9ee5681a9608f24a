namespace MelraFen.Core.Services;

/// <summary>검사 결과 심각도.</summary>
public enum LintSeverity { Error, Warning, Info }

/// <summary>마스킹 방식.</summary>
public enum MaskKind { Redact, Hash, Partial, Fixed }

/// <summary>매개변수 방향.</summary>
public enum ParamDirection { In, Out, InOut }

/// <summary>파티션 방식.</summary>
public enum PartitionType { Range, List, Hash, Interval }

/// <summary>권고 종류.</summary>
public enum RecommendationKind { Drop, Rebuild, Create, Monitor }

/// <summary>결과 비교에서 행이 놓인 쪽.</summary>
public enum ResultDiffSide { Identical, OnlyLeft, OnlyRight, Modified }

/// <summary>검증 규칙 종류.</summary>
public enum RuleKind { NotNull, Unique, Pattern, Range, Custom }

/// <summary>SQL 정렬 스타일.</summary>
public enum SqlFormatStyle { A, B, C }

/// <summary>들여쓰기 단위.</summary>
public enum SqlIndentUnit { Spaces, Tab }

/// <summary>키워드 대소문자.</summary>
public enum SqlKeywordCase { Upper, Lower, Preserve }

/// <summary>SQL 토큰 종류.</summary>
public enum SqlTokenKind { Word, Number, String, LineComment, BlockComment, Bind, QuotedId, Punct }

/// <summary>튜닝 제안 종류.</summary>
public enum SuggestionKind { CreateIndex, RewriteQuery, GatherStats, PartitionTable, AddHint }
