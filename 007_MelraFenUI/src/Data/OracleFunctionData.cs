/*
 * A fixed catalogue of Oracle SQL functions, grouped by category in list order: character, number,
 * date, conversion/NULL, aggregate, analytic, then miscellaneous. Each entry puts key strings
 * (Func_Cat_*, FuncDesc_*, FuncEx_*) beside Korean text, along with the function name and its
 * syntax line. Some entries also carry a sample SELECT. The whole list is built once, when the
 * static field is first initialized. Callers receive it as an IReadOnlyList in declaration order.
 */
using MelraFen.UI.Themes;

namespace MelraFen.UI.Data;

/// <summary>
/// Oracle 함수 목록 데이터.
/// </summary>
public static class OracleFunctionData
{
    /// <summary>
    /// Arguments are positional: category key and Korean text, display name, syntax, description
    /// key and text, then optional example key, example SQL and name key. For example, SUBSTR fills
    /// all eight leading slots, with "FuncEx_SUBSTR" beside its SQL. TRIM names ExampleFallback, so
    /// its example key keeps the parameter default, and six-argument entries such as LTRIM leave
    /// both example values at their defaults. Display names that would collide carry a suffix and a
    /// ninth Func_Name_* key, as "TRUNC (날짜)" does. To reach that ninth slot, they pass empty
    /// strings for the example fields.
    /// </summary>
    public static readonly IReadOnlyList<OracleFuncItem> All = new List<OracleFuncItem>
    {
        // ─── 문자 함수 ───
        new("Func_Cat_Char","문자","SUBSTR","SUBSTR(str, pos [, len])","FuncDesc_SUBSTR","문자열 일부 추출","FuncEx_SUBSTR","SELECT SUBSTR('Hello World', 7, 5) AS result FROM DUAL  -- 결과: World"),
        new("Func_Cat_Char","문자","INSTR","INSTR(str, search [, start [, n]])","FuncDesc_INSTR","문자열 검색 위치 반환","FuncEx_INSTR","SELECT INSTR('Hello World', 'o', 1, 2) AS pos FROM DUAL  -- 결과: 8"),
        new("Func_Cat_Char","문자","TRIM","TRIM([LEADING|TRAILING|BOTH char FROM] str)","FuncDesc_TRIM","앞/뒤 문자 제거",
            ExampleFallback: "SELECT TRIM('  Hello  ') AS result FROM DUAL"),
        new("Func_Cat_Char","문자","LTRIM","LTRIM(str [, chars])","FuncDesc_LTRIM","왼쪽 문자 제거"),
        new("Func_Cat_Char","문자","RTRIM","RTRIM(str [, chars])","FuncDesc_RTRIM","오른쪽 문자 제거"),
        new("Func_Cat_Char","문자","UPPER","UPPER(str)","FuncDesc_UPPER","대문자 변환",
            ExampleFallback: "SELECT UPPER('hello world') AS result FROM DUAL"),
        new("Func_Cat_Char","문자","LOWER","LOWER(str)","FuncDesc_LOWER","소문자 변환",
            ExampleFallback: "SELECT LOWER('HELLO') AS result FROM DUAL"),
        new("Func_Cat_Char","문자","INITCAP","INITCAP(str)","FuncDesc_INITCAP","첫 글자 대문자 변환"),
        new("Func_Cat_Char","문자","LENGTH","LENGTH(str)","FuncDesc_LENGTH","문자열 길이(바이트)","FuncEx_LENGTH","SELECT LENGTH('Oracle') AS len FROM DUAL  -- 결과: 6"),
        new("Func_Cat_Char","문자","LENGTHB","LENGTHB(str)","FuncDesc_LENGTHB","문자열 바이트 길이"),
        new("Func_Cat_Char","문자","LPAD","LPAD(str, len [, pad])","FuncDesc_LPAD","왼쪽 채우기","FuncEx_LPAD","SELECT LPAD('42', 6, '0') AS result FROM DUAL  -- 결과: 000042"),
        new("Func_Cat_Char","문자","RPAD","RPAD(str, len [, pad])","FuncDesc_RPAD","오른쪽 채우기","FuncEx_RPAD","SELECT RPAD('SQL', 6, '-') AS result FROM DUAL  -- 결과: SQL---"),
        new("Func_Cat_Char","문자","REPLACE","REPLACE(str, search [, replace])","FuncDesc_REPLACE","문자열 치환",
            ExampleFallback: "SELECT REPLACE('Hello World', 'World', 'Oracle') AS result FROM DUAL"),
        new("Func_Cat_Char","문자","TRANSLATE","TRANSLATE(str, from_str, to_str)","FuncDesc_TRANSLATE","문자 1:1 치환"),
        new("Func_Cat_Char","문자","CONCAT","CONCAT(str1, str2)","FuncDesc_CONCAT","문자열 연결 (||와 동일)"),
        new("Func_Cat_Char","문자","REGEXP_REPLACE","REGEXP_REPLACE(str, pattern [, replace])","FuncDesc_REGEXP_REPLACE","정규식 치환",
            ExampleFallback: "SELECT REGEXP_REPLACE('Phone: 010-1234-5678', '[^0-9]', '') AS digits FROM DUAL"),
        new("Func_Cat_Char","문자","REGEXP_SUBSTR","REGEXP_SUBSTR(str, pattern [, pos, occ, flags])","FuncDesc_REGEXP_SUBSTR","정규식으로 부분 추출","FuncEx_REGEXP_SUBSTR","SELECT REGEXP_SUBSTR('A,BB,CCC', '[^,]+', 1, 2) AS item FROM DUAL  -- 결과: BB"),
        new("Func_Cat_Char","문자","REGEXP_INSTR","REGEXP_INSTR(str, pattern [, pos, occ, ro, flags])","FuncDesc_REGEXP_INSTR","정규식 검색 위치"),
        new("Func_Cat_Char","문자","REGEXP_LIKE","REGEXP_LIKE(str, pattern [, flags])","FuncDesc_REGEXP_LIKE","정규식 매칭 여부 (WHERE 절)"),
        new("Func_Cat_Char","문자","REGEXP_COUNT","REGEXP_COUNT(str, pattern [, pos, flags])","FuncDesc_REGEXP_COUNT","정규식 일치 횟수"),
        new("Func_Cat_Char","문자","SOUNDEX","SOUNDEX(str)","FuncDesc_SOUNDEX","영어 발음 유사도 코드"),

        // ─── 숫자 함수 ───
        new("Func_Cat_Number","숫자","ROUND","ROUND(num [, dec])","FuncDesc_ROUND","반올림",
            ExampleFallback: "SELECT ROUND(123.456, 1) AS r1, ROUND(123.456, 0) AS r2 FROM DUAL"),
        new("Func_Cat_Number","숫자","TRUNC","TRUNC(num [, dec])","FuncDesc_TRUNC","절삭 (소수점 버림)",
            ExampleFallback: "SELECT TRUNC(123.456, 1) AS t1, TRUNC(SYSDATE, 'MM') AS t2 FROM DUAL"),
        new("Func_Cat_Number","숫자","CEIL","CEIL(num)","FuncDesc_CEIL","올림"),
        new("Func_Cat_Number","숫자","FLOOR","FLOOR(num)","FuncDesc_FLOOR","내림"),
        new("Func_Cat_Number","숫자","MOD","MOD(dividend, divisor)","FuncDesc_MOD","나머지","FuncEx_MOD","SELECT MOD(17, 5) AS remainder FROM DUAL  -- 결과: 2"),
        new("Func_Cat_Number","숫자","ABS","ABS(num)","FuncDesc_ABS","절댓값"),
        new("Func_Cat_Number","숫자","SIGN","SIGN(num)","FuncDesc_SIGN","부호 (-1/0/1)"),
        new("Func_Cat_Number","숫자","POWER","POWER(base, exp)","FuncDesc_POWER","거듭제곱"),
        new("Func_Cat_Number","숫자","SQRT","SQRT(num)","FuncDesc_SQRT","제곱근"),
        new("Func_Cat_Number","숫자","EXP","EXP(num)","FuncDesc_EXP","e의 num 제곱"),
        new("Func_Cat_Number","숫자","LOG","LOG(base, num)","FuncDesc_LOG","로그"),
        new("Func_Cat_Number","숫자","LN","LN(num)","FuncDesc_LN","자연 로그"),
        new("Func_Cat_Number","숫자","TO_NUMBER","TO_NUMBER(str [, fmt])","FuncDesc_TO_NUMBER","문자를 숫자로 변환"),

        // ─── 날짜 함수 ───
        new("Func_Cat_Date","날짜","SYSDATE","SYSDATE","FuncDesc_SYSDATE","현재 날짜/시간 (DB 서버)",
            ExampleFallback: "SELECT SYSDATE, TO_CHAR(SYSDATE, 'YYYY-MM-DD HH24:MI:SS') AS fmt FROM DUAL"),
        new("Func_Cat_Date","날짜","SYSTIMESTAMP","SYSTIMESTAMP","FuncDesc_SYSTIMESTAMP","현재 타임스탬프 (시간대 포함)"),
        new("Func_Cat_Date","날짜","CURRENT_DATE","CURRENT_DATE","FuncDesc_CURRENT_DATE","세션 시간대 현재 날짜"),
        new("Func_Cat_Date","날짜","ADD_MONTHS","ADD_MONTHS(date, n)","FuncDesc_ADD_MONTHS","n개월 후 날짜",
            ExampleFallback: "SELECT ADD_MONTHS(SYSDATE, 3) AS three_months_later FROM DUAL"),
        new("Func_Cat_Date","날짜","MONTHS_BETWEEN","MONTHS_BETWEEN(d1, d2)","FuncDesc_MONTHS_BETWEEN","두 날짜 사이 월 수"),
        new("Func_Cat_Date","날짜","LAST_DAY","LAST_DAY(date)","FuncDesc_LAST_DAY","해당 월 마지막 날",
            ExampleFallback: "SELECT LAST_DAY(SYSDATE) AS last_day FROM DUAL"),
        new("Func_Cat_Date","날짜","NEXT_DAY","NEXT_DAY(date, weekday)","FuncDesc_NEXT_DAY","다음 지정 요일 날짜"),
        new("Func_Cat_Date","날짜","TRUNC (날짜)","TRUNC(date [, fmt])","FuncDesc_TRUNC_DATE","날짜 절삭 (월·연도 등)","","","Func_Name_TruncDate"),
        new("Func_Cat_Date","날짜","ROUND (날짜)","ROUND(date [, fmt])","FuncDesc_ROUND_DATE","날짜 반올림","","","Func_Name_RoundDate"),
        new("Func_Cat_Date","날짜","EXTRACT","EXTRACT(YEAR|MONTH|DAY|... FROM date)","FuncDesc_EXTRACT","날짜 부분 추출",
            ExampleFallback: "SELECT EXTRACT(YEAR FROM SYSDATE) AS yr, EXTRACT(MONTH FROM SYSDATE) AS mo FROM DUAL"),
        new("Func_Cat_Date","날짜","TO_DATE","TO_DATE(str, fmt)","FuncDesc_TO_DATE","문자열을 DATE로 변환",
            ExampleFallback: "SELECT TO_DATE('2024-12-25', 'YYYY-MM-DD') AS xmas FROM DUAL"),
        new("Func_Cat_Date","날짜","TO_TIMESTAMP","TO_TIMESTAMP(str, fmt)","FuncDesc_TO_TIMESTAMP","문자열을 TIMESTAMP로 변환"),
        new("Func_Cat_Date","날짜","TO_CHAR (날짜)","TO_CHAR(date, fmt)","FuncDesc_TO_CHAR_DATE","날짜를 문자열로 변환",
            "","SELECT TO_CHAR(SYSDATE, 'YYYY/MM/DD HH24:MI') AS fmt FROM DUAL","Func_Name_ToCharDate"),

        // ─── 변환 및 NULL 처리 ───
        new("Func_Cat_Convert","변환/NULL","TO_CHAR","TO_CHAR(val [, fmt])","FuncDesc_TO_CHAR","숫자·날짜를 문자열로 변환"),
        new("Func_Cat_Convert","변환/NULL","CAST","CAST(expr AS datatype)","FuncDesc_CAST","데이터 타입 변환"),
        new("Func_Cat_Convert","변환/NULL","NVL","NVL(expr, default)","FuncDesc_NVL","NULL이면 default 반환","FuncEx_NVL","SELECT NVL(NULL, '기본값') AS result FROM DUAL"),
        new("Func_Cat_Convert","변환/NULL","NVL2","NVL2(expr, not_null, null_val)","FuncDesc_NVL2","NULL 여부로 분기","FuncEx_NVL2","SELECT NVL2('값있음', 'NOT NULL', 'IS NULL') AS result FROM DUAL"),
        new("Func_Cat_Convert","변환/NULL","COALESCE","COALESCE(e1, e2, ...)","FuncDesc_COALESCE","첫 번째 NOT NULL 반환","FuncEx_COALESCE","SELECT COALESCE(NULL, NULL, '세번째') AS result FROM DUAL"),
        new("Func_Cat_Convert","변환/NULL","NULLIF","NULLIF(e1, e2)","FuncDesc_NULLIF","같으면 NULL, 다르면 e1"),
        new("Func_Cat_Convert","변환/NULL","DECODE","DECODE(expr, s1,r1 [,s2,r2,...] [,default])","FuncDesc_DECODE","CASE 단순형","FuncEx_DECODE","SELECT DECODE(1, 1, '일', 2, '이', '기타') AS result FROM DUAL"),
        new("Func_Cat_Convert","변환/NULL","CASE","CASE WHEN cond THEN val ... [ELSE] END","FuncDesc_CASE","조건 분기"),

        // ─── 집계 함수 ───
        new("Func_Cat_Aggregate","집계","COUNT","COUNT(*) / COUNT(DISTINCT col)","FuncDesc_COUNT","행 수"),
        new("Func_Cat_Aggregate","집계","SUM","SUM(expr)","FuncDesc_SUM","합계"),
        new("Func_Cat_Aggregate","집계","AVG","AVG(expr)","FuncDesc_AVG","평균"),
        new("Func_Cat_Aggregate","집계","MAX","MAX(expr)","FuncDesc_MAX","최댓값"),
        new("Func_Cat_Aggregate","집계","MIN","MIN(expr)","FuncDesc_MIN","최솟값"),
        new("Func_Cat_Aggregate","집계","LISTAGG","LISTAGG(expr, delim) WITHIN GROUP (ORDER BY ...)","FuncDesc_LISTAGG","값을 한 줄로 연결",
            ExampleFallback: "SELECT LISTAGG(column_name, ', ') WITHIN GROUP (ORDER BY column_name) FROM user_tab_columns WHERE table_name = 'YOUR_TABLE'"),
        new("Func_Cat_Aggregate","집계","MEDIAN","MEDIAN(expr)","FuncDesc_MEDIAN","중앙값"),
        new("Func_Cat_Aggregate","집계","STDDEV","STDDEV(expr)","FuncDesc_STDDEV","표준편차"),
        new("Func_Cat_Aggregate","집계","VARIANCE","VARIANCE(expr)","FuncDesc_VARIANCE","분산"),
        new("Func_Cat_Aggregate","집계","WM_CONCAT","WM_CONCAT(expr)","FuncDesc_WM_CONCAT","값 연결 (비공식, LISTAGG 권장)"),

        // ─── 분석(윈도우) 함수 ───
        new("Func_Cat_Analytic","분석","ROW_NUMBER","ROW_NUMBER() OVER ([PARTITION BY ...] ORDER BY ...)","FuncDesc_ROW_NUMBER","고유 행 번호",
            ExampleFallback: "SELECT emp_name, ROW_NUMBER() OVER (ORDER BY salary DESC) AS rn FROM employees"),
        new("Func_Cat_Analytic","분석","RANK","RANK() OVER ([PARTITION BY ...] ORDER BY ...)","FuncDesc_RANK","순위 (동순위 건너뜀)",
            ExampleFallback: "SELECT emp_name, RANK() OVER (PARTITION BY dept_id ORDER BY salary DESC) AS rnk FROM employees"),
        new("Func_Cat_Analytic","분석","DENSE_RANK","DENSE_RANK() OVER (...)","FuncDesc_DENSE_RANK","순위 (동순위 유지)"),
        new("Func_Cat_Analytic","분석","NTILE","NTILE(n) OVER (ORDER BY ...)","FuncDesc_NTILE","n분위수 버킷"),
        new("Func_Cat_Analytic","분석","LEAD","LEAD(expr [, offset [, default]]) OVER (...)","FuncDesc_LEAD","다음 행 값",
            ExampleFallback: "SELECT emp_name, salary, LEAD(salary, 1) OVER (ORDER BY salary) AS next_sal FROM employees"),
        new("Func_Cat_Analytic","분석","LAG","LAG(expr [, offset [, default]]) OVER (...)","FuncDesc_LAG","이전 행 값",
            ExampleFallback: "SELECT emp_name, salary, LAG(salary, 1) OVER (ORDER BY salary) AS prev_sal FROM employees"),
        new("Func_Cat_Analytic","분석","FIRST_VALUE","FIRST_VALUE(expr) OVER (...)","FuncDesc_FIRST_VALUE","파티션 첫 번째 값"),
        new("Func_Cat_Analytic","분석","LAST_VALUE","LAST_VALUE(expr) OVER (...)","FuncDesc_LAST_VALUE","파티션 마지막 값"),
        new("Func_Cat_Analytic","분석","SUM (분석)","SUM(expr) OVER ([PARTITION BY ...] [ORDER BY ...])","FuncDesc_SUM_ANALYTIC","누적/파티션 합계","","","Func_Name_SumAnalytic"),
        new("Func_Cat_Analytic","분석","AVG (분석)","AVG(expr) OVER (...)","FuncDesc_AVG_ANALYTIC","누적/파티션 평균","","","Func_Name_AvgAnalytic"),
        new("Func_Cat_Analytic","분석","PERCENT_RANK","PERCENT_RANK() OVER (...)","FuncDesc_PERCENT_RANK","상대 순위 비율 (0~1)"),
        new("Func_Cat_Analytic","분석","CUME_DIST","CUME_DIST() OVER (...)","FuncDesc_CUME_DIST","누적 분포 (0~1)"),

        // ─── 기타 유용 함수 ───
        new("Func_Cat_Etc","기타","GREATEST","GREATEST(e1, e2, ...)","FuncDesc_GREATEST","인자 중 최댓값"),
        new("Func_Cat_Etc","기타","LEAST","LEAST(e1, e2, ...)","FuncDesc_LEAST","인자 중 최솟값"),
        new("Func_Cat_Etc","기타","SYS_GUID","SYS_GUID()","FuncDesc_SYS_GUID","전역 고유 식별자 생성"),
        new("Func_Cat_Etc","기타","ROWNUM","ROWNUM","FuncDesc_ROWNUM","조회 결과 행 번호 (의사컬럼)"),
        new("Func_Cat_Etc","기타","LEVEL","LEVEL","FuncDesc_LEVEL","계층 쿼리 깊이 (의사컬럼)"),
        new("Func_Cat_Etc","기타","SYS_CONNECT_BY_PATH","SYS_CONNECT_BY_PATH(col, sep)","FuncDesc_SYS_CONNECT_BY_PATH","계층 경로 문자열 생성"),
        new("Func_Cat_Etc","기타","CONNECT_BY_ROOT","CONNECT_BY_ROOT col","FuncDesc_CONNECT_BY_ROOT","계층 최상위 값"),
        new("Func_Cat_Etc","기타","CONNECT_BY_ISLEAF","CONNECT_BY_ISLEAF","FuncDesc_CONNECT_BY_ISLEAF","리프 노드 여부 (0/1)"),
    };
}
