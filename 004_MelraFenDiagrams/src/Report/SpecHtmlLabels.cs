namespace MelraFen.Diagrams.Report;

/// <summary>
/// Labels and state messages used by <see cref="SpecHtmlBuilder"/> when rendering the HTML specification.
/// Every label has a Korean default and can be overridden individually.
/// </summary>
public sealed record SpecHtmlLabels(

    string Columns = "컬럼", string Indexes = "인덱스", string ForeignKeys = "외래키", string Constraints = "제약",
    string Comment = "코멘트", string Ddl = "DDL 원문",

    string ColNo = "#", string ColName = "이름", string ColType = "자료형", string ColNullable = "널",
    string ColKey = "키", string ColComment = "코멘트",

    string IdxName = "이름", string IdxUnique = "유일", string IdxColumns = "컬럼",

    string FkName = "이름", string FkFrom = "이 테이블", string FkTo = "가리키는 곳",

    string ConstraintColumns = "컬럼", string ConstraintCondition = "조건",

    string Partitions = "파티션", string PartName = "이름", string PartHighValue = "상한값",
    string PartMethod = "방식", string PartKeyColumns = "키 컬럼",
    string PartSegmentCreated = "공간 잡음",

    string Storage = "저장 공간", string StorageTablespace = "테이블스페이스",
    string StorageBytes = "바이트", string StorageLobBytes = "LOB 바이트",
    string StorageNotAllocated = "공간을 잡지 않았습니다.",

    string Statistics = "통계", string StatsNumRows = "행 수(통계)",
    string StatsLastAnalyzed = "마지막 분석", string StatsLastAnalyzedUnknown = "모릅니다.",

    string Source = "출처", string GeneratedAt = "만든 시각",
    string Connection = "접속",
    string Excluded = "사용자가 뺀 항목",
    string Notices = "못 읽은 칸",

    string StateEmpty = "없습니다.",
    string StateNotCollected = "안 읽었습니다.",
    string StateNotPermitted = "읽을 권한이 없습니다 — 없는 것이 아닙니다.",
    string StateNotSupported = "이 DB 에는 그 개념이 없습니다.",
    string StateNotImplemented = "아직 만들지 않았습니다 — 없는 것이 아닙니다.",
    string StateFailed = "읽지 못했습니다 (우리 쪽 문제입니다).",
    string StateUnknown = "모릅니다 — 「없음」이 아닙니다.");
