/*
 * A catalogue of beginner explanations for Oracle ORA-/PLS- error numbers, built once into a
 * case-insensitive dictionary when the class is first used. Each entry carries resource keys
 * derived from its number, plus Korean fallback text. Callers either look up a known number or
 * pull a number out of a raw error message: the first number found, the first one that is
 * catalogued, or, behind an ORA-06550 wrapper, the PLS- or "PL/SQL: ORA-" number that follows it.
 */
namespace MelraFen.Core.Diagnostics.Oracle;

/// <summary>
/// 오라클 오류 번호(ORA-XXXXX / PLS-XXXXX) 하나에 대한 초보자용 설명 항목.
/// 제목·설명·해결 방법마다 리소스 키와 한국어 기본 문구를 함께 가진다.
/// </summary>
public sealed record OracleErrorEntry(
    string VendorCode,
    string Icon,
    string TitleKey,
    string TitleFallbackKo,
    string DescKey,
    string DescFallbackKo,
    string FixKey,
    string FixFallbackKo);

public static class OracleErrorCatalog
{
    /// <summary>
    /// The lookbehind rejects a match glued to a preceding letter or digit, and `(?!\d)` rejects
    /// longer digit runs, so "ORA-009421" does not match. With no IgnoreCase option, only uppercase
    /// ORA/PLS prefixes match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CodeRx =
        new(
            @"(?<![A-Za-z0-9])(?:ORA|PLS)-\d{5}(?!\d)",
            System.Text.RegularExpressions.RegexOptions.Compiled
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// ORA-06550 래퍼 뒤에서 원인 번호(PLS-XXXXX 또는 "PL/SQL: ORA-XXXXX")를 찾는 식.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RootCauseAfterMarkerRx =
        new(
            @"PLS-(?<pls>\d{5})(?!\d)|PL/SQL:\s*ORA-(?<ora>\d{5})(?!\d)",
            System.Text.RegularExpressions.RegexOptions.Compiled
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// "ORA-00904" with "Title" gives "OraErr_00904_Title"; "PLS-00103" with "Desc" gives
    /// "OraErr_PLS00103_Desc".
    /// </summary>
    private static string K(string vendorCode, string field)
        => "OraErr_" + vendorCode
            .Replace("ORA-", string.Empty, StringComparison.Ordinal)
            .Replace("PLS-", "PLS", StringComparison.Ordinal)
            + "_" + field;

    /// <summary>
    /// An empty or null fix text leaves `FixKey` empty instead of producing a key; title and
    /// description keys are always produced.
    /// </summary>
    private static OracleErrorEntry E(string code, string icon,
                                      string title, string desc, string fix)
        => new(
            VendorCode: code,
            Icon: icon,
            TitleKey: K(code, "Title"), TitleFallbackKo: title,
            DescKey: K(code, "Desc"), DescFallbackKo: desc,
            FixKey: string.IsNullOrEmpty(fix) ? string.Empty : K(code, "Fix"),
            FixFallbackKo: fix);

    /// <summary>
    /// Runs once, from the `Map` initializer; the code string of each entry becomes its dictionary
    /// key.
    /// </summary>
    private static Dictionary<string, OracleErrorEntry> Build()
    {
        var list = new List<OracleErrorEntry>
        {
            E("ORA-00904", "🔍", "컬럼을 찾지 못했어요",
                "입력한 컬럼 이름이 이 테이블에 없어요!",
                "왼쪽 패널에서 테이블을 펼쳐 컬럼 이름을 확인하거나, Ctrl+Space 로 자동완성을 써보세요."),
            E("ORA-00942", "📋", "테이블을 찾지 못했어요",
                "입력한 이름의 테이블이나 뷰가 없어요!",
                "왼쪽 오브젝트 브라우저에서 테이블 이름을 확인하세요. 스키마 이름도 필요할 수 있어요 (예: OWNER.TABLENAME)."),
            E("ORA-00001", "🔑", "중복된 값이 들어왔어요",
                "이미 같은 기본키(PK) 값이 있어서 또 저장할 수 없어요!",
                "INSERT 전에 SELECT 로 이미 있는 값인지 확인해보세요."),
            E("ORA-01722", "🔢", "숫자 변환에 실패했어요",
                "숫자로 바꿀 수 없는 값이 있어요!",
                "숫자 컬럼에 문자가 들어가려고 했어요. 따옴표('') 와 값을 확인해보세요."),
            E("ORA-01858", "📅", "날짜 형식이 맞지 않아요",
                "날짜에 숫자가 와야 할 곳에 다른 문자가 있어요!",
                "TO_DATE('2024-01-15', 'YYYY-MM-DD') 형식을 써보세요."),
            E("ORA-01847", "📅", "일 값이 범위를 벗어났어요",
                "날짜의 일(Day) 은 1 부터 그 달의 마지막 날 사이여야 해요!",
                "일 값이 그 달에 있는 날인지 확인하세요. 예: 2월 30일은 없어요."),
            E("ORA-01843", "📅", "월 이름이 올바르지 않아요",
                "날짜 형식의 월 부분이 맞지 않아요!",
                "TO_DATE('2024-01-15', 'YYYY-MM-DD') 형식으로 써주세요."),
            E("ORA-00933", "✏️", "SQL 명령이 완성되지 않았어요",
                "SQL 문법에 오류가 있어요!",
                "SELECT, FROM, WHERE 구조를 확인하세요. 세미콜론(;) 이 잘못된 위치에 있을 수도 있어요."),
            E("ORA-00936", "✏️", "표현식이 빠졌어요",
                "뭔가 더 써야 할 곳이 비어있어요!",
                "SELECT 뒤에 컬럼, FROM 뒤에 테이블 이름이 있는지 확인하세요."),
            E("ORA-00907", "()", "괄호가 맞지 않아요",
                "여는 괄호 '(' 와 닫는 괄호 ')' 수가 맞지 않아요!",
                "괄호를 하나씩 세어보세요. 여는 괄호 ( 와 닫는 괄호 ) 수가 같아야 해요."),
            E("ORA-00911", "⚡", "잘못된 문자가 있어요",
                "SQL 에 쓸 수 없는 특수문자가 있어요!",
                "세미콜론(;) 이나 특수문자가 잘못된 위치에 있는지 확인하세요."),
            E("ORA-00923", "✏️", "FROM 이 없어요",
                "SELECT 문에 FROM 이 빠졌어요!",
                "SELECT 컬럼명 FROM 테이블명 형태로 써야 해요."),
            E("ORA-01400", "⚠️", "필수 값이 비어있어요",
                "NULL 을 허용하지 않는 컬럼에 빈 값을 넣으려 했어요!",
                "이 컬럼은 반드시 값이 있어야 해요. 빠진 컬럼이 없는지 확인하세요."),
            E("ORA-02287", "✏️", "시퀀스를 여기서는 못 써요",
                "시퀀스 번호는 서브쿼리 안에서 쓸 수 없어요.",
                "시퀀스는 바깥쪽 SELECT 에 두세요. 「최대」를 「전체」로 바꿔 보세요."),
            E("ORA-02291", "🔗", "참조하는 값이 없어요",
                "외래 키(FK) 가 참조하는 테이블에 해당 값이 없어요!",
                "다른 테이블에 먼저 데이터를 넣은 후 이 테이블에 넣어야 해요."),
            E("ORA-02292", "🔗", "다른 곳에서 사용 중이에요",
                "이 데이터를 다른 테이블에서 참조하고 있어서 삭제할 수 없어요!",
                "이 데이터를 사용하는 자식 테이블의 데이터를 먼저 삭제하세요."),
            E("ORA-00054", "🔒", "자원이 잠겨 있어요",
                "다른 세션이 이 테이블을 사용 중이에요 (LOCK)!",
                "잠시 후 다시 시도하거나, 도구 → 모니터링 → Lock 모니터로 확인해보세요."),
            E("ORA-01403", "🔍", "데이터가 없어요",
                "SELECT INTO 에서 조건에 맞는 데이터가 없어요 (NO_DATA_FOUND)!",
                "WHERE 조건을 확인하거나 EXCEPTION 블록에서 처리해보세요."),
            E("ORA-01422", "📊", "결과가 너무 많아요",
                "SELECT INTO 에서 여러 행이 반환됐어요 (TOO_MANY_ROWS)!",
                "WHERE 조건을 더 구체적으로 하거나, CURSOR 를 사용해서 여러 행을 처리하세요."),
            E("ORA-01031", "🔒", "권한이 없어요",
                "이 작업을 할 권한이 없어요!",
                "올바른 계정으로 접속했는지 확인하거나 관리자에게 권한을 요청하세요."),
            E("ORA-00955", "📋", "이미 같은 이름이 있어요",
                "이미 이 이름의 오브젝트가 존재해요!",
                "CREATE OR REPLACE 를 사용하거나 기존 오브젝트를 DROP 후 다시 시도하세요."),
            E("ORA-04063", "⚙", "오브젝트에 오류가 있어요",
                "참조하는 프로시저나 함수에 컴파일 오류가 있어요!",
                "오브젝트 트리에서 우클릭 → '컴파일 오류 확인' 으로 확인하세요."),
            E("ORA-06512", "📝", "PL/SQL 오류 위치예요",
                "PL/SQL 코드의 특정 줄에서 오류가 발생했어요.",
                "컴파일 오류 탭에서 줄 번호를 클릭하면 해당 위치로 이동해요."),
            E("PLS-00103", "📝", "예상치 못한 단어가 있어요",
                "PL/SQL 문법에 예상치 못한 단어나 기호가 있어요!",
                "BEGIN/END, IF/END IF, LOOP/END LOOP 쌍이 맞는지 확인하세요."),
            E("PLS-00201", "📝", "선언되지 않은 이름이에요",
                "사용하려는 변수나 함수가 선언되어 있지 않아요!",
                "DECLARE 블록에 변수를 먼저 선언했는지 확인하세요."),
            E("ORA-12541", "🔌", "Oracle 에 연결할 수 없어요",
                "Oracle 데이터베이스에 연결할 수 없어요 (TNS 리스너 없음)!",
                "Oracle 서비스가 실행 중인지, 포트 번호(기본: 1521) 가 맞는지 확인하세요."),
            E("ORA-12505", "🔌", "데이터베이스 이름이 틀렸어요",
                "입력한 SID 또는 서비스명이 올바르지 않아요!",
                "연결 설정에서 SID/서비스명을 확인하세요 (예: FREEPDB1)."),
            E("ORA-01017", "🔒", "아이디 또는 비밀번호가 틀렸어요",
                "사용자 이름이나 비밀번호가 올바르지 않아요!",
                "아이디와 비밀번호를 다시 확인하세요. 대소문자도 구분해요."),
            E("ORA-00900", "✏️", "SQL 문장이 아니에요",
                "오라클이 이 글을 SQL 문장으로 읽지 못했어요.",
                "첫 낱말이 SELECT·INSERT 같은 명령어인지 확인하세요."),
            E("ORA-00913", "✏️", "값의 개수가 많아요",
                "컬럼 수보다 넣으려는 값이 더 많아요.",
                "INSERT 의 컬럼 목록과 VALUES 목록의 개수를 맞추세요."),
            E("ORA-00918", "✏️", "컬럼 이름이 겹쳐요",
                "두 테이블에 같은 이름의 컬럼이 있어서 하나를 고를 수 없어요.",
                "컬럼 앞에 테이블 이름이나 별칭을 붙이세요."),
            E("ORA-00920", "✏️", "비교 기호가 잘못됐어요",
                "WHERE 조건의 비교 기호가 오라클이 아는 형태가 아니에요.",
                "부등호와 등호, BETWEEN·IN·LIKE 표기를 확인하세요."),
            E("ORA-00932", "🔢", "자료형이 서로 안 맞아요",
                "서로 다른 자료형을 한자리에서 견주거나 이으려 했어요.",
                "TO_CHAR·TO_NUMBER·TO_DATE 로 자료형을 맞춘 뒤 다시 실행하세요."),
            E("ORA-00934", "📊", "여기에는 집계 함수를 못 써요",
                "WHERE 나 GROUP BY 자리에는 SUM·COUNT 같은 집계 함수를 쓸 수 없어요.",
                "집계 조건은 WHERE 가 아니라 HAVING 에 쓰세요."),
            E("ORA-00937", "📊", "집계와 일반 컬럼이 섞였어요",
                "집계 함수와 일반 컬럼을 함께 골랐는데 묶는 기준이 없어요.",
                "일반 컬럼을 전부 GROUP BY 에 적어 주세요."),
            E("ORA-00979", "📊", "GROUP BY 에 빠진 컬럼이 있어요",
                "고른 컬럼 가운데 GROUP BY 에 없는 것이 있어요.",
                "집계하지 않는 컬럼은 전부 GROUP BY 에 적어 주세요."),
            E("ORA-01008", "🏷", "값을 안 넣은 바인드가 있어요",
                "SQL 안의 바인드 변수 가운데 값이 비어 있는 것이 있어요.",
                "바인드 변수 창에서 빈 칸을 채우고 다시 실행하세요."),
            E("ORA-01039", "🔒", "원본 테이블 권한이 없어요",
                "뷰는 보이지만 그 뷰가 읽는 테이블에는 권한이 없어요.",
                "관리자에게 원본 테이블 조회 권한을 요청하세요."),
            E("ORA-01555", "⏳", "예전 시점 데이터를 못 읽어요",
                "조회가 오래 걸리는 사이에 읽으려던 시점의 자료가 정리됐어요.",
                "조회 범위를 좁히거나 한가한 시간에 다시 실행하세요."),
            E("ORA-01720", "🔒", "다시 넘겨줄 권한이 없어요",
                "뷰를 만들려면 원본 테이블 권한을 남에게 넘길 수 있어야 해요.",
                "관리자에게 GRANT OPTION 이 붙은 권한을 요청하세요."),
            E("ORA-01745", "🏷", "바인드 이름이 잘못됐어요",
                "콜론 뒤의 바인드 변수 이름이 규칙에 맞지 않아요.",
                "바인드 이름은 글자로 시작하고 예약어를 피하세요."),
            E("ORA-01795", "📊", "IN 목록이 너무 길어요",
                "한 IN 절에는 값을 1000개까지만 넣을 수 있어요.",
                "값을 1000개씩 나눠 OR 로 잇거나, 임시 테이블에 넣고 조인하세요."),
            E("ORA-01821", "📅", "날짜 서식을 알 수 없어요",
                "TO_DATE 등에 적은 날짜 서식 문자열을 오라클이 몰라요.",
                "'YYYY-MM-DD HH24:MI:SS' 처럼 아는 서식으로 고치세요."),
            E("ORA-01917", "🔍", "그런 사용자나 롤이 없어요",
                "적어 준 이름의 사용자나 롤이 이 데이터베이스에 없어요.",
                "이름 철자와 대소문자를 확인하세요."),
            E("ORA-02030", "🔒", "이 뷰는 조회만 돼요",
                "V$ 같은 고정 뷰에는 조회만 할 수 있어요.",
                "이 뷰에는 INSERT·UPDATE·DELETE 를 쓰지 마세요."),
            E("ORA-03113", "🔌", "연결이 갑자기 끊겼어요",
                "데이터베이스와의 연결이 예고 없이 끊어졌어요.",
                "다시 접속해 보고, 계속 끊기면 관리자에게 알려 주세요."),
            E("ORA-04043", "🔍", "그런 오브젝트가 없어요",
                "적어 준 이름의 오브젝트를 찾지 못했어요.",
                "오브젝트 브라우저에서 이름과 스키마를 확인하세요."),
            E("ORA-06550", "📝", "PL/SQL 을 컴파일하지 못했어요",
                "블록 안에서 오류가 났어요. 진짜 원인은 함께 온 PLS- 번호 쪽에 적혀 있어요.",
                "상세내역에서 PLS- 로 시작하는 줄과 줄 번호를 확인하세요."),
            E("ORA-12154", "🔌", "연결 이름을 찾지 못했어요",
                "입력한 연결 이름을 TNS 설정에서 찾지 못했어요.",
                "연결 설정의 호스트 항목과 서비스 이름을 확인하세요."),
            E("ORA-12571", "🔌", "통신이 중간에 끊겼어요",
                "데이터베이스로 보내던 자료가 도중에 끊겼어요.",
                "네트워크 상태를 확인하고 다시 연결해 보세요."),
            E("ORA-31603", "🔒", "이 오브젝트의 정의를 못 읽어요",
                "남의 스키마 DDL 을 읽으려면 카탈로그 조회 롤이 필요해요.",
                "관리자에게 SELECT_CATALOG_ROLE 을 요청하세요."),
        };

        // 같은 번호는 사전에 단 한 번만 있어야 해요(빌드 시점 불변식).
        var map = new Dictionary<string, OracleErrorEntry>(StringComparer.OrdinalIgnoreCase);
        // `TryAdd` uses the case-insensitive comparer, so two codes differing only in case count
        // as duplicates.
        foreach (var e in list)
        {
            // The throw happens during static initialization, so a duplicate surfaces as a
            // `TypeInitializationException` on first use of the class.
            if (!map.TryAdd(e.VendorCode, e))
                throw new InvalidOperationException("오류 사전에 같은 번호가 두 번 있어요: " + e.VendorCode);
        }
        return map;
    }

    /// <summary>
    /// Static initializers run in textual order, so `Map` is built before `Codes` reads it; moving
    /// `Codes` above this line would make it read a null field.
    /// </summary>
    private static readonly Dictionary<string, OracleErrorEntry> Map = Build();

    /// <summary>
    /// Built once from the dictionary values and exposed read-only.
    /// </summary>
    public static IReadOnlyList<string> Codes { get; } =
        Map.Values.Select(e => e.VendorCode).ToList().AsReadOnly();

    /// <summary>
    /// Null or empty input returns null without touching the map. The lookup ignores case, so
    /// "ora-00942" finds the ORA-00942 entry, and an unknown code returns null.
    /// </summary>
    public static OracleErrorEntry? Find(string? vendorCode)
        => string.IsNullOrEmpty(vendorCode)
            ? null
            : Map.GetValueOrDefault(vendorCode);

    public static string? MatchAnyCode(string? rawError)
    {
        if (string.IsNullOrEmpty(rawError))
            return null;
        // Only the first pattern match in the message is considered.
        var match = CodeRx.Match(rawError);
        // The match is returned whether or not it is catalogued.
        return match.Success ? match.Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// 메시지의 첫 ORA/PLS 번호가 사전에 있는 번호일 때만 그 번호를 돌려준다.
    /// </summary>
    public static string? MatchCode(string? rawError)
    {
        var code = MatchAnyCode(rawError);
        // A first number missing from the catalogue yields null, even if a later number in the
        // message is catalogued.
        return code is not null && Map.ContainsKey(code) ? code : null;
    }

    /// <summary>
    /// 원인 번호를 찾는다. 첫 번호가 ORA-06550 이 아니면 그 번호를 돌려주고, ORA-06550 이면 그 뒤에서
    /// PLS-XXXXX 또는 "PL/SQL: ORA-XXXXX" 를 찾아(ORA-06512·ORA-06508 은 건너뜀) 처음 나온 것을 돌려준다.
    /// 찾지 못하면 ORA-06550 을 그대로 돌려준다.
    /// </summary>
    public static string? MatchRootCauseCode(string? rawError)
    {
        // Null or empty text, or text with no code, yields null.
        if (string.IsNullOrEmpty(rawError)) return null;
        var first = CodeRx.Match(rawError);
        // 메시지 본문의 주 오류 번호가 ORA-06550 이 아니면 그것이 당연한 원인 번호다.
        if (!first.Success) return null;
        var leadCode = first.Value.ToUpperInvariant();
        // Any first number other than ORA-06550 is returned as is, even if it is not catalogued.
        if (!string.Equals(leadCode, "ORA-06550", StringComparison.Ordinal)) return leadCode;

        // Only text after the wrapper match is searched. A later bare ORA- number is a candidate
        // only when written as "PL/SQL:", optional whitespace, then ORA-; PLS- numbers count
        // anywhere.
        foreach (System.Text.RegularExpressions.Match after in RootCauseAfterMarkerRx.Matches(
            rawError[(first.Index + first.Length)..]))
        {
            // Exactly one named group succeeds per match, so the candidate is rebuilt from its
            // prefix and the five captured digits.
            var candidate = after.Groups["pls"].Success
                ? "PLS-" + after.Groups["pls"].Value
                : "ORA-" + after.Groups["ora"].Value;
            // Stack-position numbers are passed over. For example, "ORA-06550 ... PL/SQL:
            // ORA-06512 ... PL/SQL: ORA-00942" yields ORA-00942.
            if (string.Equals(candidate, "ORA-06512", StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate, "ORA-06508", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The first candidate that is not skipped wins, whether or not it is catalogued.
            return candidate;
        }

        // 원인 번호 경로가 없으면 본문 첫 번호 그대로.
        return leadCode;
    }
}
