/*
 * Holds the sources for SQL editor completion and turns a typed word into an ordered list of
 * SqlCompletionItem values. The sources are keywords, trigger-keyed snippets, table names and
 * per-table column lists. Keywords and snippets come either from the built-in static arrays,
 * through the parameterless constructor, or from an ISqlDialect; SetDialect can swap them later
 * without touching tables or columns. Table and column names are fed in separately through
 * SetTables/ReplaceTables and SetColumns/ClearColumns and are stored upper-cased, so every lookup
 * upper-cases its input to match. All column lookups go through FindColumns, and
 * GetColumnCompletions first resolves an alias against the SQL text.
 */
namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// Each instance keeps its own keyword and snippet references and its own table and column state;
/// only the static arrays and the description dictionary are shared by all instances.
/// </summary>
public sealed class SqlCompletionCatalog
{
    /// <summary>
    /// Built-in keyword list used by the parameterless constructor. Entries are matched by prefix
    /// and inserted as whole strings, including the blank gaps and open parentheses some of them
    /// contain.
    /// </summary>
    public static readonly string[] Keywords = new[]
    {
        // SQL
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS",
        "BETWEEN", "LIKE", "ORDER BY", "GROUP BY", "HAVING", "DISTINCT",
        "UNION", "UNION ALL", "MINUS", "INTERSECT",
        "INSERT INTO", "UPDATE", "DELETE FROM", "MERGE INTO", "TRUNCATE TABLE",
        "CREATE TABLE", "ALTER TABLE", "DROP TABLE", "CREATE INDEX",
        "CREATE VIEW", "CREATE OR REPLACE PROCEDURE", "CREATE OR REPLACE FUNCTION",
        "CREATE OR REPLACE PACKAGE", "CREATE OR REPLACE TRIGGER", "CREATE OR REPLACE TYPE",
        "JOIN", "INNER JOIN", "LEFT JOIN", "LEFT OUTER JOIN", "RIGHT JOIN", "FULL OUTER JOIN",
        "CROSS JOIN", "ON", "SET", "VALUES", "INTO", "AS", "WITH", "COMMIT", "ROLLBACK",
        "SAVEPOINT", "ROLLBACK TO",
        // PL/SQL
        "DECLARE", "BEGIN", "END", "EXCEPTION", "WHEN OTHERS THEN", "RAISE", "RAISE_APPLICATION_ERROR",
        "IS", "AS", "RETURN", "CURSOR", "OPEN", "FETCH", "CLOSE",
        "FOR", "LOOP", "END LOOP", "IF", "THEN", "ELSIF", "ELSE", "END IF",
        "WHILE", "EXIT WHEN",
        "TYPE", "RECORD", "TABLE OF", "INDEX BY", "VARRAY",
        "BULK COLLECT INTO", "FORALL", "EXECUTE IMMEDIATE",
        "DBMS_OUTPUT.PUT_LINE", "DBMS_OUTPUT.ENABLE",
        "PRAGMA EXCEPTION_INIT", "PRAGMA AUTONOMOUS_TRANSACTION",
        // AGG
        "COUNT(*)", "COUNT(DISTINCT ", "SUM(", "AVG(", "MIN(", "MAX(",
        "NVL(", "NVL2(", "DECODE(", "NULLIF(", "COALESCE(",
        "CASE WHEN  THEN  ELSE  END",
        "LISTAGG( , ',') WITHIN GROUP (ORDER BY )",
        // WIN
        "ROW_NUMBER() OVER (PARTITION BY  ORDER BY )",
        "RANK() OVER (PARTITION BY  ORDER BY )",
        "DENSE_RANK() OVER (PARTITION BY  ORDER BY )",
        "LAG( , 1) OVER (ORDER BY )",
        "LEAD( , 1) OVER (ORDER BY )",
        "FIRST_VALUE( ) OVER (PARTITION BY  ORDER BY )",
        "LAST_VALUE( ) OVER (PARTITION BY  ORDER BY  ROWS BETWEEN UNBOUNDED PRECEDING AND UNBOUNDED FOLLOWING)",
        "SUM() OVER (PARTITION BY  ORDER BY  ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW)",
        // DATE
        "TO_DATE(string, 'YYYY-MM-DD')", "TO_DATE(string, 'YYYY-MM-DD HH24:MI:SS')",
        "TO_CHAR(date, 'YYYY-MM-DD')", "TO_CHAR(date, 'YYYY-MM-DD HH24:MI:SS')",
        "TO_CHAR(number, 'FM999,999,990.00')", "TO_NUMBER(string, 'FM999,999,990.00')",
        "SYSDATE", "SYSTIMESTAMP", "CURRENT_DATE", "CURRENT_TIMESTAMP",
        "TRUNC(SYSDATE)", "TRUNC(SYSDATE,'MM')", "TRUNC(SYSDATE,'YYYY')",
        "ADD_MONTHS(date, n)", "MONTHS_BETWEEN(date1, date2)", "LAST_DAY(date)",
        "NEXT_DAY(date,'FRIDAY')",
        "ROUND(", "CEIL(", "FLOOR(", "ABS(", "MOD(", "POWER(", "SQRT(",
        "SUBSTR(string, start, length)", "INSTR(string, substr)", "LENGTH(", "UPPER(", "LOWER(",
        "INITCAP(", "TRIM(", "LTRIM(", "RTRIM(", "REPLACE(string, from, to)",
        "TRANSLATE(", "LPAD(string, n, ' ')", "RPAD(",
        "REGEXP_REPLACE(", "REGEXP_SUBSTR(", "REGEXP_INSTR(", "REGEXP_LIKE(",
        "ROWNUM", "ROWID", "LEVEL", "CONNECT BY", "START WITH", "PRIOR",
        "EXPLAIN PLAN FOR", "SELECT * FROM TABLE(DBMS_XPLAN.DISPLAY())",
        "DBMS_STATS.GATHER_TABLE_STATS(USER, 'TABLE_NAME')",
        "DBMS_LOCK.SLEEP(seconds)",
    };

