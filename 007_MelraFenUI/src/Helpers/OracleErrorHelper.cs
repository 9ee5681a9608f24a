/*
 * Turns raw Oracle and PL/SQL error text into friendly Korean explanations by finding a known
 * error code inside the message. Parse scans the static code table and returns the first entry
 * whose code appears anywhere in the text, or null. GetShortTitle and GetFriendlyDetail wrap that
 * entry around the raw text, and return the raw text unchanged when Parse finds nothing.
 * ForMessageTab chains GetFriendlyDetail into CredentialScrubber.Scrub, and
 * UnhandledExceptionSurface.DescribeForUser also routes through GetFriendlyDetail.
 */
namespace MelraFen.UI.Helpers;

/// <summary>
/// P173: Oracle 오류 메시지 해석 — 쉬운 말로 다시 설명해줘요.
/// </summary>
public record OracleErrorInfo(
    string Code,
    string Title,
    string FriendlyMessage,
    string Suggestion,
    string Icon);

public static class OracleErrorHelper
{
    /// <summary>
    /// The table is keyed by code with a case-insensitive comparer, but Parse never looks up a key:
    /// it enumerates the pairs and runs its own case-insensitive substring test. The comparer
    /// therefore only decides what counts as a duplicate key. Because the initializer uses the
    /// indexer, a repeated key in any letter case silently replaces the earlier entry. Each key
    /// must equal its record's Code, because GetFriendlyDetail prints Code.
    /// </summary>
    private static readonly Dictionary<string, OracleErrorInfo> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        // ── Oracle 오류 ────────────────────────────────────
        ["ORA-00904"] = new("ORA-00904", "컬럼을 찾지 못했어요",
            "입력한 컬럼 이름이 이 테이블에 없어요!",
            "왼쪽 패널에서 테이블을 펼쳐 컬럼 이름을 확인하거나, Ctrl+Space 로 자동완성을 써보세요.", "🔍"),

        ["ORA-00942"] = new("ORA-00942", "테이블을 찾지 못했어요",
            "입력한 이름의 테이블이나 뷰가 없어요!",
            "왼쪽 오브젝트 브라우저에서 테이블 이름을 확인하세요. 스키마 이름도 필요할 수 있어요 (예: OWNER.TABLENAME).", "📋"),

        ["ORA-00001"] = new("ORA-00001", "중복된 값이 들어왔어요",
            "이미 같은 기본키(PK) 값이 있어서 또 저장할 수 없어요!",
            "INSERT 전에 SELECT 로 이미 있는 값인지 확인해보세요.", "🔑"),

        ["ORA-01722"] = new("ORA-01722", "숫자 변환에 실패했어요",
            "숫자로 바꿀 수 없는 값이 있어요!",
            "숫자 컬럼에 문자가 들어가려고 했어요. 따옴표('') 와 값을 확인해보세요.", "🔢"),

        ["ORA-01858"] = new("ORA-01858", "날짜 형식이 맞지 않아요",
            "날짜에 숫자가 와야 할 곳에 다른 문자가 있어요!",
            "TO_DATE('2024-01-15', 'YYYY-MM-DD') 형식을 써보세요.", "📅"),

        ["ORA-01847"] = new("ORA-01847", "월 값이 범위를 벗어났어요",
            "날짜의 월(Month) 은 1~12 사이여야 해요!",
            "날짜 형식 문자열을 다시 확인하세요. 예: 'YYYY-MM-DD'", "📅"),

        ["ORA-01843"] = new("ORA-01843", "월 이름이 올바르지 않아요",
            "날짜 형식의 월 부분이 맞지 않아요!",
            "TO_DATE('2024-01-15', 'YYYY-MM-DD') 형식으로 써주세요.", "📅"),

        ["ORA-00933"] = new("ORA-00933", "SQL 명령이 완성되지 않았어요",
            "SQL 문법에 오류가 있어요!",
            "SELECT, FROM, WHERE 구조를 확인하세요. 세미콜론(;) 이 잘못된 위치에 있을 수도 있어요.", "✏\uFE0F"),

