namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>컬럼 입출력 판정 확신도.</summary>
public enum ColumnIoConfidence { Resolved, TableUnknown, Unknown }

/// <summary>컬럼 입출력 방향.</summary>
public enum ColumnIoDirection { In, Out }

/// <summary>문장 안에서 컬럼이 맡은 역할.</summary>
public enum ColumnIoRole
{
    Projection,
    Filter,
    Join,
    Order,
    Group,
    InsertTarget,
    UpdateSet,
    MergeTarget,
    Returning,
    ValueSource
}

/// <summary>컬럼 정보의 출처.</summary>
public enum ColumnIoSource { Source, Dictionary }

/// <summary>컬럼을 확정하지 못한 이유.</summary>
public enum ColumnIoUnknownKind
{
    /// <summary>
    /// Each member names a case where columns could not be resolved, and these are reported with
    /// Unknown confidence instead of being guessed.
    /// </summary>
    SelectStar,
    DynamicSql,
    InsertNoColumnList,
    RecordInsert,
    CteNotSupported,
    SubqueryOpaque,
    QualifierUnresolved,
    AmbiguousColumn,
    CursorNotResolved,
    ParseFailed,
    TooLarge,
    /// <summary>
    /// Reported when the data dictionary could not be read, so only columns named in the source
    /// text are available.
    /// </summary>
    DictionaryUnavailable
}