    // ── Snippets ──────────────────────────────────────────────────────────────
    public static readonly (string Trigger, string Body)[] Snippets =
    {
        ("sel",
         "SELECT *\nFROM \nWHERE "),
        ("selc",
         "SELECT COUNT(*)\nFROM \nWHERE "),
        ("expl",
         "EXPLAIN PLAN FOR\nSELECT * FROM ;\nSELECT * FROM TABLE(DBMS_XPLAN.DISPLAY());"),
        ("ins",
         "INSERT INTO  ()\nVALUES ();"),
        ("upd",
         "UPDATE \nSET \nWHERE ;"),
        ("del",
         "DELETE FROM \nWHERE ;"),
        ("cte",
         "WITH CTE AS (\n  SELECT *\n  FROM \n  WHERE \n)\nSELECT *\nFROM CTE;"),
        ("rank",
         "SELECT t.*,\n       ROW_NUMBER() OVER (PARTITION BY  ORDER BY ) AS RN\nFROM  t\nWHERE ;"),
        ("stat",
         "SELECT table_name, num_rows, last_analyzed\nFROM   user_tables\nORDER  BY num_rows DESC;"),
        ("merge",
         "MERGE INTO target_table t\nUSING source_table s\n  ON (t.id = s.id)\nWHEN MATCHED THEN\n  UPDATE SET t.col1 = s.col1,\n             t.col2 = s.col2\nWHEN NOT MATCHED THEN\n  INSERT (id, col1, col2)\n  VALUES (s.id, s.col1, s.col2);"),
        ("pag",
         "SELECT *\nFROM (\n  SELECT t.*, ROW_NUMBER() OVER (ORDER BY id) AS rn\n  FROM   your_table t\n  WHERE  \n)\nWHERE rn BETWEEN :start_row AND :end_row;"),
        ("pivot",
         "SELECT *\nFROM (\n  SELECT category, month_col, amount\n  FROM   your_table\n)\nPIVOT (\n  SUM(amount)\n  FOR month_col IN ('JAN','FEB','MAR','APR','MAY','JUN')\n);"),
        ("hier",
         "SELECT LEVEL, LPAD(' ', (LEVEL-1)*2) || name AS name_tree, id, parent_id\nFROM   your_table\nSTART  WITH parent_id IS NULL\nCONNECT BY PRIOR id = parent_id\nORDER  SIBLINGS BY name;"),
        ("hint",
         "SELECT /*+ INDEX(t idx_name) */ *\nFROM   your_table t\nWHERE  ;"),
        ("plsql",
         "DECLARE\n  v_var  VARCHAR2(200);\n  v_num  NUMBER := 0;\nBEGIN\n  -- 코드\n  DBMS_OUTPUT.PUT_LINE('결과: ' || v_var);\nEXCEPTION\n  WHEN NO_DATA_FOUND THEN\n    DBMS_OUTPUT.PUT_LINE('데이터 없음');\n  WHEN OTHERS THEN\n    DBMS_OUTPUT.PUT_LINE('오류: ' || SQLERRM);\n    ROLLBACK;\n    RAISE;\nEND;\n/"),
        ("proc",
         "CREATE OR REPLACE PROCEDURE proc_name(\n  p_param1  IN  VARCHAR2,\n  p_param2  IN  NUMBER   DEFAULT NULL,\n  p_result  OUT VARCHAR2\n)\nIS\n  v_var  VARCHAR2(200);\nBEGIN\n  -- 코드\n  p_result := v_var;\nEXCEPTION\n  WHEN OTHERS THEN\n    p_result := SQLERRM;\n    ROLLBACK;\n    RAISE;\nEND proc_name;\n/"),
        ("func",
         "CREATE OR REPLACE FUNCTION func_name(\n  p_param1 IN VARCHAR2\n) RETURN VARCHAR2\nIS\n  v_result VARCHAR2(4000);\nBEGIN\n  -- 코드\n  RETURN v_result;\nEXCEPTION\n  WHEN NO_DATA_FOUND THEN\n    RETURN NULL;\n  WHEN OTHERS THEN\n    RAISE;\nEND func_name;\n/"),
        ("pkg",
         "CREATE OR REPLACE PACKAGE pkg_name AS\n  PROCEDURE proc1(p_in IN VARCHAR2, p_out OUT VARCHAR2);\n  FUNCTION  func1(p_in IN VARCHAR2) RETURN VARCHAR2;\nEND pkg_name;\n/\nCREATE OR REPLACE PACKAGE BODY pkg_name AS\n  PROCEDURE proc1(p_in IN VARCHAR2, p_out OUT VARCHAR2) IS\n  BEGIN\n    p_out := p_in;\n  END proc1;\n  FUNCTION func1(p_in IN VARCHAR2) RETURN VARCHAR2 IS\n  BEGIN\n    RETURN p_in;\n  END func1;\nEND pkg_name;\n/"),
        ("cur",
         "DECLARE\n  CURSOR c_data IS\n    SELECT col1, col2\n    FROM   your_table\n    WHERE  condition;\n  r_data c_data%ROWTYPE;\nBEGIN\n  FOR r_data IN c_data LOOP\n    DBMS_OUTPUT.PUT_LINE(r_data.col1 || ' / ' || r_data.col2);\n  END LOOP;\nEND;\n/"),
        ("exc",
         "EXCEPTION\n  WHEN NO_DATA_FOUND THEN\n    DBMS_OUTPUT.PUT_LINE('데이터 없음');\n  WHEN TOO_MANY_ROWS THEN\n    DBMS_OUTPUT.PUT_LINE('복수 행 반환 오류');\n  WHEN DUP_VAL_ON_INDEX THEN\n    DBMS_OUTPUT.PUT_LINE('중복 키 오류');\n  WHEN OTHERS THEN\n    DBMS_OUTPUT.PUT_LINE('오류코드: ' || SQLCODE || ' 메시지: ' || SQLERRM);\n    ROLLBACK;\n    RAISE;"),
        ("log",
         "DBMS_OUTPUT.PUT_LINE('[' || TO_CHAR(SYSDATE,'HH24:MI:SS') || '] ' || );"),
        ("bulk",
         "DECLARE\n  TYPE t_id_tab IS TABLE OF your_table.id%TYPE;\n  v_ids t_id_tab;\nBEGIN\n  SELECT id BULK COLLECT INTO v_ids\n  FROM   your_table\n  WHERE  condition;\n\n  FORALL i IN 1..v_ids.COUNT\n    UPDATE your_table\n    SET    status = 'Y'\n    WHERE  id = v_ids(i);\n\n  COMMIT;\nEND;\n/"),
        ("trx",
         "SAVEPOINT sp_before;\nBEGIN\n  -- DML 작업\n  COMMIT;\nEXCEPTION\n  WHEN OTHERS THEN\n    ROLLBACK TO sp_before;\n    DBMS_OUTPUT.PUT_LINE('롤백: ' || SQLERRM);\n    RAISE;\nEND;"),
        ("dyn",
         "DECLARE\n  v_sql  VARCHAR2(4000);\n  v_cnt  NUMBER;\nBEGIN\n  v_sql := 'SELECT COUNT(*) FROM ' || table_name || ' WHERE ' || condition;\n  EXECUTE IMMEDIATE v_sql INTO v_cnt;\n  DBMS_OUTPUT.PUT_LINE('건수: ' || v_cnt);\nEND;\n/"),
        ("seq",
         "SELECT your_sequence.NEXTVAL FROM DUAL;"),
    };

