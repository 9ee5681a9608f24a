using MelraFen.Core.Text;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// 단일 문 분류기. 첫 토큰의 대소문자 무시 비교 기반의
/// 단순 분류라 ISqlDialect 주입이 불필요하다. 단 하나의 함수로만 데이터 변경 여부를 판단한다.
///
/// 미지·인식불가 문은 Write 로 분류한다("SELECT 가 아닌 모든 것은 변경한다").
///   - 알려진 읽기만 Read, 알려진 쓰기는 Write, 인식하는 DDL 만 Ddl, 나머지는 Write.
/// 주석(-- 또는 /*…*/)은 앞단 트림(SqlScrub.StripComments)으로 제거한다.
/// </summary>
public static class StatementKindClassifier
{
    /// <summary>
    /// Only these four characters separate words. Other whitespace, such as a form feed, stays part
    /// of the first word.
    /// </summary>
    private static readonly char[] WordSeparators = { ' ', '\t', '\n', '\r' };

    // 읽기 유지 — EXPLAIN (EXPLAIN PLAN FOR SELECT ...) 은 Read 로 분류한다.
    private static readonly string[] ReadWords = { "SELECT", "WITH", "EXPLAIN" };

    // 쓰기 — 어느 모드에서든 치명성이 명백.
    private static readonly string[] WriteWords = { "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE" };

    // DDL 로 분류하는 첫 토큰.
    private static readonly string[] DdlWords = { "CREATE", "ALTER", "DROP", "GRANT", "REVOKE" };

    /// <summary>단일 문의 실행 분류. 주석 전용·빈 문·알 수 없는 첫 토큰은 안전쪽(Write).</summary>
    public static StatementKind Classify(string statement)
    {
        var w1 = FirstWord(statement);
        if (w1 is null) return StatementKind.Write;

        // ① 알려진 읽기 → Read.
        foreach (var r in ReadWords)
            if (Same(w1, r)) return StatementKind.Read;

        // ② 알려진 쓰기 → Write.
        foreach (var w in WriteWords)
            if (Same(w1, w)) return StatementKind.Write;

        // ③ 인식하는 DDL → Ddl.
        foreach (var d in DdlWords)
            if (Same(w1, d)) return StatementKind.Ddl;

        // ④ 미지·인식불가 → Write(안전쪽, DDL 로 격상 안 함).
        return StatementKind.Write;
    }

    /// <summary>Read 가 아니면 전부 true(DDL 이 데이터까지 변경하므로 필연).
    /// 쓰기 여부를 이 함수 하나로만 판단하게 단일화한다.</summary>
    public static bool ChangesData(string statement) => Classify(statement) != StatementKind.Read;

    /// <summary>첫 토큰이 알려진 쓰기·DDL 인 문(결과 집합 없음)만 true. 읽기·미지 토큰은 false.</summary>
    public static bool IsKnownWriteOrDdl(string statement) =>
        FirstWord(statement) is { } w1 && WriteWords.Concat(DdlWords).Any(k => Same(w1, k));

    /// <summary>주석·여는 괄호를 걷어낸 첫 토큰. 빈 문·주석 전용 문은 null.</summary>
    private static string? FirstWord(string statement)
    {
        // A blank statement is treated as Write, never Read, so callers err toward treating it as
        // a change.
        if (string.IsNullOrWhiteSpace(statement)) return null;

        var s = SqlScrub.StripComments(statement.Replace('\r', '\n')).TrimStart();
        while (s.Length > 0 && s[0] == '(') s = s[1..].TrimStart();  // '(' + SELECT.. 서브쿼리식 문 구제

        // The first keyword must be followed by one of the separators. For example, "SELECT*FROM
        // t" yields the token "SELECT*FROM", which is classified as Write.
        var words = s.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
        // A statement that held only comments ends up here as Write.
        if (words.Length == 0) return null;

        return words[0].TrimStart('(');
    }

    /// <summary>
    /// The comparison ignores case, so "select" and "Select" classify the same as "SELECT".
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
