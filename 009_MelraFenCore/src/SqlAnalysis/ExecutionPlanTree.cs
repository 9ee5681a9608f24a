using System;
using System.Collections.Generic;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// 실행 계획 트리 노드 (SSMS 쿼리 플랜 뷰)
/// DBMS_XPLAN 실행 계획의 한 단계
/// </summary>
public class ExecutionPlanNode
{
    /// <summary>Id 컬럼 (0=루트)</summary>
    public int Id { get; set; }

    /// <summary>ParentId (-1=루트)</summary>
    public int ParentId { get; set; }

    /// <summary>Depth (들여쓰기 레벨)</summary>
    public int Depth { get; set; }

    /// <summary>Operation (예: TABLE ACCESS, HASH JOIN, INDEX)</summary>
    public string Operation { get; set; } = string.Empty;

    /// <summary>Options (예: BY INDEX ROWID, FULL, ORDER BY)</summary>
    public string Options { get; set; } = string.Empty;

    /// <summary>Name (테이블/인덱스 이름)</summary>
    public string ObjectName { get; set; } = string.Empty;

    /// <summary>ObjectType (예: TABLE, INDEX UNIQUE)</summary>
    public string ObjectType { get; set; } = string.Empty;

    /// <summary>추정 행 수</summary>
    public long? Cardinality { get; set; }

    /// <summary>추정 바이트 수</summary>
    public long? Bytes { get; set; }

    /// <summary>추정 비용</summary>
    public long? Cost { get; set; }

    /// <summary>CPU 비용</summary>
    public long? CpuCost { get; set; }

    /// <summary>I/O 비용</summary>
    public long? IoCost { get; set; }

    /// <summary>Access Predicates (조인 조건 등)</summary>
    public string AccessPredicates { get; set; } = string.Empty;

    /// <summary>Filter Predicates (WHERE 조건)</summary>
    public string FilterPredicates { get; set; } = string.Empty;

    /// <summary>자식 노드</summary>
    public List<ExecutionPlanNode> Children { get; } = new List<ExecutionPlanNode>();

    /// <summary>전체 테이블 스캔 여부</summary>
    public bool IsFullTableScan =>
        Operation == "TABLE ACCESS" && Options == "FULL";

    /// <summary>인덱스 스캔 여부</summary>
    public bool IsIndexScan =>
        Operation == "INDEX";

    /// <summary>Nested Loop Join 여부</summary>
    public bool IsNestedLoop =>
        Operation == "NESTED LOOPS";

    /// <summary>Hash Join 여부</summary>
    public bool IsHashJoin =>
        Operation == "HASH JOIN";

    /// <summary>그리드에 표시될 실행 계획 단계 표시 이름 (TABLE ACCESS (FULL) USER_TABLES)</summary>
    public string DisplayName
    {
        get
        {
            // Options decides which of two layouts is used. With Operation "SORT", Options "ORDER
            // BY" and an empty ObjectName, the result is "SORT (ORDER BY)", because Trim drops the
            // trailing space left by the empty name.
            if (!string.IsNullOrEmpty(Options))
                return $"{Operation} ({Options}) {ObjectName}".Trim();
            // With no Options there are no parentheses, so "VIEW" and an empty ObjectName gives
            // "VIEW".
            return $"{Operation} {ObjectName}".Trim();
        }
    }

    /// <summary>SSMS 스타일 자연어 해설 (영문 Operation 코드를 친절한 문장으로 변환)</summary>
    public string KoreanExplanation
    {
        get
        {
            // Both codes are upper-cased before matching, so "table access" and "Full" still hit
            // the same case as "TABLE ACCESS", "FULL".
            var op  = Operation.ToUpperInvariant();
            var opt = Options.ToUpperInvariant();
            // Cases are tried from the top. A pair with no specific entry falls back to the raw
            // text, so unknown steps still show something.
            return (op, opt) switch
            {
                ("TABLE ACCESS", "FULL")                => "테이블 전체를 처음부터 끝까지 읽음 (인덱스 미사용 — 느릴 수 있음)",
                ("TABLE ACCESS", "BY INDEX ROWID")      => "인덱스로 행 위치를 찾은 뒤 테이블에서 가져옴",
                ("TABLE ACCESS", "BY INDEX ROWID BATCHED") => "인덱스로 여러 행 위치를 묶어서 테이블에서 가져옴 (효율적)",
                ("INDEX", "RANGE SCAN")                 => "인덱스를 범위로 스캔 — 조건에 해당하는 여러 행을 검색",
                ("INDEX", "UNIQUE SCAN")                => "인덱스에서 딱 한 행만 찾음 (가장 빠른 방법)",
                ("INDEX", "FAST FULL SCAN")             => "인덱스 전체를 빠르게 읽음 (테이블 액세스 없음)",
                ("INDEX", "SKIP SCAN")                  => "복합 인덱스의 선두 컬럼 없이 스캔 (부분 최적화)",
                ("NESTED LOOPS", _)                     => "두 결과를 중첩 반복으로 조인 — 작은 테이블에 유리",
                ("HASH JOIN", _)                        => "해시 테이블을 만들어 조인 — 대용량 테이블에 유리",
                ("MERGE JOIN", _)                       => "두 결과를 정렬 후 병합 조인",
                ("SORT", "AGGREGATE")                   => "집계 함수(COUNT, SUM 등) 계산을 위한 정렬",
                ("SORT", "ORDER BY")                    => "ORDER BY 절에 따라 결과를 정렬",
                ("SORT", "GROUP BY")                    => "GROUP BY 절에 따라 행을 그룹화",
                ("FILTER", _)                           => "조건에 맞는 행만 통과시킴",
                ("VIEW", _)                             => "뷰(가상 테이블)를 내부적으로 실행",
                ("COUNT", _)                            => "전체 행 수를 셈",
                ("COUNT STOPKEY", _)                    => "ROWNUM 등 행 수 제한 조건이 있어 일찍 멈춤",
                ("SEQUENCE", _)                         => "시퀀스에서 다음 값을 가져옴",
                _ => string.IsNullOrEmpty(Options) ? Operation : $"{Operation} ({Options})"
            };
        }
    }

    /// <summary>속도에 따른 강조색</summary>
    public string RowHighlightColor => (Operation.ToUpperInvariant(), Options.ToUpperInvariant()) switch
    {
        ("TABLE ACCESS", "FULL")        => "#33E05252",   // 빨간 — 전체 스캔 경고
        ("INDEX", "UNIQUE SCAN")        => "#2244BB44",   // 초록 — 가장 빠름
        ("INDEX", "RANGE SCAN")         => "#221E90FF",   // 파랑 — 양호
        ("NESTED LOOPS", _)             => "#22F5A623",   // 오렌지 — 소규모 조인
        ("HASH JOIN", _)                => "#222196F3",   // 파랑 — 대용량 조인
        _                               => "Transparent"
    };
}

/// <summary>DBMS_XPLAN 기반 실행 계획 트리</summary>
public class ExecutionPlanTree
{
    /// <summary>루트 노드 (SELECT STATEMENT 등)</summary>
    public ExecutionPlanNode? Root { get; set; }

    /// <summary>총 비용</summary>
    public long TotalCost { get; set; }

    /// <summary>파싱된 전체 노드</summary>
    public List<ExecutionPlanNode> AllNodes { get; set; } = new();

    /// <summary>원본 DBMS_XPLAN 출력 텍스트</summary>
    public string RawText { get; set; } = string.Empty;
}