    // ── Keyword descriptions (목록 팝업에 설명+예시 표시) ─────────────────────
    // 쉬운 한글로 설명 + 코드 예시 → 초보자가 목록에서 바로 의미 파악
    public const string DefaultKeywordDescription = "Oracle SQL 키워드";
    /// <summary>
    /// GetCompletions looks this up by the keyword's full text, ignoring case, and a keyword with
    /// no entry shows DefaultKeywordDescription. Because the key must equal the whole entry, 'NVL('
    /// has a description but 'NVL2(' falls back to the default, and so does the TO_DATE entry that
    /// has the HH24:MI:SS format.
    /// </summary>
    public static readonly Dictionary<string, string> KeywordDescriptions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SELECT"] = "가져올 컬럼을 고르는 곳 — SELECT 컬럼1, 컬럼2 FROM ...",
            ["FROM"] = "데이터를 가져올 테이블 지정 — FROM 테이블명",
            ["WHERE"] = "조건에 맞는 행만 선택 — WHERE 컬럼 = 값",
            ["AND"] = "두 조건 모두 만족 — 조건1 AND 조건2",
            ["OR"] = "두 조건 중 하나라도 만족 — 조건1 OR 조건2",
            ["NOT"] = "조건을 반전 — NOT (조건)",
            ["ORDER BY"] = "결과 정렬 — ORDER BY 컬럼 ASC/DESC",
            ["GROUP BY"] = "같은 값끼리 묶어 집계 — GROUP BY 컬럼",
            ["HAVING"] = "GROUP BY 결과에 조건 추가 (WHERE 는 묶기 전, HAVING 은 묶은 후)",
            ["DISTINCT"] = "중복 행 제거 — SELECT DISTINCT 컬럼",
            ["JOIN"] = "두 테이블을 공통 컬럼으로 연결 — ON 뒤에 연결 조건",
            ["INNER JOIN"] = "두 테이블 모두에 있는 데이터만 가져옴",
            ["LEFT JOIN"] = "왼쪽 테이블 전체 + 오른쪽 일치 데이터",
            ["INSERT INTO"] = "새 행 추가 — INSERT INTO 테이블 (컬럼) VALUES (값)",
            ["UPDATE"] = "기존 데이터 수정 — UPDATE 테이블 SET 컬럼=값 WHERE 조건",
            ["DELETE FROM"] = "행 삭제 — WHERE 없으면 전체 삭제 주의!",
            ["COMMIT"] = "변경을 영구 저장 — 저장 버튼과 같아요",
            ["ROLLBACK"] = "COMMIT 전 변경 전부 취소 — 실수를 되돌려요",
            ["WITH"] = "임시 이름 붙인 서브쿼리(CTE) — 복잡한 쿼리를 읽기 쉽게 분리",
            ["DECLARE"] = "PL/SQL — 변수를 선언하는 블록. BEGIN 앞에 위치",
            ["BEGIN"] = "PL/SQL — 실제 코드 시작. 반드시 END; 로 닫기",
            ["EXCEPTION"] = "PL/SQL — 오류 처리 블록. WHEN 오류명 THEN 처리코드",
            ["CURSOR"] = "PL/SQL — SELECT 결과를 한 줄씩 읽는 책갈피",
            ["IF"] = "PL/SQL — 조건 분기. THEN ... END IF; 로 닫기",
            ["LOOP"] = "PL/SQL — 반복 실행. EXIT WHEN 조건 으로 멈춤",
            ["RETURN"] = "PL/SQL — 함수에서 값을 반환",
            ["NVL("] = "NULL 이면 기본값 반환 — NVL(컬럼, '기본값')",
            ["DECODE("] = "조건별 다른 값 반환 — DECODE(컬럼, 조건, 참값, 거짓값)",
            ["CASE WHEN  THEN  ELSE  END"] = "조건별 다른 값 반환 (더 유연한 DECODE 대안)",
            ["TO_DATE(string, 'YYYY-MM-DD')"] = "문자열 → 날짜 변환 — TO_DATE('2024-01-15', 'YYYY-MM-DD')",
            ["TO_CHAR(date, 'YYYY-MM-DD')"] = "날짜 → 문자열 변환 — TO_CHAR(SYSDATE, 'YYYY-MM-DD')",
            ["SYSDATE"] = "현재 날짜와 시간 반환 (Oracle 서버 시간)",
            ["ROWNUM"] = "Oracle 결과 행 번호 — WHERE ROWNUM <= 10 으로 행 수 제한",
            ["COUNT(*)"] = "전체 행 수 계산 (NULL 포함) — SELECT COUNT(*) FROM 테이블",
            ["SUM("] = "합계 계산 — SUM(컬럼)",
            ["AVG("] = "평균 계산 — AVG(컬럼)",
            ["MAX("] = "최대값 — MAX(컬럼)",
            ["MIN("] = "최소값 — MIN(컬럼)",
            ["SUBSTR(string, start, length)"] = "문자열 자르기 — SUBSTR('HELLO', 1, 3) → 'HEL'",
            ["LENGTH("] = "문자열 길이 — LENGTH('HELLO') → 5",
            ["UPPER("] = "대문자로 변환 — UPPER('hello') → 'HELLO'",
            ["LOWER("] = "소문자로 변환 — LOWER('HELLO') → 'hello'",
            ["TRIM("] = "앞뒤 공백 제거 — TRIM('  hi  ') → 'hi'",
            ["REPLACE(string, from, to)"] = "문자열 치환 — REPLACE('Hello', 'Hello', '안녕') → '안녕'",
            ["ROUND("] = "반올림 — ROUND(3.567, 2) → 3.57",
            ["TRUNC(SYSDATE)"] = "날짜에서 시간 제거 — 오늘 날짜만 남김",
            ["ROW_NUMBER() OVER (PARTITION BY  ORDER BY )"] = "그룹 내 행 번호 — 1,2,3... 중복없이",
            ["RANK() OVER (PARTITION BY  ORDER BY )"] = "그룹 내 순위 — 동점이면 같은 순위, 다음 번호 건너뜀",
            ["LISTAGG( , ',') WITHIN GROUP (ORDER BY )"] = "여러 행의 값을 하나의 문자열로 합치기",
            ["EXECUTE IMMEDIATE"] = "PL/SQL — 문자열로 만든 SQL을 실행 (동적 SQL)",
            ["DBMS_OUTPUT.PUT_LINE"] = "PL/SQL — 화면에 결과 출력 (디버그용 print)",
            ["BULK COLLECT INTO"] = "PL/SQL — 여러 행을 배열에 한 번에 담기 (빠름!)",
        };

    public SqlCompletionCatalog()
    {
        _keywords = Keywords;
        // Static fields are initialized before any instance constructor runs, and LegacySnippets
        // is declared after Snippets, so its conversion already sees the filled array.
        _snippets = LegacySnippets;
    }

    /// <summary>
    /// Stores whatever the dialect's two completion properties return, and GetCompletions reads
    /// those lists again on every call.
    /// </summary>
    public SqlCompletionCatalog(MelraFen.Abstractions.ISqlDialect dialect)
    {
        // A null dialect throws before any field is assigned, so construction fails here rather
        // than later inside GetCompletions.
        ArgumentNullException.ThrowIfNull(dialect);
        _keywords = dialect.CompletionKeywords;
        _snippets = dialect.CompletionSnippets;
    }

    /// <summary>
    /// Replaces only keywords and snippets; the tables and columns loaded so far stay in place
    /// across a dialect change.
    /// </summary>
    public void SetDialect(MelraFen.Abstractions.ISqlDialect dialect)
    {
        ArgumentNullException.ThrowIfNull(dialect);

        // dialect 에서 키워드/스니펫을 가져오다 예외가 나면 빈 목록으로 비운 뒤 다시 던진다.
        IReadOnlyList<string> keywords;
        // Both properties are read into locals so the fields change only after both reads succeed,
        // and the catalog never pairs one dialect's keywords with another dialect's snippets.
        IReadOnlyList<MelraFen.Abstractions.SqlSnippet> snippets;
        try
        {
            keywords = dialect.CompletionKeywords;
            snippets = dialect.CompletionSnippets;
        }
        catch
        {
            // After this, GetCompletions offers only tables and columns until a later SetDialect
            // succeeds.
            _keywords = Array.Empty<string>();
            _snippets = Array.Empty<MelraFen.Abstractions.SqlSnippet>();
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }

        _keywords = keywords;
        _snippets = snippets;
    }

    /// <summary>
    /// Current keyword and snippet sources for GetCompletions, assigned by both constructors and by
    /// SetDialect.
    /// </summary>
    private IReadOnlyList<string> _keywords;
    private IReadOnlyList<MelraFen.Abstractions.SqlSnippet> _snippets;

    /// <summary>
    /// Converts the built-in snippet tuples into SqlSnippet values once. Every instance created
    /// with the parameterless constructor shares the result.
    /// </summary>
    private static readonly IReadOnlyList<MelraFen.Abstractions.SqlSnippet> LegacySnippets =
        Snippets.Select(s => new MelraFen.Abstractions.SqlSnippet(s.Trigger, s.Body)).ToList().AsReadOnly();

    /// <summary>
    /// Upper-cased table names in the order they were added. Duplicates are kept because SetTables
    /// only appends.
    /// </summary>
    private readonly List<string> _tables = new();
    /// <summary>
    /// Column lists keyed by upper-cased table name. The dictionary uses the default ordinal
    /// comparer, so lookups ignore case only because SetColumns and FindColumns both upper-case the
    /// key.
    /// </summary>
    private readonly Dictionary<string, List<string>> _columns = new();

    /// <summary>
    /// 기존 테이블 목록에 추가합니다 (누적). 기존 동작 유지.
    /// </summary>
    public void SetTables(IEnumerable<string> tables)
        => _tables.AddRange(tables.Select(t => t.ToUpperInvariant()));

    /// <summary>
    /// 테이블 목록을 교체합니다 (클리어 후 재설정).
    /// 스키마 로드/리로드 시 사용 — 이전 데이터가 남지 않도록 합니다.
    /// </summary>
    public void ReplaceTables(IEnumerable<string> tables)
    {
        // Clearing first is what sets this apart from SetTables. Two SetTables calls with ["emp"]
        // list EMP twice, so it is offered twice; ReplaceTables leaves it once.
        _tables.Clear();
        SetTables(tables);
    }

    /// <summary>
    /// 컬럼 목록을 전체 초기화합니다.
    /// </summary>
    public void ClearColumns() => _columns.Clear();

    /// <summary>
    /// 테이블 컬럼 목록을 설정합니다 (덮어씁니다). 기존 동작 유지.
    /// </summary>
    public void SetColumns(string table, IEnumerable<string> columns)
        => _columns[table.ToUpperInvariant()] = columns.Select(c => c.ToUpperInvariant()).ToList();

    /// <summary>
    /// 지정한 테이블(또는 별칭)의 컬럼 완성 후보가 이미 로드됐는지 확인.
    /// </summary>
    public bool HasColumns(string table) => FindColumns(table) != null;

    /// <summary>
    /// qualifier 를 <see cref="SqlAliasResolver.Resolve"/> 로 해석한 뒤 테이블 컬럼 후보를 조회.
    /// 후보가 없으면 빈 리스트, 호출자는 <see cref="HasColumns"/> 로 로딩 여부 판단.
    /// </summary>
    public IReadOnlyList<SqlCompletionItem> GetColumnCompletions(string qualifier, string? sqlText = null)
    {
        var items = new List<SqlCompletionItem>();
        // When SqlAliasResolver.Resolve returns null, the raw qualifier is looked up instead, so a
        // table name typed directly still finds its columns.
        var normalized = SqlAliasResolver.Resolve(qualifier, sqlText) ?? qualifier;

        var cols = FindColumns(normalized);
        // No match returns the empty list created above.
        if (cols == null) return items;

        // Every column of the table is added with no filtering by typed text. The description is
        // the resolved name upper-cased, for example "EMP 컬럼".
        foreach (var col in cols)
            items.Add(new SqlCompletionItem(col, normalized.ToUpperInvariant() + " 컬럼", SqlCompletionKind.Column));

        return items;
    }

    /// <summary>
    /// Builds the list in a fixed order: matching snippets, tables, the columns of a dotted prefix,
    /// then keywords. An empty word matches every snippet, table and keyword, because every string
    /// starts with the empty string.
    /// </summary>
    public IReadOnlyList<SqlCompletionItem> GetCompletions(string word)
    {
        var items = new List<SqlCompletionItem>();
        // For example, "sel" matches the "sel" and "selc" snippet triggers, any table starting
        // with SEL, and both keyword entries that begin with SELECT.
        var w = word.ToUpperInvariant();

        // Snippets first
        foreach (var snippet in _snippets)
            if (snippet.Trigger.StartsWith(w, StringComparison.OrdinalIgnoreCase))
                items.Add(new SqlCompletionItem(snippet.Body, $"스니펫: {snippet.Trigger}", SqlCompletionKind.Snippet));

        // Tables
        foreach (var t in _tables)
            if (t.StartsWith(w, StringComparison.OrdinalIgnoreCase))
                items.Add(new SqlCompletionItem(t, "테이블", SqlCompletionKind.Table));

        // Columns (when after dot)
        if (word.Contains('.'))
        {
            // Everything before the last dot is the table part, so "emp.na" gives "emp" and
            // "hr.emp.id" gives "hr.emp". The text after the dot is ignored, and all of that
            // table's columns are added.
            var prefix = word[..word.LastIndexOf('.')];
            // Calls FindColumns directly, without SqlAliasResolver.Resolve, so an alias is found
            // only through FindColumns' exact or short-name match.
            var tableCols = FindColumns(prefix);
            // The description uses the typed prefix upper-cased, even when the match came through
            // the short-name fallback.
            if (tableCols != null)
                foreach (var col in tableCols)
                    items.Add(new SqlCompletionItem(col, prefix.ToUpperInvariant() + " 컬럼", SqlCompletionKind.Column));
        }

        // Keywords
        foreach (var kw in _keywords)
        {
            if (!kw.StartsWith(w, StringComparison.OrdinalIgnoreCase)) continue;
            // The lookup uses the full keyword text, so multi-word and parameterized entries need
            // their exact string as a key to get a description.
            var desc = KeywordDescriptions.TryGetValue(kw, out var d) ? d : DefaultKeywordDescription;
            items.Add(new SqlCompletionItem(kw, desc, SqlCompletionKind.Keyword));
        }

        return items;
    }

    /// <summary>
    /// 테이블(또는 별칭) 이름으로 컬럼 완성 후보를 조회합니다.
    /// 정확히 일치하는 키가 없으면 <see cref="SqlAliasResolver.ShortName"/> 이 같은 키를 찾습니다.
    /// </summary>
    public IReadOnlyList<string>? FindColumns(string table)
    {
        // Null, empty or whitespace-only names return null, which HasColumns reports as not
        // loaded.
        if (string.IsNullOrWhiteSpace(table)) return null;
        // Trimmed and upper-cased to match the keys SetColumns stores, so " emp " finds the "EMP"
        // entry.
        var key = table.Trim().ToUpperInvariant();

        // An exact key wins over the fallback, even when another key has the same short name.
        if (_columns.TryGetValue(key, out var exact)) return exact;

        // Fallback: compares the SqlAliasResolver.ShortName of the lookup key with that of each
        // stored key. The first key met while enumerating the dictionary wins, so when two tables
        // share a short name the result depends on that order.
        var shortKey = SqlAliasResolver.ShortName(key);
        foreach (var (k, cols) in _columns)
            if (SqlAliasResolver.ShortName(k).Equals(shortKey, StringComparison.OrdinalIgnoreCase)) return cols;

        // Null, not an empty list, signals "not loaded". A table set with an empty column list
        // returns an empty list and counts as loaded for HasColumns.
        return null;
    }
}
