/*
 * Picks the concept hint for the SQL text in front of a caret from a fixed keyword table. Find
 * upper-cases the text up to the caret and looks up each keyword's last occurrence in it. It keeps
 * the whole-word match that starts furthest right and returns that entry, so the hint follows the
 * clause the caret is currently in.
 */
namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// C11 개념 사전. caret 위치에서 "가장 가까운(뒤에 있는=앞쪽) 키워드"를 찾아 개념 설명을 돌려준다.
/// caret 위치에 따라 설명이 바뀌는 인터랙션. (타이핑 후 호출 대상)
/// </summary>
public static class SqlConceptHints
{
    /// <summary>
    /// Hex colour strings used as each entry's Accent; several entries share one colour, such as
    /// Var for ORDER BY and DECLARE.
    /// </summary>
    private const string Teal = "#4EC9B0", Blue = "#569CD6", Yellow = "#DCDCAA", Purple = "#C586C0", Orange = "#F5A623", Var = "#9CDCFE", Peach = "#CE9178", Green = "#2D7A2D", Red = "#E05252";

    public static SqlConceptHint? Find(string text, int caretOffset)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Clamping keeps any caret offset from throwing: an offset of 50 on 10 characters uses the
        // whole text, and a negative offset leaves an empty prefix, so the result is null.
        // Upper-casing matches the upper-case keywords under the ordinal search.
        var upto = text[..Math.Clamp(caretOffset, 0, text.Length)].ToUpperInvariant();
        SqlConceptHint? best = null;
        var bestIdx = -1;
        foreach (var h in All)
        {
            var idx = upto.LastIndexOf(h.Keyword, StringComparison.Ordinal);
            // Only a match starting further right than the current best replaces it.
            if (idx >= 0 && idx > bestIdx)
            {
                // Whole-word check: a letter, digit or underscore on either side rejects the
                // match, so SELECT inside "SELECTED" or FROM inside "MY_FROM" is not counted.
                var bl = idx == 0 || (!char.IsLetterOrDigit(upto[idx - 1]) && upto[idx - 1] != '_');
                var e = idx + h.Keyword.Length;
                var br = e >= upto.Length || (!char.IsLetterOrDigit(upto[e]) && upto[e] != '_');
                if (bl && br) { bestIdx = idx; best = h; }
            }
        }
        // Null when no keyword appears as a whole word before the caret.
        return best;
    }

    /// <summary>
    /// Two-word keywords are matched literally, so "GROUP BY" is only found with exactly one space
    /// between the words.
    /// </summary>
    public static IReadOnlyList<SqlConceptHint> All { get; } = new SqlConceptHint[]
    {
        new("SELECT",   "Concept_SELECT",   "가져올 열(컬럼)을 고르는 곳이에요. 여러 개는 쉼표(,)로 구분, * 는 전체", "📋", Blue),
        new("FROM",     "Concept_FROM",     "데이터를 가져올 표(테이블) 이름을 쓰는 곳이에요", "🗂", Teal),
        new("WHERE",    "Concept_WHERE",    "조건에 맞는 행만 골라요. 예: WHERE 나이 > 10", "🔍", Yellow),
        new("GROUP BY", "Concept_GROUP_BY", "같은 값끼리 묶어서 COUNT/SUM/AVG 등 통계를 계산해요", "📊", Orange),
        new("HAVING",   "Concept_HAVING",   "GROUP BY 결과에 조건을 추가해요 (WHERE 는 묶기 전, HAVING 은 묶은 후!)", "🔍", Yellow),
        new("ORDER BY", "Concept_ORDER_BY", "결과를 정렬해요. ASC(작은 값 먼저) 또는 DESC(큰 값 먼저)", "↕", Var),
        new("JOIN",     "Concept_JOIN",     "두 표를 공통 컬럼으로 연결해요. ON 뒤에 연결 조건을 써요", "🔗", Purple),
        new("INSERT",   "Concept_INSERT",   "새 데이터를 테이블에 추가해요. VALUES 뒤에 값을 써요", "➕", Teal),
        new("UPDATE",   "Concept_UPDATE",   "있는 데이터를 수정해요. WHERE 조건 없이 실행하면 모든 행이 바뀌어요!", "✏\uFE0F", Orange),
        new("DELETE",   "Concept_DELETE",   "행을 지워요. WHERE 없으면 모든 데이터가 사라져요! 꼭 WHERE 를 써주세요", "⚠\uFE0F", Red),
        new("WITH",     "Concept_WITH",     "복잡한 쿼리를 이름 붙인 조각으로 나눠요 (CTE — 임시 표라고 생각해요)", "📦", Blue),
        new("DECLARE",  "Concept_DECLARE",  "PL/SQL 변수를 선언하는 블록이에요. BEGIN 앞에 변수 이름과 타입을 써요", "§", Var),
        new("BEGIN",    "Concept_BEGIN",    "PL/SQL 코드가 실행되는 시작 블록이에요. 반드시 END; 로 닫아야 해요", "▶", Teal),
        new("EXCEPTION","Concept_EXCEPTION","오류가 났을 때 처리하는 블록이에요. WHEN 오류명 THEN 처리코드", "⚠", Peach),
        new("PROCEDURE","Concept_PROCEDURE","SQL 명령들을 이름으로 묶어 저장하는 레시피예요", "⚙", Blue),
        new("FUNCTION", "Concept_FUNCTION", "값을 계산해서 결과를 돌려주는 블록이에요. RETURN 으로 반환해요", "ƒ", Purple),
        new("CURSOR",   "Concept_CURSOR",   "SELECT 결과를 한 줄씩 순서대로 읽는 책갈피예요", "↺", Teal),
        new("IF",       "Concept_IF",       "조건이 참이면 THEN 이후 코드를 실행해요. 반드시 END IF; 로 닫아요", "❓", Yellow),
        new("LOOP",     "Concept_LOOP",     "같은 코드를 반복해요. EXIT WHEN 조건 으로 반복을 멈춰요", "🔄", Orange),
        new("COMMIT",   "Concept_COMMIT",   "데이터 변경을 확정해서 영구 저장해요. 저장 버튼과 같아요!", "💾", Green),
        new("ROLLBACK", "Concept_ROLLBACK", "아직 COMMIT 전 변경을 모두 취소해요. 실수를 되돌릴 수 있어요!", "↩", Red),
    };
}
