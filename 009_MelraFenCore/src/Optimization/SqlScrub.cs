using System.Text;

namespace MelraFen.Core.Optimization;

/// <summary>
/// SQL 텍스트에서 주석과 문자열 리터럴을 공백으로 비우는 도우미예요.
///
/// <para>괄호 개수나 쉼표를 셀 때 문자열(<c>'(('</c>)·주석(<c>/* which(x) */</c>) 안의 글자가
/// 섞이지 않게 하려고 써요. 줄바꿈은 남겨서 줄 맞춤을 유지해요.</para>
///
/// <para>파서가 아니라서 구분 식별자(<c>"a(b"</c>) 안의 글자는 그대로 남아요.</para>
/// </summary>
public static class SqlScrub
{
    /// <summary>
    /// 문자열 리터럴과 주석 안을 공백으로 비워요. 줄바꿈은 남겨요.
    /// 문자열 리터럴은 인용부호까지 공백이 돼요.
    /// </summary>
    public static string Strip(string sql)
    {
        if (string.IsNullOrEmpty(sql)) return string.Empty;

        var sb = new StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            // -- 행 주석. 줄바꿈은 남겨요.
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                // Characters up to the newline are blanked. The newline is written back so later
                // text keeps its line number.
                for (; i < sql.Length && sql[i] != '\n'; i++) sb.Append(' ');
                if (i < sql.Length) sb.Append('\n');
                continue;
            }

            if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                for (; i < sql.Length && !(sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/'); i++)
                    sb.Append(sql[i] == '\n' ? '\n' : ' ');
                sb.Append("  ");
                i++;
                continue;
            }

            if (sql[i] == '\'')
            {
                // The opening quote is blanked too, so even the quote characters leave nothing to
                // count.
                sb.Append(' ');
                i++;
                // A doubled quote closes and then reopens a literal, so 'it''s' is blanked
                // completely as two adjacent literals.
                for (; i < sql.Length && sql[i] != '\''; i++)
                    sb.Append(sql[i] == '\n' ? '\n' : ' ');
                sb.Append(' ');
                continue;
            }

            sb.Append(sql[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 주석만 공백으로 비우고 문자열 리터럴은 그대로 남겨요. 줄바꿈은 남겨요.
    ///
    /// <para>주석 표시가 문자열 안에 있으면 주석으로 보지 않아요.</para>
    /// </summary>
    public static string StripComments(string sql)
    {
        if (string.IsNullOrEmpty(sql)) return string.Empty;

        var sb = new StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                for (; i < sql.Length && sql[i] != '\n'; i++) sb.Append(' ');
                if (i < sql.Length) sb.Append('\n');
                continue;
            }

            if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                for (; i < sql.Length && !(sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/'); i++)
                    sb.Append(sql[i] == '\n' ? '\n' : ' ');
                sb.Append("  ");
                i++;
                continue;
            }

            if (sql[i] == '\'')
            {
                // 문자열 리터럴은 내용 그대로 옮겨요. 닫는 인용부호는 있을 때만 적어요.
                sb.Append('\'');
                // The opening quote was already copied, so the scan starts after it. Comment
                // markers inside the literal are copied as plain text.
                i++;
                for (; i < sql.Length && sql[i] != '\''; i++)
                    sb.Append(sql[i]);
                // An unclosed literal runs to the end of the text, and no closing quote is
                // invented for it.
                if (i < sql.Length) sb.Append('\'');
                continue;
            }

            sb.Append(sql[i]);
        }
        return sb.ToString();
    }
}
