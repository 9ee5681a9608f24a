using System.Collections.Generic;
using MelraFen.Abstractions;

namespace MelraFen.Providers.MSSql
{
    /// <summary>MSSQL 핵심 키워드·식과 입력 단위를 담은 자동 완성 정적 목록이에요.</summary>
    public static class MsSqlCompletionLists
    {
        /// <summary>T-SQL 핵심 키워드·식·시스템 개체 목록이에요.</summary>
        public static IReadOnlyList<string> Keywords { get; } =
        [
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN",
            "EXISTS", "BETWEEN", "LIKE", "ORDER BY", "GROUP BY",
            "HAVING", "DISTINCT", "UNION", "UNION ALL", "INTERSECT",
            "EXCEPT",
            "INSERT INTO", "UPDATE", "DELETE FROM", "MERGE",
            "TRUNCATE TABLE",
            "CREATE TABLE", "ALTER TABLE", "DROP TABLE", "CREATE INDEX",
            "CREATE VIEW",
            "JOIN", "INNER JOIN", "LEFT JOIN", "LEFT OUTER JOIN",
            "RIGHT JOIN", "CROSS JOIN", "CROSS APPLY", "OUTER APPLY",
            "ON", "SET", "VALUES", "INTO", "AS", "WITH",
            "BEGIN TRANSACTION", "COMMIT", "ROLLBACK", "SAVE TRANSACTION",
            // MSSQL 전용 행 제한·힌트·시스템 인수
            "TOP (100)", "TOP (100) PERCENT",
            "OFFSET 0 ROWS FETCH NEXT 50 ROWS ONLY",
            "WITH (NOLOCK)", "OPTION (RECOMPILE)",
            "OUTPUT INSERTED.*",
            "IDENTITY(1,1)",
            "SCOPE_IDENTITY()", "@@ROWCOUNT", "@@VERSION", "@@SPID",
            // 저장 프로시저·진단
            "EXEC", "EXECUTE",
            "sp_helptext", "sp_who2", "DBCC SQLPERF(LOGSPACE)",
            "SET SHOWPLAN_XML ON", "SET STATISTICS IO ON",
            "SET STATISTICS TIME ON",
            // 시스템 뷰·메타데이터
            "sys.objects", "sys.tables", "sys.columns", "sys.schemas",
            "sys.indexes", "sys.sql_modules", "sys.synonyms",
            "sys.sequences", "sys.servers", "sys.dm_exec_requests",
            "sys.dm_exec_sessions", "sys.dm_os_wait_stats",
            "INFORMATION_SCHEMA.TABLES",
            "INFORMATION_SCHEMA.COLUMNS",
            "OBJECT_DEFINITION(OBJECT_ID(''))",
            "OBJECT_ID('')",
            "SCHEMA_NAME()", "DB_NAME()",
            // 집계·NULL 처리·창(window) 함수
            "COUNT(*)", "COUNT(DISTINCT ", "SUM(", "AVG(",
            "MIN(", "MAX(", "STRING_AGG( , ', ')",
            "ISNULL(", "NULLIF(", "COALESCE(", "IIF( , , )",
            "CASE WHEN  THEN  ELSE  END",
            "ROW_NUMBER() OVER (PARTITION BY  ORDER BY )",
            "RANK() OVER (PARTITION BY  ORDER BY )",
            "DENSE_RANK() OVER (PARTITION BY  ORDER BY )",
            "LAG( , 1) OVER (ORDER BY )",
            "LEAD( , 1) OVER (ORDER BY )",
            // 날짜·시간·형 변환
            "GETDATE()", "SYSDATETIME()", "GETUTCDATE()",
            "CURRENT_TIMESTAMP",
            "CONVERT(varchar, , 120)",
            "FORMAT( , 'yyyy-MM-dd')",
            "TRY_CONVERT(datetime, )", "TRY_CAST( AS int)",
            "CAST( AS nvarchar(100))",
            "DATEADD(DAY, 1, )", "DATEDIFF(DAY, , )",
            "DATEPART(YEAR, )", "EOMONTH( )",
            // 문자열·숫자 함수
            "ROUND(", "CEILING(", "FLOOR(", "ABS(", "POWER(", "SQRT(",
            "SUBSTRING( , 1, 10)", "CHARINDEX('', )", "PATINDEX('%%', )",
            "LEN(", "DATALENGTH(",
            "UPPER(", "LOWER(", "TRIM(", "LTRIM(", "RTRIM(",
            "REPLACE( , '', '')",
            "LEFT( , 10)", "RIGHT( , 10)", "REPLICATE('', 10)",
            // 세션·보안 식
            "SYSTEM_USER", "CURRENT_USER", "USER_NAME()",
            "SUSER_SNAME()", "HOST_NAME()"
        ];

        /// <summary>약어로 불러 쓰는 자동 완성 입력 단위 목록이에요.</summary>
        public static IReadOnlyList<SqlSnippet> Snippets { get; } =
        [
            new SqlSnippet(
                "sel",
                "SELECT *\nFROM \nWHERE "),
            new SqlSnippet(
                "selc",
                "SELECT COUNT(*)\nFROM \nWHERE "),
            new SqlSnippet(
                "ins",
                "INSERT INTO  ()\nVALUES ();"),
            new SqlSnippet(
                "upd",
                "UPDATE \nSET \nWHERE ;"),
            new SqlSnippet(
                "del",
                "DELETE FROM \nWHERE ;"),
            new SqlSnippet(
                "cte",
                "WITH cte AS (\n  SELECT *\n  FROM \n  WHERE \n)\nSELECT *\nFROM cte;"),
            // Oracle 의 ROWNUM/FETCH FIRST 와 달리 OFFSET…FETCH 는 ORDER BY 가 필요해요.
            new SqlSnippet(
                "pag",
                "SELECT *\nFROM \nWHERE \n"
                + "ORDER BY id\nOFFSET 0 ROWS FETCH NEXT 50 ROWS ONLY;"),
            new SqlSnippet(
                "top",
                "SELECT TOP (100) *\nFROM \nWHERE \nORDER BY ;")
        ];
    }
}
