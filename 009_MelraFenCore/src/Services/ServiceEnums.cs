namespace MelraFen.Core.Services;

/// <summary>검사 결과 심각도.</summary>
public enum LintSeverity { Error, Warning, Info }

/// <summary>마스킹 방식.</summary>
public enum MaskKind { Redact, Hash, Partial, Fixed, Fake }

/// <summary>매개변수 방향.</summary>
public enum ParamDirection { In, Out, InOut }

/// <summary>파티션 방식.</summary>
public enum PartitionType { Range, List, Hash, Interval }

/// <summary>권고 종류.</summary>
public enum RecommendationKind { DropIfConfirmed, Rebuild, Create, Monitor }

/// <summary>결과 비교에서 행이 놓인 쪽.</summary>
public enum ResultDiffSide { Identical, OnlyLeft, OnlyRight, Modified }

/// <summary>검증 규칙 종류.</summary>
public enum RuleKind { NotNull, Unique, Pattern, Range, Custom }

/// <summary>튜닝 제안 종류.</summary>
public enum SuggestionKind { CreateIndex, RewriteQuery, GatherStats, PartitionTable, AddHint }
