/*
 * Holds two fixed lists that an editor can offer as Informix SQL completions. The first holds
 * keyword, catalog-table and function-template strings; the second holds short triggers paired
 * with multi-line templates. Both are built once by static property initializers and wrapped with
 * AsReadOnly, so readers cannot add or remove entries through the returned interface. Nothing here
 * filters, ranks or matches entries.
 */
using MelraFen.Abstractions;

namespace MelraFen.Providers.Informix;

/// <summary>
/// Informix 완성목록이에요.
/// </summary>
public static class InformixCompletionLists
{
    /// <summary>
    /// Entries are inserted verbatim, so their spacing matters. Templates such as "CASE WHEN  THEN
    /// ELSE  END" or "SUBSTRING(  FROM 1 FOR 10)" keep double spaces as blank slots to fill.
    /// Entries like "DATABASE " or "EXECUTE PROCEDURE " end with a space so typing can go straight
    /// on. Multi-word phrases and qualified names such as "sysmaster:syssessions" are single
    /// entries. Row limits like "FIRST 100" carry fixed numbers.
    /// </summary>
    public static IReadOnlyList<string> Keywords { get; } = new List<string>
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS", "BETWEEN", "LIKE", "MATCHES",
        "ORDER BY", "GROUP BY", "HAVING", "DISTINCT", "UNION", "UNION ALL", "INTERSECT", "EXCEPT",
        "INSERT INTO", "UPDATE", "DELETE FROM", "MERGE INTO", "CREATE TABLE", "ALTER TABLE", "DROP TABLE",
        "CREATE INDEX", "CREATE VIEW", "JOIN", "INNER JOIN", "LEFT JOIN", "LEFT OUTER JOIN",
        "RIGHT OUTER JOIN", "CROSS JOIN", "ON", "SET", "VALUES", "AS", "WITH",
        "COMMIT WORK", "ROLLBACK WORK", "SAVEPOINT",
        "FIRST 100", "FIRST 1", "SKIP 0 FIRST 100", "SELECT FIRST 100 * FROM ",
        "sysmaster:sysdual", "SELECT 1 FROM sysmaster:sysdual",
        "USER", "TODAY", "CURRENT YEAR TO SECOND", "CURRENT YEAR TO FRACTION(5)",
        "DATABASE ", "SET EXPLAIN ON", "SET EXPLAIN ON AVOID_EXECUTE", "SET ISOLATION TO DIRTY READ",
        "SET LOCK MODE TO WAIT 5",   // 락 대기 타임아웃 설정
        "EXECUTE PROCEDURE ", "EXECUTE FUNCTION ",
        "UPDATE STATISTICS HIGH FOR TABLE ", "UPDATE STATISTICS MEDIUM FOR TABLE ",   // 옵티마이저 통계
        "FRAGMENT BY ROUND ROBIN", "FRAGMENT BY EXPRESSION",   // 단편화
        "SERIAL", "BIGSERIAL", "LVARCHAR", "NVARCHAR", "BOOLEAN", "INTERVAL",
        "systables", "syscolumns", "sysviews", "sysindexes", "sysindices", "sysconstraints",
        "sysreferences", "syschecks", "systriggers", "systrigbody", "sysprocedures", "sysprocbody",
        "syssynonyms", "syssyntable", "sysdepend", "sysfragments", "sysusers", "systabauth",
        "syscolauth", "sysobjstate", "sysmaster:syssessions", "sysmaster:syslocks",
        "sysmaster:sysptprof", "sysmaster:syssqlstat", "sysmaster:sysvpprof", "sysmaster:sysdbspaces",
        "sysadmin:ph_task", "sysadmin:ph_run",
        "COUNT(*)", "COUNT(DISTINCT ", "SUM(", "AVG(", "MIN(", "MAX(",
        "NVL(", "COALESCE(", "NULLIF(", "DECODE(", "CASE WHEN  THEN  ELSE  END",
        "ROW_NUMBER() OVER (PARTITION BY  ORDER BY )", "RANK() OVER (PARTITION BY  ORDER BY )",
        "DENSE_RANK() OVER (PARTITION BY  ORDER BY )", "LAG( , 1) OVER (ORDER BY )",
        "LEAD( , 1) OVER (ORDER BY )",
        "TO_CHAR( , '%Y-%m-%d %H:%M:%S')", "TO_DATE( , '%Y-%m-%d')", "MDY( , , )", "DATE( )",
        "DAY( )", "MONTH( )", "YEAR( )", "WEEKDAY( )", "EXTEND( , YEAR TO SECOND)", "UNITS DAY",
        "UNITS MONTH",
        "CAST( AS VARCHAR(100))", "CAST( AS INTEGER)", "CAST( AS DECIMAL(10,2))",
        "ROUND(", "TRUNC(", "ABS(", "POW(", "SQRT(", "MOD( , )",
        "SUBSTR( , 1, 10)", "SUBSTRING(  FROM 1 FOR 10)", "INSTR( , '')", "LENGTH(", "UPPER(", "LOWER(",
        "TRIM(", "LPAD( , 10, ' ')", "RPAD( , 10, ' ')", "REPLACE( , '', '')", "HEX( )",
        "DBINFO('sqlca.sqlerrd1')", "DBINFO('dbname')",
    }.AsReadOnly();

    /// <summary>
    /// Each SqlSnippet pairs a short trigger with a body that uses "\n" for line breaks and leaves
    /// empty slots after FROM, WHERE, SET and VALUES. The "top" and "pag" bodies use the same FIRST
    /// and SKIP row limit of 100 as the keyword list. The INSERT, UPDATE and DELETE bodies end with
    /// ";", but the SELECT ones do not. Every trigger in this list is distinct.
    /// </summary>
    public static IReadOnlyList<SqlSnippet> Snippets { get; } = new List<SqlSnippet>
    {
        new("sel",  "SELECT *\nFROM \nWHERE "),
        new("selc", "SELECT COUNT(*)\nFROM \nWHERE "),
        new("ins",  "INSERT INTO  ()\nVALUES ();"),
        new("upd",  "UPDATE \nSET \nWHERE ;"),
        new("del",  "DELETE FROM \nWHERE ;"),
        new("top",  "SELECT FIRST 100 *\nFROM \nWHERE \nORDER BY "),
        new("pag",  "SELECT SKIP 0 FIRST 100 *\nFROM \nWHERE \nORDER BY "),
    }.AsReadOnly();
}