        ["ORA-00936"] = new("ORA-00936", "표현식이 빠졌어요",
            "뭔가 더 써야 할 곳이 비어있어요!",
            "SELECT 뒤에 컬럼, FROM 뒤에 테이블 이름이 있는지 확인하세요.", "✏\uFE0F"),

        ["ORA-00907"] = new("ORA-00907", "괄호가 맞지 않아요",
            "여는 괄호 '(' 와 닫는 괄호 ')' 수가 맞지 않아요!",
            "괄호를 하나씩 세어보세요. 여는 괄호 ( 와 닫는 괄호 ) 수가 같아야 해요.", "()"),

        ["ORA-00911"] = new("ORA-00911", "잘못된 문자가 있어요",
            "SQL 에 쓸 수 없는 특수문자가 있어요!",
            "세미콜론(;) 이나 특수문자가 잘못된 위치에 있는지 확인하세요.", "⚡"),

        ["ORA-00923"] = new("ORA-00923", "FROM 이 없어요",
            "SELECT 문에 FROM 이 빠졌어요!",
            "SELECT 컬럼명 FROM 테이블명 형태로 써야 해요.", "✏\uFE0F"),

        ["ORA-01400"] = new("ORA-01400", "필수 값이 비어있어요",
            "NULL 을 허용하지 않는 컬럼에 빈 값을 넣으려 했어요!",
            "이 컬럼은 반드시 값이 있어야 해요. 빠진 컬럼이 없는지 확인하세요.", "⚠\uFE0F"),

        ["ORA-02291"] = new("ORA-02291", "참조하는 값이 없어요",
            "외래 키(FK) 가 참조하는 테이블에 해당 값이 없어요!",
            "다른 테이블에 먼저 데이터를 넣은 후 이 테이블에 넣어야 해요.", "🔗"),

        ["ORA-02292"] = new("ORA-02292", "다른 곳에서 사용 중이에요",
            "이 데이터를 다른 테이블에서 참조하고 있어서 삭제할 수 없어요!",
            "이 데이터를 사용하는 자식 테이블의 데이터를 먼저 삭제하세요.", "🔗"),

        ["ORA-00054"] = new("ORA-00054", "자원이 잠겨 있어요",
            "다른 세션이 이 테이블을 사용 중이에요 (LOCK)!",
            "잠시 후 다시 시도하거나, 도구 → 모니터링 → Lock 모니터로 확인해보세요.", "🔒"),

        ["ORA-01403"] = new("ORA-01403", "데이터가 없어요",
            "SELECT INTO 에서 조건에 맞는 데이터가 없어요 (NO_DATA_FOUND)!",
            "WHERE 조건을 확인하거나 EXCEPTION 블록에서 처리해보세요.", "🔍"),

        ["ORA-01422"] = new("ORA-01422", "결과가 너무 많아요",
            "SELECT INTO 에서 여러 행이 반환됐어요 (TOO_MANY_ROWS)!",
            "WHERE 조건을 더 구체적으로 하거나, CURSOR 를 사용해서 여러 행을 처리하세요.", "📊"),

        ["ORA-01031"] = new("ORA-01031", "권한이 없어요",
            "이 작업을 할 권한이 없어요!",
            "올바른 계정으로 접속했는지 확인하거나 관리자에게 권한을 요청하세요.", "🔒"),

        ["ORA-00955"] = new("ORA-00955", "이미 같은 이름이 있어요",
            "이미 이 이름의 오브젝트가 존재해요!",
            "CREATE OR REPLACE 를 사용하거나 기존 오브젝트를 DROP 후 다시 시도하세요.", "📋"),

        ["ORA-04063"] = new("ORA-04063", "오브젝트에 오류가 있어요",
            "참조하는 프로시저나 함수에 컴파일 오류가 있어요!",
            "오브젝트 트리에서 우클릭 → '컴파일 오류 확인' 으로 확인하세요.", "⚙"),

        ["ORA-06512"] = new("ORA-06512", "PL/SQL 오류 위치예요",
            "PL/SQL 코드의 특정 줄에서 오류가 발생했어요.",
            "컴파일 오류 탭에서 줄 번호를 클릭하면 해당 위치로 이동해요.", "📝"),

