using System.Data;
using System.Text;

namespace MelraFen.Core.Grid;

/// <summary>
/// DataTable → Markdown 표(GitHub 형식). 머리글 줄, 구분 줄(---), 행마다 한 줄.
/// 칸 안의 | 는 \| 로, 줄바꿈은 &lt;br&gt; 로 바꿔 표가 깨지지 않게 한다. NULL 은 빈 칸.
/// </summary>
public static class MarkdownTableBuilder
{
    /// <summary>
    /// 표 전체, 또는 <paramref name="rows"/> 가 주어지면 그 행들만(주어진 순서대로) 쓴다.
    /// </summary>
    public static string Build(DataTable table, IEnumerable<DataRow>? rows = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        var columns = table.Columns.Cast<DataColumn>().ToList();
        var sb = new StringBuilder();

        sb.Append('|');
        foreach (var c in columns) sb.Append(' ').Append(Cell(c.ColumnName)).Append(" |");
        sb.AppendLine();
        sb.Append('|');
        foreach (var _ in columns) sb.Append(" --- |");
        sb.AppendLine();

        foreach (var row in rows ?? table.Rows.Cast<DataRow>())
        {
            sb.Append('|');
            foreach (var c in columns)
            {
                var v = row[c];
                sb.Append(' ').Append(v is null or DBNull ? string.Empty : Cell(Convert.ToString(v) ?? string.Empty)).Append(" |");
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string Cell(string value)
        => value.Replace("|", "\\|").ReplaceLineEndings("<br>");
}
