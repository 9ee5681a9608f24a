using System.Collections.Generic;
using System.Linq;
using MelraFen.Abstractions;

namespace MelraFen.Providers.MySql;

/// <summary>
/// MySQL 편집기 자동 완성 후보 목록.
/// </summary>
public static class MySqlCompletionLists
{
    /// <summary>
    /// 자동 완성에 내놓는 키워드·함수 후보.
    /// </summary>
    public static IReadOnlyList<string> Keywords { get; } = new List<string>
    {
        // ---- 명령
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS", "BETWEEN", "LIKE",
        "ORDER BY", "GROUP BY", "HAVING", "DISTINCT",
        "UNION", "UNION ALL", "INTERSECT", "EXCEPT",

        // ---- DML·DDL
        "INSERT INTO", "UPDATE", "DELETE FROM", "REPLACE INTO", "TRUNCATE TABLE",
        "CREATE TABLE", "ALTER TABLE", "DROP TABLE", "CREATE INDEX", "CREATE VIEW",

        // ---- 조인
        "JOIN", "INNER JOIN", "LEFT JOIN", "LEFT OUTER JOIN", "RIGHT JOIN", "CROSS JOIN",
        "STRAIGHT_JOIN", "ON", "SET", "VALUES", "INTO", "AS", "WITH", "WITH RECURSIVE",

        // ---- 트랜잭션
        "COMMIT", "ROLLBACK", "SAVEPOINT", "START TRANSACTION",

        // ---- MySQL 전용 꼬리
        "LIMIT", "OFFSET", "ON DUPLICATE KEY UPDATE", "AUTO_INCREMENT", "ENGINE=InnoDB",

        // ---- 시스템을 조회.
        "SHOW TABLES", "SHOW COLUMNS FROM", "SHOW CREATE TABLE", "SHOW INDEX FROM",
        "SHOW PROCESSLIST", "SHOW VARIABLES LIKE", "SHOW STATUS LIKE", "DESCRIBE", "EXPLAIN",
        "EXPLAIN ANALYZE", "ANALYZE TABLE", "OPTIMIZE TABLE",

        // ---- 집계
        "COUNT(*)", "COUNT(DISTINCT ", "SUM(", "AVG(", "MIN(", "MAX(", "GROUP_CONCAT(",
        "JSON_EXTRACT(", "JSON_UNQUOTE(",

        // ---- 조건식·NULL 대체
        "IFNULL(", "NULLIF(", "COALESCE(", "IF( , , )",
        "CASE WHEN  THEN  ELSE  END",
        "ROW_NUMBER() OVER (PARTITION BY  ORDER BY )",
        "RANK() OVER (PARTITION BY  ORDER BY )",
        "DENSE_RANK() OVER (PARTITION BY  ORDER BY )",
        "LAG( , 1) OVER (ORDER BY )",
        "LEAD( , 1) OVER (ORDER BY )",

        // ---- 날짜·시간
        "NOW()", "CURDATE()", "CURTIME()", "CURRENT_TIMESTAMP",
        "DATE_FORMAT(date, '%Y-%m-%d')", "DATE_FORMAT(date, '%Y-%m-%d %H:%i:%s')", "STR_TO_DATE(string, '%Y-%m-%d')",
        "DATE_ADD(date, INTERVAL 1 DAY)", "DATE_SUB(date, INTERVAL 1 MONTH)", "DATEDIFF(date1, date2)",
        "TIMESTAMPDIFF(SECOND, start, end)", "LAST_DAY(date)",

        // ---- 문자·수
        "ROUND(", "CEIL(", "FLOOR(", "ABS(", "MOD(", "POWER(", "SQRT(", "SUBSTRING(string, start, length)",
        "LOCATE(substr, string)", "LENGTH(", "CHAR_LENGTH(", "UPPER(", "LOWER(", "TRIM(", "LTRIM(", "RTRIM(",
        "CONCAT( , )", "CONCAT_WS(', ', , )", "REPLACE(string, from, to)", "LPAD(string, n, ' ')", "RPAD(",
        "REGEXP_REPLACE(", "REGEXP_SUBSTR(", "REGEXP_LIKE(",

        // ---- 버전·컨텍스트
        "DATABASE()", "CURRENT_USER()", "VERSION()", "DUAL",
    }.AsReadOnly();

    /// <summary>
    /// 자동 완성에 내놓는 스니펫(단축어와 펼칠 글).
    /// </summary>
    public static IReadOnlyList<SqlSnippet> Snippets { get; } = new List<SqlSnippet>
    {
        new("sel", "SELECT *\nFROM \nWHERE "),
        new("selc", "SELECT COUNT(*)\nFROM \nWHERE "),
        new("ins", "INSERT INTO  ()\nVALUES ();"),
        new("upd", "UPDATE \nSET \nWHERE ;"),
        new("del", "DELETE FROM \nWHERE ;"),
        new("cte", "WITH cte AS (\n  SELECT *\n  FROM \n  WHERE \n)\nSELECT *\nFROM cte;"),
        new("pag", "SELECT *\nFROM \nWHERE \nORDER BY id\nLIMIT 50 OFFSET 0;"),
    }.AsReadOnly();
}
