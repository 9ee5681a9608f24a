using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MelraFen.Abstractions;

namespace MelraFen.Core.Grid;

/// <summary>
/// Capacity 예측 그리드 → CSV / Excel 내보내기 빌더.
///
/// 사용자가 명시적으로 내보내기를 실행할 때 쓰이는 순수 빌더로, 서버·파일에는 접근하지 않는다.
///
/// 두 경로를 분리한다 — (A) 표시 사본: 제목 + 메타 + 예측 표(<see cref="BuildCsv"/>,
/// <see cref="ToDisplayTable"/>). (B) 원시 사본: <see cref="CapacityExportModel.RawColumnHeaders"/>와
/// <see cref="CapacityExportModel.RawRows"/>의 형식화되지 않은 값만 사용(<see cref="ToRawTable"/>) —
/// 표시용 문자열을 파싱해서 셀 값을 추측하지 않는다.
/// </summary>
public static class CapacityExportBuilder
{
    /// <summary>CSV 본문 빌드. 순서: 제목 행 → 메타 헤더 행 → 메타 행 → 빈 행 → 표 헤더 → 표 본문.</summary>
    public static string BuildCsv(CapacityExportModel m, char delimiter = ',')
    {
        // A null model throws; a model whose forecast table has no rows throws rather than
        // producing a file with only title and meta rows.
        ArgumentNullException.ThrowIfNull(m);
        if (m.Rows.Count == 0)
            throw new ArgumentException("예측 표가 비어 있습니다 — 빈 파일을 만들지 않습니다.", nameof(m));

        var sb = new StringBuilder();
        // Null cells become empty fields. Every field goes through QuoteField, so delimiters,
        // quotes and line breaks inside values stay within one cell.
        string Quote(string? v) => DelimitedTextBuilder.QuoteField(v ?? "", delimiter);

        // 제목 행 — 제목 / 대상
        sb.AppendLine(string.Join(delimiter, Quote(m.Title), Quote(m.Subject)));
        // 메타 헤더 행 — "라벨", "값"
        sb.AppendLine(string.Join(delimiter, Quote(m.MetaLabelHeader), Quote(m.MetaValueHeader)));
        // 메타 행 — 라벨 / 값
        foreach (var meta in m.Meta)
            sb.AppendLine(string.Join(delimiter, Quote(meta.Label), Quote(meta.Value)));
        // 빈 행(메타 ↔ 표 구분)
        sb.AppendLine();
        // 표 헤더
        sb.AppendLine(string.Join(delimiter, m.ColumnHeaders.Select(Quote)));
        // 표 본문 — 각 행의 셀을 그대로 기록
        foreach (var row in m.Rows)
            sb.AppendLine(string.Join(delimiter, row.Select(Quote)));
        return sb.ToString();
    }

    /// <summary>Excel용 <see cref="DataTable"/> 빌드 — 1시트, 메타 헤더 + 메타 + 빈 행 + 표, 누락 셀은 빈 문자열로 채움.</summary>
    public static DataTable ToDisplayTable(CapacityExportModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Rows.Count == 0)
            throw new ArgumentException("예측 표가 비어 있습니다 — 빈 시트를 만들지 않습니다.", nameof(m));

        // 열 수 — 표 컬럼 수, 최소 2열(메타 라벨/값 행 보장)
        var width = Math.Max(2, m.ColumnHeaders.Count);
        var dt = new DataTable();
        // 헤더명 — 첫 두 열은 제목/대상, 나머지는 서로 다른 공백 이름
        dt.Columns.Add(m.Title);
        dt.Columns.Add(m.Subject);
        for (var i = 2; i < width; i++)
            dt.Columns.Add(new string(' ', i - 1));

        // Short rows are padded with "" up to width, and cells beyond width are dropped.
        void AddRow(string?[] cells)
        {
            var r = dt.NewRow();
            for (var i = 0; i < width; i++)
                r[i] = i < cells.Length ? cells[i] : "";
            dt.Rows.Add(r);
        }

