using System.Collections.Generic;

namespace MelraFen.UI.ViewModels;

/// <summary>SQL 토너먼트 예제 하나 — 이름·설명(언어 키와 기본 글)과 기준(고치기 전) SQL.</summary>
public sealed record SqlTournamentSampleExample(
    string NameKey,
    string NameFallback,
    string DescKey,
    string DescFallback,
    string Sql);

/// <summary>
/// SQL 토너먼트 예제 목록. 예제는 모두 예제용 참조 표(ot_orders · ot_bad_cust, 인덱스 ix_ord_dt · ix_ord_cust ·
/// ix_ord_status · ix_bad_cust)에 대해 돌고, 정적 분석이 짚는 흔한 모양(인덱스 열 가공, 암묵적 형 변환, NOT IN,
/// 앞쪽 와일드카드, 날짜를 문자로 비교)을 하나씩 담는다 — 후보 생성이 그 짚음에서 대안을 만든다.
/// </summary>
public static class SqlTournamentSampleCatalog
{
    /// <summary>예제가 가정하는 표(대문자, USER_TABLES 이름).</summary>
    public static IReadOnlyList<string> RequiredTableNames { get; } = new[] { "OT_ORDERS", "OT_BAD_CUST" };

    public static IReadOnlyList<SqlTournamentSampleExample> All { get; } = new[]
    {
        new SqlTournamentSampleExample(
            "Sample_Tournament_FuncOnColumn_Name", "인덱스 열에 함수",
            "Sample_Tournament_FuncOnColumn_Desc", "주문일에 TO_CHAR 를 씌워 ix_ord_dt 를 못 타요",
            "SELECT order_id, cust_no, amount\n  FROM ot_orders\n WHERE TO_CHAR(order_dt, 'YYYYMM') = '202403'"),
        new SqlTournamentSampleExample(
            "Sample_Tournament_ImplicitConversion_Name", "암묵적 형 변환",
            "Sample_Tournament_ImplicitConversion_Desc", "문자 열 cust_no 를 숫자와 비교해 ix_ord_cust 를 못 타요",
            "SELECT order_id, order_dt, amount\n  FROM ot_orders\n WHERE cust_no = 100097"),
        new SqlTournamentSampleExample(
            "Sample_Tournament_NotIn_Name", "NOT IN 서브쿼리",
            "Sample_Tournament_NotIn_Desc", "불량 고객을 NOT IN 으로 빼요 — NOT EXISTS 와 겨뤄 봐요",
            "SELECT o.order_id, o.cust_no, o.amount\n  FROM ot_orders o\n WHERE o.cust_no NOT IN (SELECT b.cust_no FROM ot_bad_cust b WHERE b.use_yn = 'Y')"),
        new SqlTournamentSampleExample(
            "Sample_Tournament_LeadingWildcard_Name", "앞쪽 와일드카드",
            "Sample_Tournament_LeadingWildcard_Desc", "LIKE '%값' 은 인덱스를 못 타요",
            "SELECT order_id, cust_no\n  FROM ot_orders\n WHERE cust_no LIKE '%097'"),
        new SqlTournamentSampleExample(
            "Sample_Tournament_DateAsText_Name", "날짜를 문자로 비교",
            "Sample_Tournament_DateAsText_Desc", "날짜를 문자로 바꿔 범위를 비교해요 — 날짜 범위 조건과 겨뤄 봐요",
            "SELECT COUNT(*) AS cnt, SUM(amount) AS total\n  FROM ot_orders\n WHERE TO_CHAR(order_dt, 'YYYY-MM-DD') BETWEEN '2024-01-01' AND '2024-01-31'"),
    };
}
