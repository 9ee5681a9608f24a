/*
 * Holds the built-in SQL template catalogue as one static list, built once by the field
 * initializer, with entries in the order written here. Each entry passes five strings to
 * SqlTemplateItem: a category key and its Korean label, a template key and its Korean title, then
 * the SQL text. Entries of one category sit next to each other, so reading the list in order keeps
 * categories grouped. The SQL bodies use Oracle syntax and are stored verbatim, with CRLF line
 * breaks, bind placeholders such as :dept_id, and trailing "/" lines in several CREATE OR REPLACE
 * entries. Nothing here fills in, splits or checks them.
 */
using MelraFen.UI.ViewModels;

namespace MelraFen.UI.Data;

/// <summary>
/// SQL 템플릿 내장 데이터
/// </summary>
public static class SqlTemplateData
{
    /// <summary>
    /// The 29 entries use the template keys Tpl_Name_01 through Tpl_Name_29 with no gaps or
    /// repeats. The category keys split them into 2 paging, 2 hierarchical, 4 pivot, 3 analytic, 2
    /// temp-table, 2 MERGE/DML, 1 date, 1 string and 12 PL/SQL entries, so a new template needs the
    /// next free key and a matching category key. As a worked case for the first paging template,
    /// page 3 with 20 rows per page gives :start_row 41 and :end_row 60. That is the same window as
    /// OFFSET 40 with a page size of 20 in the second template.
    /// </summary>
    public static readonly IReadOnlyList<SqlTemplateItem> All = new List<SqlTemplateItem>
    {
        // ═══════════════════════════════════════════════════════
        // 1. 페이징
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_Paging", "페이징", "Tpl_Name_01", "ROWNUM 페이징 (구버전)",
            "-- Oracle ROWNUM 페이징 (12c 이전 방식)\r\nSELECT *\r\n  FROM (\r\n        SELECT A.*, ROWNUM AS RNUM\r\n          FROM (\r\n                SELECT col1, col2, col3\r\n                  FROM your_table\r\n                 WHERE 1 = 1\r\n                 ORDER BY col1\r\n               ) A\r\n         WHERE ROWNUM <= :end_row\r\n       )\r\n WHERE RNUM >= :start_row\r\n-- :start_row = (page-1)*pageSize + 1, :end_row = page*pageSize"),

        new("Tpl_Cat_Paging", "페이징", "Tpl_Name_02", "OFFSET/FETCH 페이징 (12c+)",
            "-- Oracle 12c+ OFFSET/FETCH 페이징\r\nSELECT col1, col2, col3\r\n  FROM your_table\r\n WHERE 1 = 1\r\n ORDER BY col1\r\nOFFSET :offset ROWS FETCH NEXT :page_size ROWS ONLY\r\n-- OFFSET 0 ROWS FETCH NEXT 20 ROWS ONLY"),

