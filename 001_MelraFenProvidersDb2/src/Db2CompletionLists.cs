/*
 * Supplies the fixed lists behind Db2 editor autocompletion: keyword, function and catalog-name
 * entries, and short trigger words that expand into multi-line statement templates. Both lists are
 * built once in static initializers and wrapped with AsReadOnly, so callers cannot add or remove
 * items. Db2SqlDialect hands them out through CompletionKeywords and CompletionSnippets.
 */
using MelraFen.Abstractions;

namespace MelraFen.Providers.Db2;

/// <summary>Db2 편집기 자동 완성 목록이에요.</summary>
public static class Db2CompletionLists
{
    /// <summary>
    /// Entries are inserted exactly as written, so many keep deliberate blanks or trailing spaces
    /// where the user types next, such as "CALL " or the gap before AS in "CAST( AS INTEGER)".
    /// Trimming them would change what lands in the editor. Multi-word items such as "ORDER BY"
    /// count as a single entry.
    /// </summary>
    public static IReadOnlyList<string> Keywords { get; } = new List<string>
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS", "BETWEEN", "LIKE",
        "ORDER BY", "GROUP BY", "HAVING", "DISTINCT", "UNION", "UNION ALL", "INTERSECT", "EXCEPT",
        "INSERT INTO", "UPDATE", "DELETE FROM", "MERGE INTO",
        "CREATE TABLE", "ALTER TABLE", "DROP TABLE", "CREATE INDEX", "CREATE VIEW",
        "JOIN", "INNER JOIN", "LEFT JOIN", "LEFT OUTER JOIN", "RIGHT OUTER JOIN", "CROSS JOIN", "ON",
        "SET", "VALUES", "AS", "WITH", "COMMIT", "ROLLBACK", "SAVEPOINT",
        "FETCH FIRST 100 ROWS ONLY", "FETCH FIRST 1 ROW ONLY", "WITH UR", "WITH CS", "OPTIMIZE FOR 1 ROW",
        "SYSIBM.SYSDUMMY1", "SELECT 1 FROM SYSIBM.SYSDUMMY1",
        "CURRENT SCHEMA", "CURRENT USER", "SESSION_USER", "CURRENT TIMESTAMP", "CURRENT DATE", "CURRENT TIME",
        "SET CURRENT SCHEMA ", "SET CURRENT PATH ", "CALL ", "EXPLAIN PLAN FOR ", "RUNSTATS ON TABLE ",
        "GENERATED ALWAYS AS IDENTITY", "NEXT VALUE FOR ", "PREVIOUS VALUE FOR ",
        "SYSCAT.TABLES", "SYSCAT.COLUMNS", "SYSCAT.VIEWS", "SYSCAT.INDEXES", "SYSCAT.INDEXCOLUSE",
        "SYSCAT.TABCONST", "SYSCAT.KEYCOLUSE", "SYSCAT.REFERENCES", "SYSCAT.TRIGGERS", "SYSCAT.ROUTINES",
        "SYSCAT.SCHEMATA", "SYSCAT.SEQUENCES", "SYSCAT.MODULES", "SYSCAT.TABDEP", "SYSCAT.ROUTINEDEP",
        "SYSCAT.INVALIDOBJECTS", "SYSCAT.TABLESPACES", "SYSCAT.NICKNAMES", "SYSCAT.SERVERS", "SYSCAT.DATAPARTITIONS",
        "SYSIBMADM.SNAPAPPL", "SYSIBMADM.ADMINTABINFO",
        "TABLE(MON_GET_CONNECTION(NULL, -2))", "TABLE(MON_GET_LOCKS(NULL, -2))",
        "TABLE(MON_GET_PKG_CACHE_STMT(NULL, NULL, NULL, -2))",
        "COUNT(*)", "COUNT(DISTINCT ", "SUM(", "AVG(", "MIN(", "MAX(", "LISTAGG( , ', ')",
        "COALESCE(", "NULLIF(", "DECODE(", "CASE WHEN  THEN  ELSE  END",
        "ROW_NUMBER() OVER (PARTITION BY  ORDER BY )", "RANK() OVER (PARTITION BY  ORDER BY )",
        "DENSE_RANK() OVER (PARTITION BY  ORDER BY )", "LAG( , 1) OVER (ORDER BY )", "LEAD( , 1) OVER (ORDER BY )",
        "TIMESTAMP_FORMAT( , 'YYYY-MM-DD HH24:MI:SS')", "VARCHAR_FORMAT( , 'YYYY-MM-DD')",
        "DATE( )", "TIMESTAMP( )", "DAYS( )", "TIMESTAMPDIFF( , )",
        "CAST( AS VARCHAR(100))", "CAST( AS INTEGER)", "CAST( AS DECIMAL(10,2))",
        "ROUND(", "CEILING(", "FLOOR(", "ABS(", "POWER(", "SQRT(",
        "SUBSTR( , 1, 10)", "POSSTR( , '')", "LOCATE('', )", "LENGTH(", "UPPER(", "LOWER(",
        "TRIM(", "LTRIM(", "RTRIM(", "REPLACE( , '', '')", "LEFT( , 10)", "RIGHT( , 10)",
        "REPEAT('', 10)", "HEX( )", "RAISE_ERROR('70001', '')",
    }.AsReadOnly();

    /// <summary>
    /// Each SqlSnippet pairs a short name with a template whose \n sequences become line breaks.
    /// The empty spots after FROM, WHERE and SET are where the user types the table and conditions.
    /// "top" ends with FETCH FIRST 100 ROWS ONLY, the same row-limit form that
    /// Db2SqlDialect.ApplyLimit builds.
    /// </summary>
    public static IReadOnlyList<SqlSnippet> Snippets { get; } = new List<SqlSnippet>
    {
        new("sel", "SELECT *\nFROM \nWHERE "),
        new("selc", "SELECT COUNT(*)\nFROM \nWHERE "),
        new("ins", "INSERT INTO  ()\nVALUES ();"),
        new("upd", "UPDATE \nSET \nWHERE ;"),
        new("del", "DELETE FROM \nWHERE ;"),
        new("cte", "WITH cte AS (\n  SELECT *\n  FROM \n  WHERE \n)\nSELECT *\nFROM cte;"),
        new("top", "SELECT *\nFROM \nWHERE \nORDER BY \nFETCH FIRST 100 ROWS ONLY"),
    }.AsReadOnly();
}
