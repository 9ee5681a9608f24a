namespace MelraFen.Core.SqlAnalysis.ColumnIo;

#region 방향·역할·근거·출처

/// <summary>읽기·쓰기 방향이 분리돼 있다.</summary>
public enum ColumnIoDirection
{
    Read,
    Write,
    Unknown,
}

/// <summary>컬럼이 맡은 역할. 세부 역할은 Expression·Role로 표현한다.</summary>
public enum ColumnIoRole
{
    Projection,
    Predicate,
    JoinPredicate,
    GroupBy,
    OrderBy,
    HavingPredicate,
    Insert,
    Update,
    Delete,
    Merge,
    BulkCollect,
    PartitionKey,
    WindowFunction,
    ScalarSubquery,
    CorrelatedSubquery,
    CaseWhen,
    Unknown,
}

/// <summary>근거 등급. Strong/Context는 확실한 근거가 드러났을 때만 쓴다.</summary>
public enum ColumnIoConfidence
{
    /// <summary>구문·사전으로 확인된 근거.</summary>
    Strong,
    /// <summary>문맥상 붙는 단서(이후에 이름 대조 실패 등)가 있는 근거.</summary>
    Context,
    /// <summary>이름만 대조된 약한 추론.</summary>
    Weak,
    /// <summary>방향·역할 자체가 불확실(범위·방향 모호·사전 없음).</summary>
    Unknown,
}

/// <summary>근거 종류.</summary>
public enum ColumnIoSource
{
    /// <summary>정적으로 드러난 SELECT·DML·FORALL·EXECUTE IMMEDIATE 경로.</summary>
    Static,
    /// <summary>OPEN cursor IS, FOR rec IN cursor/(…) 경로.</summary>
    CursorBinding,
    /// <summary>INTO/FETCH/RETURNING/목표 절 바인딩 경로.</summary>
    Assignment,
}
#endregion

#region 결과 모델

/// <summary>
/// Procedure/Package의 컬럼 접근 기록 1건. 같은 대상도 방향·문맥·줄이 다르면 별도 기록.
/// </summary>
public sealed record ColumnAccess(
    string? Owner,
    string? Table,
    string? Column,
    ColumnIoDirection Direction,
    ColumnIoRole Role,
    ColumnIoConfidence Confidence,
    ColumnIoSource Source,
    int Line,
    string? Member,
    bool IsDynamic,
    bool IsBulk,
    string? Expression)
{
    /// <summary>Owner.Table 형태의 수식 이름이다(없으면 Table).</summary>
    public string? QualifiedTable => string.IsNullOrEmpty(Owner) ? Table : Owner + "." + Table;
}

/// <summary>분석기 only Unknown 범주 — 분석기가 실제 구분하는 항목만 둔다.</summary>
public enum ColumnIoUnknownKind
{
    ParseFailed,
    /// <summary>
    /// This is emitted once when the cap is crossed, plus one summary when later statements were
    /// skipped.
    /// </summary>
    TooLarge,
    DynamicSql,
    CursorNotResolved,
    ViewOrSynonym,
    AmbiguousColumn,
    LocalOrSubRef,
    ObjectRef,
    UnqualifiedName,
    DictionaryUnavailable,
    StarUnexpanded,
}

/// <summary>정적으로 해석하지 못한 대상 1건.</summary>
public sealed record ColumnIoUnknown(
    ColumnIoUnknownKind Kind,
    string? Owner,
    string? Table,
    int Line,
    string? Member,
    string? Detail = null);

/// <summary>PL/SQL 컬럼 I/O 의존도의 테이블 단위 축약.</summary>
public sealed record ColumnIoTableTouch(
    string? Owner,
    string Name,
    int ReadColumnCount,
    int WriteColumnCount,
    IReadOnlyList<string> KnownColumns);

/// <summary>정적 컬럼 분석 결과.</summary>
public sealed class ColumnIoResult
{
    /// <summary>
    /// Empty defaults mean even an early-return result never exposes null lists.
    /// </summary>
    public IReadOnlyList<ColumnAccess> Accesses { get; init; } = Array.Empty<ColumnAccess>();

    public IReadOnlyList<ColumnIoUnknown> Unknowns { get; init; } = Array.Empty<ColumnIoUnknown>();

    public IReadOnlyList<ColumnIoTableTouch> Tables { get; init; } = Array.Empty<ColumnIoTableTouch>();

    /// <summary>
    /// SQL을 포함할 수 있다고 본 문장 수, 구문 분석을 마친 문장 수.
    /// </summary>
    public int SqlStatementsSeen { get; init; }

    /// <summary>
    /// Never exceeds SqlStatementsSeen. The gap covers dynamic SQL, unresolved cursors and failed
    /// parses.
    /// </summary>
    public int SqlStatementsParsed { get; init; }

    /// <summary>사전 조회 실패 사유(null이면 조회한 사전으로 분석했다).</summary>
    public string? DictionaryFailure { get; init; }
}
#endregion
