namespace MelraFen.Core.CodeGen;

/// <summary>열 주석 해석의 상태.</summary>
public enum ColumnCommentState
{
    /// <summary>일반 테이블에 주석이 달림.</summary>
    Available,
    /// <summary>일반 테이블인데 주석 없음.</summary>
    DictionaryEmpty,
    /// <summary>
    /// No session is open, so no dictionary lookup was attempted.
    /// </summary>
    NotConnected,
    /// <summary>SQL 온리 탭 — 기반 테이블이 없는 실행 결과.</summary>
    SqlModeNoBaseTable,
    /// <summary>개별 TABLE_NAME 질의 실패.</summary>
    QueryFailed,
    /// <summary>열 질의 실패.</summary>
    ColumnQueryFailed,
    /// <summary>알 수 없음 — 아직 발급 전.</summary>
    NotQueried,
    /// <summary>일부 해석됨(애매 제외) — 사후 플래그 전용.</summary>
    PartiallyResolved,
    /// <summary>소유자 후보가 둘 이상.</summary>
    AmbiguousOwner,
    /// <summary>DESCRIBE 미지원 타입(REF CURSOR 등).</summary>
    DescribeUnsupported,
    /// <summary>동명 열 위치 불일치, 사후 플래그 전용.</summary>
    OrdinalMismatch,
}
