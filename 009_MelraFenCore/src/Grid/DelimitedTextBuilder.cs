using System;
using System.Data;
using System.Linq;
using System.Text;

namespace MelraFen.Core.Grid;

/// <summary>
/// 구분자 텍스트 생성기 — DataTable → CSV / 탭(Excel). BCL만 사용.
/// 결과 그리드 context menu의 Export CSV / Export Excel 본체.
///
/// RFC 4180 CSV — 구분자/인용부호/줄바꿈 포함 값은 "..."로 감싸고 내부 " 는 "" 로 이스케이프.
/// </summary>
public static class DelimitedTextBuilder
{
    public static string Build(DataTable table, char delimiter, bool includeHeader = true)
    {
        ArgumentNullException.ThrowIfNull(table);
        var sb = new StringBuilder();
        if (includeHeader)
            sb.AppendLine(string.Join(delimiter, table.Columns.Cast<DataColumn>().Select(c => QuoteField(c.ColumnName, delimiter))));
        foreach (DataRow row in table.Rows)
            sb.AppendLine(string.Join(delimiter, row.ItemArray.Select(v => QuoteField(v?.ToString() ?? "", delimiter))));
        return sb.ToString();
    }

    /// <summary>
    /// 행 목록을 헤더 없는 구분자 텍스트로 조립한다. 끝의 줄바꿈은 제거한다.
    /// </summary>
    public static string BuildFromRows(System.Collections.Generic.IEnumerable<System.Collections.Generic.IEnumerable<string>> rows, char delimiter)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var sb = new StringBuilder();
        foreach (var row in rows)
            sb.AppendLine(string.Join(delimiter, row.Select(f => QuoteField(f ?? "", delimiter))));
        // The trim also removes trailing empty rows, since they add only line breaks.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>RFC 4180 인용 — 구분자/인용부호/줄바꿈 감지 시 감싸고 인용부호 이스케이프.</summary>
    public static string QuoteField(string value, char delimiter)
    {
        // Example: He said "hi" becomes "He said ""hi""". Leading or trailing spaces alone do not
        // trigger quoting.
        if (value.Contains(delimiter) || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