        // ═══════════════════════════════════════════════════════
        // 2. 계층 쿼리
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_Hierarchical", "계층 쿼리", "Tpl_Name_03", "CONNECT BY 계층 구조",
            "-- CONNECT BY 계층 구조 조회\r\nSELECT LEVEL,\r\n       LPAD(' ', (LEVEL - 1) * 2) || emp_name AS name_tree,\r\n       emp_id,\r\n       mgr_id,\r\n       SYS_CONNECT_BY_PATH(emp_name, ' > ') AS full_path,\r\n       CONNECT_BY_ISLEAF   AS is_leaf,\r\n       CONNECT_BY_ROOT emp_name AS root_name\r\n  FROM employees\r\n START WITH mgr_id IS NULL          -- 최상위 조건\r\nCONNECT BY PRIOR emp_id = mgr_id   -- 부모 → 자식\r\n ORDER SIBLINGS BY emp_name"),

        new("Tpl_Cat_Hierarchical", "계층 쿼리", "Tpl_Name_04", "WITH 재귀 CTE",
            "-- WITH 재귀 CTE (Oracle 11g R2+)\r\nWITH emp_tree (emp_id, emp_name, mgr_id, lvl, path) AS (\r\n  -- Anchor: 최상위 노드\r\n  SELECT emp_id, emp_name, mgr_id, 1, CAST(emp_name AS VARCHAR2(4000))\r\n    FROM employees\r\n   WHERE mgr_id IS NULL\r\n  UNION ALL\r\n  -- Recursive: 자식 노드\r\n  SELECT e.emp_id, e.emp_name, e.mgr_id,\r\n         et.lvl + 1,\r\n         et.path || ' > ' || e.emp_name\r\n    FROM employees e\r\n    JOIN emp_tree et ON e.mgr_id = et.emp_id\r\n)\r\nSELECT * FROM emp_tree ORDER BY path"),

        // ═══════════════════════════════════════════════════════
        // 3. 피벗 / 집계
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_Pivot", "피벗/집계", "Tpl_Name_05", "PIVOT (행 → 열)",
            "-- PIVOT: 행을 열로 변환\r\nSELECT *\r\n  FROM (\r\n        SELECT dept, quarter, sales_amt\r\n          FROM sales_data\r\n       )\r\n PIVOT (\r\n   SUM(sales_amt)\r\n   FOR quarter IN (\r\n     'Q1' AS q1,\r\n     'Q2' AS q2,\r\n     'Q3' AS q3,\r\n     'Q4' AS q4\r\n   )\r\n )\r\n ORDER BY dept"),

        new("Tpl_Cat_Pivot", "피벗/집계", "Tpl_Name_06", "DECODE 방식 피벗 (구버전 호환)",
            "-- DECODE 방식 피벗 (구 Oracle 버전 호환)\r\nSELECT dept,\r\n       SUM(DECODE(quarter, 'Q1', sales_amt, 0)) AS q1,\r\n       SUM(DECODE(quarter, 'Q2', sales_amt, 0)) AS q2,\r\n       SUM(DECODE(quarter, 'Q3', sales_amt, 0)) AS q3,\r\n       SUM(DECODE(quarter, 'Q4', sales_amt, 0)) AS q4,\r\n       SUM(sales_amt)                            AS total\r\n  FROM sales_data\r\n GROUP BY dept\r\n ORDER BY dept"),

        new("Tpl_Cat_Pivot", "피벗/집계", "Tpl_Name_07", "UNPIVOT (열 → 행)",
            "-- UNPIVOT: 열을 행으로 변환\r\nSELECT dept, quarter, sales_amt\r\n  FROM sales_summary\r\nUNPIVOT (\r\n  sales_amt\r\n  FOR quarter IN (\r\n    q1 AS 'Q1',\r\n    q2 AS 'Q2',\r\n    q3 AS 'Q3',\r\n    q4 AS 'Q4'\r\n  )\r\n)\r\nORDER BY dept, quarter"),

        new("Tpl_Cat_Pivot", "피벗/집계", "Tpl_Name_08", "LISTAGG 값 연결",
            "-- LISTAGG: 그룹별 컬럼값을 한 줄로 연결\r\nSELECT dept_id,\r\n       LISTAGG(emp_name, ', ')\r\n         WITHIN GROUP (ORDER BY emp_name) AS emp_list,\r\n       COUNT(*) AS emp_cnt\r\n  FROM employees\r\n GROUP BY dept_id\r\n ORDER BY dept_id"),

        new("Tpl_Cat_Analytic", "분석 함수", "Tpl_Name_09", "누적합계 / 이동평균 / 순위",
            "-- 분석 함수: 누적합계, 이동평균, 순위\r\nSELECT order_date,\r\n       amount,\r\n       SUM(amount)   OVER (ORDER BY order_date)\r\n                     AS running_total,\r\n       AVG(amount)   OVER (ORDER BY order_date\r\n                           ROWS BETWEEN 6 PRECEDING AND CURRENT ROW)\r\n                     AS moving_avg_7d,\r\n       RANK()        OVER (PARTITION BY dept_id ORDER BY amount DESC)\r\n                     AS dept_rank,\r\n       ROW_NUMBER()  OVER (ORDER BY order_date)\r\n                     AS row_no\r\n  FROM orders\r\n ORDER BY order_date"),

        new("Tpl_Cat_Analytic", "분석 함수", "Tpl_Name_10", "LEAD / LAG (전후 행 참조)",
            "-- LEAD/LAG: 이전·다음 행 값 참조\r\nSELECT emp_id,\r\n       emp_name,\r\n       salary,\r\n       LAG(salary,  1, 0) OVER (ORDER BY hire_date) AS prev_salary,\r\n       LEAD(salary, 1, 0) OVER (ORDER BY hire_date) AS next_salary,\r\n       salary - LAG(salary, 1, salary) OVER (ORDER BY hire_date)\r\n                                        AS salary_diff\r\n  FROM employees\r\n ORDER BY hire_date"),

        new("Tpl_Cat_Analytic", "분석 함수", "Tpl_Name_11", "NTILE / PERCENT_RANK",
            "-- NTILE, PERCENT_RANK, CUME_DIST\r\nSELECT emp_name,\r\n       salary,\r\n       NTILE(4)        OVER (ORDER BY salary DESC) AS quartile,\r\n       PERCENT_RANK()  OVER (ORDER BY salary)      AS pct_rank,\r\n       CUME_DIST()     OVER (ORDER BY salary)      AS cume_dist\r\n  FROM employees\r\n ORDER BY salary DESC"),

        // ═══════════════════════════════════════════════════════
        // 4. 임시 테이블
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_TempTable", "임시 테이블", "Tpl_Name_12", "Global Temporary Table",
            "-- Global Temporary Table (세션/트랜잭션 범위 임시 저장)\r\n-- ON COMMIT DELETE ROWS   : 트랜잭션 종료 시 데이터 삭제 (기본)\r\n-- ON COMMIT PRESERVE ROWS : 세션 종료 시 데이터 삭제\r\nCREATE GLOBAL TEMPORARY TABLE tmp_work_data (\r\n    id          NUMBER,\r\n    code        VARCHAR2(30),\r\n    value       VARCHAR2(200),\r\n    amount      NUMBER(18,2),\r\n    created_at  DATE DEFAULT SYSDATE\r\n) ON COMMIT DELETE ROWS;\r\n\r\n-- 데이터 삽입\r\nINSERT INTO tmp_work_data (id, code, value)\r\nSELECT emp_id, dept_code, emp_name\r\n  FROM employees\r\n WHERE dept_id = :dept_id;\r\n\r\nSELECT * FROM tmp_work_data;"),

        new("Tpl_Cat_TempTable", "임시 테이블", "Tpl_Name_13", "WITH 절 임시 결과셋",
            "-- WITH 다중 CTE: 복잡한 쿼리를 단계별로 분리\r\nWITH\r\n  dept_stat AS (\r\n    SELECT dept_id,\r\n           COUNT(*)    AS emp_cnt,\r\n           AVG(salary) AS avg_sal,\r\n           MAX(salary) AS max_sal\r\n      FROM employees\r\n     GROUP BY dept_id\r\n  ),\r\n  high_dept AS (\r\n    SELECT dept_id\r\n      FROM dept_stat\r\n     WHERE avg_sal > 5000\r\n  ),\r\n  top_earner AS (\r\n    SELECT emp_id, emp_name, dept_id, salary,\r\n           RANK() OVER (PARTITION BY dept_id ORDER BY salary DESC) AS rnk\r\n      FROM employees\r\n     WHERE dept_id IN (SELECT dept_id FROM high_dept)\r\n  )\r\nSELECT e.emp_name, e.salary, d.dept_name, t.rnk\r\n  FROM top_earner t\r\n  JOIN departments d ON t.dept_id = d.dept_id\r\n  JOIN employees   e ON t.emp_id  = e.emp_id\r\n WHERE t.rnk <= 3\r\n ORDER BY d.dept_name, t.rnk"),

        // ═══════════════════════════════════════════════════════
        // 5. MERGE / DML 패턴
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_MergeDml", "MERGE / DML", "Tpl_Name_14", "MERGE INTO (UPSERT)",
            "-- MERGE INTO: 있으면 UPDATE, 없으면 INSERT (UPSERT)\r\nMERGE INTO target_table t\r\nUSING (\r\n  SELECT id, name, amount, update_dt\r\n    FROM source_table\r\n   WHERE update_dt >= TRUNC(SYSDATE)\r\n) s ON (t.id = s.id)\r\nWHEN MATCHED THEN\r\n  UPDATE SET t.name      = s.name,\r\n             t.amount    = s.amount,\r\n             t.update_dt = s.update_dt\r\n  WHERE t.amount <> s.amount          -- 변경된 경우만 UPDATE\r\nWHEN NOT MATCHED THEN\r\n  INSERT (id, name, amount, update_dt)\r\n  VALUES (s.id, s.name, s.amount, s.update_dt)"),

        new("Tpl_Cat_MergeDml", "MERGE / DML", "Tpl_Name_15", "INSERT ALL (다중 테이블 INSERT)",
            "-- INSERT ALL: 한 SELECT로 여러 테이블에 동시 삽입\r\nINSERT ALL\r\n  WHEN amount >= 10000 THEN\r\n    INTO large_orders (order_id, cust_id, amount)\r\n    VALUES (order_id, cust_id, amount)\r\n  WHEN amount < 10000 THEN\r\n    INTO small_orders (order_id, cust_id, amount)\r\n    VALUES (order_id, cust_id, amount)\r\n  WHEN 1 = 1 THEN\r\n    INTO order_archive (order_id, amount, archived_at)\r\n    VALUES (order_id, amount, SYSDATE)\r\nSELECT order_id, cust_id, amount FROM new_orders"),

        // ═══════════════════════════════════════════════════════
        // 6. 날짜 처리
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_DateHandling", "날짜 처리", "Tpl_Name_16", "날짜 범위 / 형식 변환",
            "-- 날짜 처리 패턴 모음\r\nSELECT\r\n  SYSDATE                                               AS now,\r\n  TRUNC(SYSDATE)                                        AS today,\r\n  TRUNC(SYSDATE, 'MM')                                  AS first_of_month,\r\n  LAST_DAY(SYSDATE)                                     AS last_of_month,\r\n  ADD_MONTHS(TRUNC(SYSDATE, 'MM'), 1) - 1               AS last_of_month2,\r\n  NEXT_DAY(SYSDATE, '월요일')                           AS next_monday,\r\n  TO_CHAR(SYSDATE, 'YYYY-MM-DD HH24:MI:SS')             AS fmt_datetime,\r\n  TO_CHAR(SYSDATE, 'YYYYMMDD')                          AS fmt_compact,\r\n  EXTRACT(YEAR  FROM SYSDATE)                           AS yr,\r\n  EXTRACT(MONTH FROM SYSDATE)                           AS mo,\r\n  MONTHS_BETWEEN(SYSDATE, TO_DATE('2020-01-01','YYYY-MM-DD')) AS months_ago\r\n  FROM DUAL"),

        // ═══════════════════════════════════════════════════════
        // 7. 문자열 처리
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_StringHandling", "문자열 처리", "Tpl_Name_17", "정규식 / 문자열 분리",
            "-- 정규식 활용 패턴\r\nSELECT\r\n  -- 이메일에서 도메인 추출\r\n  REGEXP_SUBSTR(email, '@(.+)$', 1, 1, NULL, 1)  AS domain,\r\n  -- 숫자만 추출\r\n  REGEXP_REPLACE(phone, '[^0-9]', '')             AS phone_digits,\r\n  -- 단어 수 계산\r\n  REGEXP_COUNT(content, '\\S+')                    AS word_count,\r\n  -- CSV 파싱: n번째 항목\r\n  REGEXP_SUBSTR('A,B,C,D', '[^,]+', 1, 2)        AS second_item,\r\n  -- 공백 정규화\r\n  TRIM(REGEXP_REPLACE(memo, '\\s+', ' '))          AS clean_memo\r\n  FROM your_table\r\n WHERE REGEXP_LIKE(email, '^[A-Za-z0-9._%+\\-]+@[A-Za-z0-9.\\-]+\\.[A-Za-z]{2,}$')"),

        // ═══════════════════════════════════════════════════════
        // 8. PL/SQL 프로시저 & 함수
        // ═══════════════════════════════════════════════════════
        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_18", "익명 블록 (Anonymous Block)",
            "DECLARE\r\n  v_result  VARCHAR2(200);\r\n  v_count   NUMBER := 0;\r\nBEGIN\r\n  -- 실행 코드\r\n  SELECT COUNT(*)\r\n    INTO v_count\r\n    FROM DUAL;\r\n\r\n  DBMS_OUTPUT.PUT_LINE('카운트: ' || v_count);\r\nEXCEPTION\r\n  WHEN NO_DATA_FOUND THEN\r\n    DBMS_OUTPUT.PUT_LINE('데이터 없음');\r\n  WHEN OTHERS THEN\r\n    DBMS_OUTPUT.PUT_LINE('오류: ' || SQLERRM);\r\nEND;"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_19", "Stored Procedure",
            "CREATE OR REPLACE PROCEDURE usp_proc_name (\r\n  p_in_param  IN  VARCHAR2,\r\n  p_out_param OUT VARCHAR2\r\n)\r\nIS\r\n  v_temp  VARCHAR2(200);\r\nBEGIN\r\n  SELECT col1\r\n    INTO v_temp\r\n    FROM your_table\r\n   WHERE col2 = p_in_param\r\n     AND ROWNUM = 1;\r\n\r\n  p_out_param := v_temp;\r\n\r\nEXCEPTION\r\n  WHEN NO_DATA_FOUND THEN\r\n    p_out_param := NULL;\r\n  WHEN OTHERS THEN\r\n    RAISE_APPLICATION_ERROR(-20001, 'usp_proc_name 오류: ' || SQLERRM);\r\nEND usp_proc_name;\r\n/"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_20", "Stored Function",
            "CREATE OR REPLACE FUNCTION ufn_func_name (\r\n  p_param1 IN VARCHAR2,\r\n  p_param2 IN NUMBER DEFAULT 0\r\n) RETURN VARCHAR2\r\nIS\r\n  v_result VARCHAR2(200);\r\nBEGIN\r\n  SELECT col1\r\n    INTO v_result\r\n    FROM your_table\r\n   WHERE col2 = p_param1\r\n     AND col3 = p_param2;\r\n\r\n  RETURN v_result;\r\n\r\nEXCEPTION\r\n  WHEN NO_DATA_FOUND THEN\r\n    RETURN NULL;\r\n  WHEN OTHERS THEN\r\n    RAISE_APPLICATION_ERROR(-20002, 'ufn_func_name 오류: ' || SQLERRM);\r\nEND ufn_func_name;\r\n/"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_21", "Package (Spec + Body)",
            "-- Package Specification (공개 인터페이스)\r\nCREATE OR REPLACE PACKAGE pkg_name AS\r\n  -- 공개 상수\r\n  c_version CONSTANT VARCHAR2(10) := '1.0.0';\r\n\r\n  -- 공개 타입\r\n  TYPE t_id_list IS TABLE OF NUMBER INDEX BY PLS_INTEGER;\r\n\r\n  -- 공개 프로시저/함수 선언\r\n  PROCEDURE public_proc(p_id IN NUMBER);\r\n  FUNCTION  public_func(p_id IN NUMBER) RETURN VARCHAR2;\r\n\r\nEND pkg_name;\r\n/\r\n\r\n-- Package Body (구현)\r\nCREATE OR REPLACE PACKAGE BODY pkg_name AS\r\n\r\n  -- 내부(private) 변수\r\n  g_last_id NUMBER;\r\n\r\n  PROCEDURE public_proc(p_id IN NUMBER) IS\r\n  BEGIN\r\n    g_last_id := p_id;\r\n    DBMS_OUTPUT.PUT_LINE('처리 ID: ' || p_id);\r\n  END public_proc;\r\n\r\n  FUNCTION public_func(p_id IN NUMBER) RETURN VARCHAR2 IS\r\n    v_result VARCHAR2(200);\r\n  BEGIN\r\n    SELECT col1 INTO v_result FROM your_table WHERE id = p_id;\r\n    RETURN v_result;\r\n  EXCEPTION\r\n    WHEN NO_DATA_FOUND THEN RETURN NULL;\r\n  END public_func;\r\n\r\nEND pkg_name;\r\n/"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_22", "DML Trigger",
            "CREATE OR REPLACE TRIGGER trg_table_name_ai\r\n  AFTER INSERT ON your_table\r\n  FOR EACH ROW\r\nDECLARE\r\n  v_user VARCHAR2(100) := USER;\r\nBEGIN\r\n  -- INSERT 후 이력 테이블에 기록\r\n  INSERT INTO audit_log (\r\n    table_name, action, pk_value,\r\n    changed_by, changed_at\r\n  ) VALUES (\r\n    'YOUR_TABLE', 'INSERT', :NEW.id,\r\n    v_user, SYSDATE\r\n  );\r\nEXCEPTION\r\n  WHEN OTHERS THEN\r\n    -- Trigger 오류는 원 트랜잭션에 영향 주지 않도록 처리\r\n    DBMS_OUTPUT.PUT_LINE('Trigger 오류: ' || SQLERRM);\r\nEND trg_table_name_ai;\r\n/"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_23", "Cursor (명시적 커서)",
            "DECLARE\r\n  -- 명시적 커서 선언\r\n  CURSOR c_emp IS\r\n    SELECT emp_id, emp_name, salary\r\n      FROM employees\r\n     WHERE dept_id = 10\r\n     ORDER BY salary DESC;\r\n\r\n  v_emp c_emp%ROWTYPE;\r\n  v_total NUMBER := 0;\r\nBEGIN\r\n  OPEN c_emp;\r\n  LOOP\r\n    FETCH c_emp INTO v_emp;\r\n    EXIT WHEN c_emp%NOTFOUND;\r\n\r\n    v_total := v_total + v_emp.salary;\r\n    DBMS_OUTPUT.PUT_LINE(\r\n      v_emp.emp_name || ': ' || TO_CHAR(v_emp.salary, 'FM999,999')\r\n    );\r\n  END LOOP;\r\n  CLOSE c_emp;\r\n\r\n  DBMS_OUTPUT.PUT_LINE('총 급여: ' || TO_CHAR(v_total, 'FM999,999'));\r\nEXCEPTION\r\n  WHEN OTHERS THEN\r\n    IF c_emp%ISOPEN THEN CLOSE c_emp; END IF;\r\n    RAISE;\r\nEND;"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_24", "Bulk Collect + FORALL",
            "DECLARE\r\n  -- Bulk Collect: 대량 데이터 처리 (row-by-row 대비 10~100배 성능)\r\n  TYPE t_emp_list  IS TABLE OF employees%ROWTYPE;\r\n  TYPE t_id_list   IS TABLE OF NUMBER;\r\n\r\n  v_emps    t_emp_list;\r\n  v_ids     t_id_list;\r\n  c_limit   CONSTANT PLS_INTEGER := 1000;\r\n\r\n  CURSOR c_emp IS\r\n    SELECT * FROM employees WHERE dept_id = 10;\r\nBEGIN\r\n  -- Bulk Collect with LIMIT (메모리 제어)\r\n  OPEN c_emp;\r\n  LOOP\r\n    FETCH c_emp BULK COLLECT INTO v_emps LIMIT c_limit;\r\n    EXIT WHEN v_emps.COUNT = 0;\r\n\r\n    -- FORALL: 대량 DML\r\n    FORALL i IN 1..v_emps.COUNT\r\n      UPDATE employees\r\n         SET salary = v_emps(i).salary * 1.1\r\n       WHERE emp_id = v_emps(i).emp_id;\r\n\r\n    DBMS_OUTPUT.PUT_LINE(v_emps.COUNT || '건 처리 완료');\r\n  END LOOP;\r\n  CLOSE c_emp;\r\n  COMMIT;\r\nEXCEPTION\r\n  WHEN OTHERS THEN\r\n    IF c_emp%ISOPEN THEN CLOSE c_emp; END IF;\r\n    ROLLBACK;\r\n    RAISE;\r\nEND;"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_25", "Dynamic SQL (EXECUTE IMMEDIATE)",
            "DECLARE\r\n  v_sql       VARCHAR2(4000);\r\n  v_table     VARCHAR2(30)  := 'EMPLOYEES';\r\n  v_col       VARCHAR2(30)  := 'SALARY';\r\n  v_result    NUMBER;\r\n  v_count     NUMBER;\r\nBEGIN\r\n  -- 동적 SELECT INTO\r\n  v_sql := 'SELECT MAX(' || v_col || ') FROM ' || v_table\r\n        || ' WHERE DEPT_ID = :dept';\r\n  EXECUTE IMMEDIATE v_sql INTO v_result USING 10;\r\n  DBMS_OUTPUT.PUT_LINE('최대 급여: ' || v_result);\r\n\r\n  -- 동적 DML\r\n  v_sql := 'UPDATE ' || v_table\r\n        || ' SET ' || v_col || ' = ' || v_col || ' * :ratio'\r\n        || ' WHERE DEPT_ID = :dept';\r\n  EXECUTE IMMEDIATE v_sql USING 1.1, 10;\r\n  v_count := SQL%ROWCOUNT;\r\n  DBMS_OUTPUT.PUT_LINE(v_count || '건 업데이트');\r\n\r\n  COMMIT;\r\nEXCEPTION\r\n  WHEN OTHERS THEN\r\n    ROLLBACK;\r\n    DBMS_OUTPUT.PUT_LINE('오류: ' || SQLERRM);\r\nEND;"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_26", "Autonomous Transaction",
            "-- 자율 트랜잭션: 메인 트랜잭션과 독립적으로 COMMIT/ROLLBACK\r\nCREATE OR REPLACE PROCEDURE log_error (\r\n  p_proc  IN VARCHAR2,\r\n  p_msg   IN VARCHAR2\r\n)\r\nIS\r\n  PRAGMA AUTONOMOUS_TRANSACTION;  -- 핵심: 자율 트랜잭션 선언\r\nBEGIN\r\n  INSERT INTO error_log (proc_name, error_msg, logged_at)\r\n  VALUES (p_proc, p_msg, SYSDATE);\r\n  COMMIT;  -- 메인 트랜잭션에 영향 없이 독립 커밋\r\nEXCEPTION\r\n  WHEN OTHERS THEN\r\n    ROLLBACK;\r\nEND log_error;\r\n/\r\n\r\n-- 사용 예 (메인 프로시저)\r\n-- BEGIN\r\n--   INSERT INTO your_table VALUES (...);\r\n--   log_error('main_proc', '중간 처리 완료');  -- 오류 로그는 항상 커밋됨\r\n--   ROLLBACK;  -- 메인은 롤백해도 로그는 남음\r\n-- END;"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_27", "REF CURSOR (커서 반환)",
            "-- SYS_REFCURSOR로 결과셋 반환하는 프로시저\r\nCREATE OR REPLACE PROCEDURE usp_get_employees (\r\n  p_dept_id   IN  NUMBER,\r\n  p_cursor    OUT SYS_REFCURSOR\r\n)\r\nIS\r\nBEGIN\r\n  OPEN p_cursor FOR\r\n    SELECT emp_id, emp_name, salary, hire_date\r\n      FROM employees\r\n     WHERE dept_id = p_dept_id\r\n     ORDER BY emp_name;\r\nEXCEPTION\r\n  WHEN OTHERS THEN\r\n    -- 커서 오픈 실패 시 닫기\r\n    IF p_cursor%ISOPEN THEN CLOSE p_cursor; END IF;\r\n    RAISE;\r\nEND usp_get_employees;\r\n/\r\n\r\n-- Java/JDBC 호출 예:\r\n-- CallableStatement cs = conn.prepareCall('{call usp_get_employees(?, ?)}');\r\n-- cs.setInt(1, 10);\r\n-- cs.registerOutParameter(2, OracleTypes.CURSOR);\r\n-- cs.execute();\r\n-- ResultSet rs = (ResultSet) cs.getObject(2);"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_28", "DBMS_OUTPUT 활용",
            "-- DBMS_OUTPUT: 디버깅 및 로그 출력\r\nDECLARE\r\n  v_start  TIMESTAMP := SYSTIMESTAMP;\r\n  v_end    TIMESTAMP;\r\n  v_elapsed NUMBER;\r\nBEGIN\r\n  -- 출력 버퍼 크기 설정 (선택)\r\n  DBMS_OUTPUT.ENABLE(1000000);\r\n\r\n  DBMS_OUTPUT.PUT_LINE('=== 처리 시작: ' || TO_CHAR(SYSDATE, 'HH24:MI:SS') || ' ===');\r\n\r\n  -- 테이블 정보 출력\r\n  FOR rec IN (\r\n    SELECT table_name, num_rows\r\n      FROM user_tables\r\n     ORDER BY num_rows DESC NULLS LAST\r\n     FETCH FIRST 5 ROWS ONLY\r\n  ) LOOP\r\n    DBMS_OUTPUT.PUT_LINE(\r\n      RPAD(rec.table_name, 30) || ' : ' ||\r\n      TO_CHAR(NVL(rec.num_rows, 0), 'FM999,999,999') || '행'\r\n    );\r\n  END LOOP;\r\n\r\n  v_end     := SYSTIMESTAMP;\r\n  v_elapsed := EXTRACT(SECOND FROM (v_end - v_start));\r\n  DBMS_OUTPUT.PUT_LINE('=== 완료. 소요시간: ' || ROUND(v_elapsed, 3) || 's ===');\r\nEND;"),

        new("Tpl_Cat_PlSql", "PL/SQL", "Tpl_Name_29", "예외처리 패턴 (Exception)",
            "DECLARE\r\n  -- 사용자 정의 예외\r\n  e_invalid_input EXCEPTION;\r\n  PRAGMA EXCEPTION_INIT(e_invalid_input, -20100);\r\n\r\n  v_id   NUMBER := 0;\r\n  v_name VARCHAR2(200);\r\nBEGIN\r\n  -- 입력 검증\r\n  IF v_id <= 0 THEN\r\n    RAISE_APPLICATION_ERROR(-20100, '유효하지 않은 ID: ' || v_id);\r\n  END IF;\r\n\r\n  SELECT emp_name INTO v_name FROM employees WHERE emp_id = v_id;\r\n  DBMS_OUTPUT.PUT_LINE('이름: ' || v_name);\r\n\r\nEXCEPTION\r\n  WHEN e_invalid_input THEN\r\n    DBMS_OUTPUT.PUT_LINE('[입력오류] ' || SQLERRM);\r\n  WHEN NO_DATA_FOUND THEN\r\n    DBMS_OUTPUT.PUT_LINE('[없음] ID ' || v_id || ' 에 해당하는 데이터 없음');\r\n  WHEN TOO_MANY_ROWS THEN\r\n    DBMS_OUTPUT.PUT_LINE('[오류] 복수 행 반환됨 - 조건 확인 필요');\r\n  WHEN OTHERS THEN\r\n    DBMS_OUTPUT.PUT_LINE('[시스템오류] 코드: ' || SQLCODE || ', 메시지: ' || SQLERRM);\r\n    RAISE;  -- 상위로 예외 전파\r\nEND;"),
    };
}
