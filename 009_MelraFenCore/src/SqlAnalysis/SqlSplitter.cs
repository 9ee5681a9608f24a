using System.Text;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// SQL 문자열을 단일 문(statement) 단위로 분리한다.
/// ';' 기준으로 자르되, 작은따옴표 문자열 내부의 ';'는 무시한다.
///
/// ★ 폐기됨: 줄 주석 루틴이 줄바꿈을 건너뛰어 다음 줄이 주석에 붙어 사라지는 버그가 있다
/// (예: "... --코멘트\nWHERE x;" → WHERE가 주석에 붙어 사라짐).
/// 정상 분리는 ISqlDialect.SplitStatements(SqlText.SplitByDialect) 를 쓰세요.
/// </summary>
[Obsolete("깨진 구현이에요 — 줄 주석이 다음 줄을 삼켜 WHERE 절이 사라져요. ISqlDialect.SplitStatements 를 쓰세요 (설계서 laneA_design.md ⑦ STEP 1-6).", error: true)]
public static class SqlSplitter
{
    public static List<string> Split(string input)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        var inString = false;
        // Only a single quote ever opens a string. Double-quoted identifiers are not tracked, so a
        // ';' inside them still splits.
        var quoteChar = '\'';

        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];

            // 줄 주석 -- : 한 줄을 통째로 통과시킨다.
            if (!inString && c == '-' && i + 1 < input.Length && input[i + 1] == '-')
            {
                // The comment text is appended to the current statement, so comments remain in the
                // returned pieces.
                while (i < input.Length && input[i] != '\n')
                    sb.Append(input[i++]);
                continue;  // '\n' 은 for 의 증가식에서 건너뛴다
            }

            // A doubled quote such as 'it''s' closes and then reopens the string, so the in-string
            // state is right again after it.
            if (c == '\'' && !inString)
            {
                inString = true;
                quoteChar = c;
            }
            else if (inString && c == quoteChar)
            {
                // 닫는 따옴표
                inString = false;
            }

            // The ';' itself is never appended to any returned statement.
            if (!inString && c == ';')
            {
                var stmt = sb.ToString().Trim();
                // Empty pieces, such as those from ";;" or a trailing ';', are dropped.
                if (!string.IsNullOrWhiteSpace(stmt))
                    result.Add(stmt);
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        // Text after the last ';' is still returned as a statement.
        var last = sb.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(last))
            result.Add(last);

        return result;
    }
}