        AddRow(new[] { m.MetaLabelHeader, m.MetaValueHeader });
        foreach (var meta in m.Meta)
            AddRow([meta.Label, meta.Value]);
        // An empty array yields an all-blank separator row between the meta rows and the table.
        AddRow([]);
        AddRow(m.ColumnHeaders.ToArray());
        foreach (var row in m.Rows)
            AddRow(row.ToArray());
        return dt;
    }

    /// <summary>
    /// 원시 CSV/Excel용 <see cref="DataTable"/> 빌드 — <see cref="CapacityExportModel.RawColumnHeaders"/>(5개가 아니면 기본 헤더)
    /// + 안내 1행(<see cref="CapacityExportModel.RawNote"/>) + <see cref="CapacityExportModel.RawRows"/>.
    /// 표시용 메타(<see cref="CapacityExportModel.Meta"/>)는 넣지 않으며, 형식 문자열을 파싱하지 않는다.
    /// </summary>
    public static DataTable ToRawTable(CapacityExportModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Raw* 전용 프로퍼티만 사용한다.
        var columns = m.RawColumnHeaders is { Count: 5 }
            ? m.RawColumnHeaders
            : ["Period", "Days", "AnnualGrowthRate", "ProjectedBytes", "ProjectedRows"];

        var dt = new DataTable();
        // Columns are typed (string, int, double, long, long), so each raw value must convert to
        // its column's type or the assignment throws.
        dt.Columns.Add(columns[0], typeof(string));
        dt.Columns.Add(columns[1], typeof(int));
        dt.Columns.Add(columns[2], typeof(double));
        dt.Columns.Add(columns[3], typeof(long));
        dt.Columns.Add(columns[4], typeof(long));

        // 첫 행 — 안내 노트. 숫자 4열은 DBNull로 비워 둔다.
        var noteRow = dt.NewRow();
        // Only the first column carries the note. DBNull keeps the typed columns empty instead of
        // showing 0.
        noteRow[0] = m.RawNote;
        noteRow[1] = DBNull.Value;
        noteRow[2] = DBNull.Value;
        noteRow[3] = DBNull.Value;
        noteRow[4] = DBNull.Value;
        dt.Rows.Add(noteRow);

        // 원시 행 — 형식화되지 않은 typed 값
        foreach (var raw in m.RawRows)
        {
            var r = dt.NewRow();
            r[0] = raw.Period;
            r[1] = raw.Days;
            r[2] = raw.AnnualGrowthRate;
            r[3] = raw.ProjectedBytes;
            r[4] = raw.ProjectedRows;
            dt.Rows.Add(r);
        }
        return dt;
    }

    /// <summary>안전한 파일 이름 본체(Path.GetInvalidFileNameChars 치환, 최대 100자).</summary>
    public static string SafeFileStem(string owner, string table, DateTime at)
    {
        // The timestamp is formatted yyyyMMdd_HHmmss. Characters invalid in file names are
        // replaced with '_', e.g. owner "A/B" becomes "A_B".
        var raw = $"capacity_{owner}_{table}_{at:yyyyMMdd_HHmmss}";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        var stem = sb.ToString();
        if (string.IsNullOrEmpty(stem)) stem = "capacity";
        // The cut is taken after replacement, so a long owner or table name can push the timestamp
        // past the 100-char limit.
        return stem.Length > 100 ? stem[..100] : stem;
    }

    /// <summary>
    /// Excel 시트 이름 — 최대 31자, 금지 문자 <c>: \ / ? * [ ]</c>는 '_'로 치환. 비거나 공백뿐이면 "Sheet1".
    /// </summary>
    public static string SafeSheetName(string? name)
    {
        // A null or empty name returns "Sheet1" before any replacement.
        if (string.IsNullOrEmpty(name)) return "Sheet1";
        var banned = new[] { ':', '\\', '/', '?', '*', '[', ']' };
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
            sb.Append(Array.IndexOf(banned, ch) >= 0 ? '_' : ch);
        var safe = sb.ToString();
        // Truncation follows replacement, so the 31-char limit applies to the final text. A
        // whitespace-only result falls back to "Sheet1".
        if (safe.Length > 31) safe = safe[..31];
        return string.IsNullOrWhiteSpace(safe) ? "Sheet1" : safe;
    }

    /// <summary>내보내기 가능 여부 — 예측 행이 1건 이상 있어야 export 가능.</summary>
    public static bool CanExport(int projectionsCount) => projectionsCount > 0;
}
