/*
 * Models one row of an Oracle execution plan and the tree built from those rows. Each node keeps
 * the raw plan columns plus a Children list. It derives display values from Operation and Options:
 * flags for common operations, a display name, a Korean explanation and a highlight colour.
 * ExecutionPlanTree bundles the root, a flat list of nodes, a total cost and the raw plan text.
 */
using System.Collections.Generic;

namespace MelraFen.Core.Models;

/// <summary>
/// 실행 계획 노드 (EXPLAIN PLAN 또는 DBMS_XPLAN.DISPLAY_CURSOR 결과의 각 행)
/// </summary>
public class ExecutionPlanNode
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public int Depth { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string Options { get; set; } = string.Empty;
    public string ObjectName { get; set; } = string.Empty;
    public string ObjectType { get; set; } = string.Empty;
    /// <summary>
    /// Null means no value was given, which is distinct from zero.
    /// </summary>
    public long? Cardinality { get; set; }
    public long? Bytes { get; set; }
    public long? Cost { get; set; }
    public long? CpuCost { get; set; }
    public long? IoCost { get; set; }
    public string AccessPredicates { get; set; } = string.Empty;
    public string FilterPredicates { get; set; } = string.Empty;
    /// <summary>
    /// Children is get-only, so builders add to this list rather than replace it.
    /// </summary>
    public List<ExecutionPlanNode> Children { get; } = new();

    /// <summary>Full Table Scan 여부 (성능 경고)</summary>
    public bool IsFullTableScan =>
        Operation == "TABLE ACCESS" && Options == "FULL";

    /// <summary>Index Scan 여부</summary>
    public bool IsIndexScan =>
        Operation == "INDEX";

    /// <summary>Nested Loop Join 여부</summary>
    public bool IsNestedLoop =>
        Operation == "NESTED LOOPS";

    /// <summary>Hash Join 여부</summary>
    public bool IsHashJoin =>
        Operation == "HASH JOIN";

    /// <summary>화면 표시용 노드명 (Operation + Options)</summary>
    public string DisplayName =>
        string.IsNullOrEmpty(Options)
            ? $"{Operation} {ObjectName}".Trim()
            : $"{Operation} ({Options}) {ObjectName}".Trim();

    /// <summary>
    /// 초보자 친화적 한국어 설명.
    /// 오라클 실행 계획의 각 노드 유형을 쉽게 설명.
    /// </summary>
    public string KoreanExplanation
    {
        get
        {
            // Both parts are uppercased before matching, so 'index' with 'range scan' gets the
            // same text as 'INDEX' with 'RANGE SCAN'; the Is* flags above compare exactly and do
            // not do this.
            var op = Operation.ToUpperInvariant();
            var opts = Options.ToUpperInvariant();
            // Patterns are tried from top to bottom, and '_' accepts any Options value. Anything
            // unmatched falls back to 'Operation (Options)' with its casing unchanged; for
            // example, 'UPDATE' with empty Options gives just 'UPDATE'.
            return (op, opts) switch
            {
                ("TABLE ACCESS", "FULL") =>
                    "테이블 전체를 처음부터 끝까지 읽음 (인덱스 미사용 — 느릴 수 있음)",

                ("TABLE ACCESS", "BY INDEX ROWID") =>
                    "인덱스로 행 위치를 찾은 뒤 테이블에서 가져옴",

                ("TABLE ACCESS", "BY INDEX ROWID BATCHED") =>
                    "인덱스로 여러 행 위치를 묶어서 테이블에서 가져옴 (효율적)",

                ("INDEX", "RANGE SCAN") =>
                    "인덱스를 범위로 스캔 — 조건에 해당하는 여러 행을 검색",

                ("INDEX", "UNIQUE SCAN") =>
                    "인덱스에서 딱 한 행만 찾음 (가장 빠른 방법)",

                ("INDEX", "FAST FULL SCAN") =>
                    "인덱스 전체를 빠르게 읽음 (테이블 액세스 없음)",

                ("INDEX", "SKIP SCAN") =>
                    "복합 인덱스의 선두 컬럼 없이 스캔 (부분 최적화)",

                ("NESTED LOOPS", _) =>
                    "두 결과를 중첩 반복으로 조인 — 작은 테이블에 유리",

                ("HASH JOIN", _) =>
                    "해시 테이블을 만들어 조인 — 대용량 테이블에 유리",

                ("MERGE JOIN", _) =>
                    "두 결과를 정렬 후 병합 조인",

                ("SORT", "AGGREGATE") =>
                    "집계 함수(COUNT, SUM 등) 계산을 위한 정렬",

                ("SORT", "ORDER BY") =>
                    "ORDER BY 절에 따라 결과를 정렬",

                ("SORT", "GROUP BY") =>
                    "GROUP BY 절에 따라 행을 그룹화",

                ("FILTER", _) =>
                    "조건에 맞는 행만 통과시킴",

                ("VIEW", _) =>
                    "뷰(가상 테이블)를 내부적으로 실행",

                ("COUNT", _) =>
                    "전체 행 수를 셈",

                ("COUNT STOPKEY", _) =>
                    "ROWNUM 등 행 수 제한 조건이 있어 일찍 멈춤",

                ("SEQUENCE", _) =>
                    "시퀀스에서 다음 값을 가져옴",

                _ => string.IsNullOrEmpty(Options) ? Operation : $"{Operation} ({Options})"
            };
        }
    }

    /// <summary>
    /// 행 위험도에 따른 배경 강조 색상.
    /// Full Scan = 경고(빨강), Index = 안전(녹색/파랑), 기타 = 투명.
    /// </summary>
    public string RowHighlightColor
    {
        get
        {
            var op = Operation.ToUpperInvariant();
            var opts = Options.ToUpperInvariant();
            // Values are #AARRGGBB hex strings with alpha 0x22 or 0x33 out of 0xFF, or the named
            // colour Transparent; for example, #33E05252 is a faint red.
            return (op, opts) switch
            {
                ("TABLE ACCESS", "FULL") => "#33E05252",
                ("INDEX", "UNIQUE SCAN") => "#2244BB44",
                ("INDEX", "RANGE SCAN")  => "#221E90FF",
                ("NESTED LOOPS", _)      => "#22F5A623",
                ("HASH JOIN", _)         => "#222196F3",
                _                        => "Transparent"
            };
        }
    }
}

/// <summary>
/// 전체 실행 계획 트리 (루트 노드와 하위 노드 포함)
/// </summary>
public class ExecutionPlanTree
{
    /// <summary>
    /// Root and AllNodes are set independently; this class does not derive one from the other.
    /// </summary>
    public ExecutionPlanNode? Root { get; set; }
    public List<ExecutionPlanNode> AllNodes { get; set; } = new();
    public long TotalCost { get; set; }
    public string RawText { get; set; } = string.Empty;
}
