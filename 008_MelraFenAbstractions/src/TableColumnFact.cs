namespace MelraFen.Abstractions;

/// <summary>
/// 열 딕셔너리에서 열별로 따로 읽어 보강하는 열 속성 — 길이 의미(CHAR_USED)·기본값 식(DATA_DEFAULT)·
/// 자동 증가(IDENTITY_COLUMN)·DEFAULT ON NULL.
/// </summary>
public sealed record TableColumnFact(
    string ColumnName,
    int? CharLength,
    string? CharUsed,
    string? DefaultText,
    bool? IsIdentity,
    bool? DefaultOnNull);