        ["PLS-00103"] = new("PLS-00103", "예상치 못한 단어가 있어요",
            "PL/SQL 문법에 예상치 못한 단어나 기호가 있어요!",
            "BEGIN/END, IF/END IF, LOOP/END LOOP 쌍이 맞는지 확인하세요.", "📝"),

        ["PLS-00201"] = new("PLS-00201", "선언되지 않은 이름이에요",
            "사용하려는 변수나 함수가 선언되어 있지 않아요!",
            "DECLARE 블록에 변수를 먼저 선언했는지 확인하세요.", "📝"),

        ["ORA-12541"] = new("ORA-12541", "Oracle 에 연결할 수 없어요",
            "Oracle 데이터베이스에 연결할 수 없어요 (TNS 리스너 없음)!",
            "Oracle 서비스가 실행 중인지, 포트 번호(기본: 1521) 가 맞는지 확인하세요.", "🔌"),

        ["ORA-12505"] = new("ORA-12505", "데이터베이스 이름이 틀렸어요",
            "입력한 SID 또는 서비스명이 올바르지 않아요!",
            "연결 설정에서 SID/서비스명을 확인하세요 (예: FREEPDB1).", "🔌"),

        ["ORA-01017"] = new("ORA-01017", "아이디 또는 비밀번호가 틀렸어요",
            "사용자 이름이나 비밀번호가 올바르지 않아요!",
            "아이디와 비밀번호를 다시 확인하세요. 대소문자도 구분해요.", "🔒"),
    };

    /// <summary>오류 메시지에서 ORA/PLS 코드를 찾아 도우미 정보 반환 — 없으면 null</summary>
    public static OracleErrorInfo? Parse(string? errorMessage)
    {
        // Null or empty text returns null at once. Whitespace-only text still goes through the
        // scan and matches nothing.
        if (string.IsNullOrEmpty(errorMessage)) return null;

        // The linear scan returns the first hit in enumeration order, not the code that appears
        // first in the message. For text holding both ORA-01403 and ORA-06512, the winning entry
        // depends on which key the enumeration reaches first.
        foreach (var kvp in _map)
        {
            // This is an ordinal, case-insensitive substring test, so "ora-00942" inside
            // lower-cased text still matches.
            if (errorMessage.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                return kvp.Value;
        }
        return null;
    }

    /// <summary>오류 메시지에 쉬운 말 제목을 붙여서 반환</summary>
    public static string GetShortTitle(string rawError)
    {
        var info = Parse(rawError);
        // Example: "ORA-00942: table or view does not exist" becomes the 📋 icon, then the 테이블을 찾지
        // 못했어요 title, then an em dash, then the untouched raw text.
        return info is not null
            ? $"{info.Icon} {info.Title} — {rawError}"
            : rawError;
    }

    /// <summary>도우미 정보 전체를 상세 문자열로 반환</summary>
    public static string GetFriendlyDetail(string rawError)
    {
        var info = Parse(rawError);
        // When no known code is found, the raw text passes through unchanged, without a header or
        // separator.
        if (info is null) return rawError;

        // The output starts with a header of code, icon and title, then the friendly message, then
        // the suggestion, then a separator line. The raw error comes last, so none of the original
        // text is lost.
        return $"[{info.Code}]  {info.Icon}  {info.Title}\n\n" +
               $"{info.FriendlyMessage}\n\n" +
               $"💡 도움말: {info.Suggestion}\n\n" +
               $"─────────────────────\n" +
               $"원본 오류:\n{rawError}";
    }

    /// <summary>메시지 탭 표시용 — 도우미 변환 후 스크럽.
    /// 도우미(쉬운 말 변환)는 스크럽 *직전* 원본 오류로 파싱한다
    /// (스크럽으로 코드가 가려져 매칭을 잃지 않도록). 그 결과를 스크럽한다.
    /// isError=false면 도우미를 건너뛴다(성공 메시지에 오진 방지).</summary>
    public static string ForMessageTab(string statusMessage, bool isError)
    {
        // Success text skips the helper and goes straight to scrubbing.
        var friendly = isError ? GetFriendlyDetail(statusMessage) : statusMessage;
        // Scrub returns a tuple; only Item1 reaches the caller, and the other items are dropped.
        return Core.Diagnostics.CredentialScrubber.Scrub(friendly).Item1;
    }

}
