using MelraFen.Core.SqlAnalysis.ColumnIo;

namespace MelraFen.Diagrams.ColumnIo;

/// <summary>
/// Column-IO [표] 뷰의 모델. 테이블별로 칼럼을 In/Out 두 열 표로 묶고, 테이블에 잡히지 않은 칼럼은
/// [미확정 <칼럼명>] 섹션으로 모은다. GUI와 HTML 리포트가 이 한 모델을 같이 그려,
/// 두 출력이 항상 일치하도록 한다.
/// </summary>
public sealed class ColumnIoTableModel
{
    /// <summary>SQL 발견 수(호출·리터럴 구분). 결과가 없으면 0.</summary>
    public int SqlStatementsSeen { get; private set; }

    /// <summary>구문 파싱된 SQL 수. 결과가 없으면 0.</summary>
    public int SqlStatementsParsed { get; private set; }

    /// <summary>분석되지 않은 구간(동적 SQL·파싱실패 등) 개수. 결과가 없으면 0.</summary>
    public int UnknownCount { get; private set; }

    /// <summary>
    /// Oracle 사전 뷰로 칼럼을 보강하려다 실패했을 때의 사유. 시도하지 않았거나 성공했으면 <c>null</c>.
    /// </summary>
    public string? DictionaryFailure { get; private set; }

    /// <summary>테이블별 칼럼 표. [표[<owner>.<table>]] 시트와 대응.</summary>
    public List<ColumnIoTableRow> Tables { get; } = new();

    /// <summary>어떤 테이블에도 매칭되지 않은 칼럼. [미확정 <칼럼명>] 섹션과 대응.</summary>
    public List<ColumnIoColumnRow> TableUnknownColumns { get; } = new();

    /// <summary>
    /// 테이블/칼럼이 전혀 식별되지 않은 잡탕 항목. [미확정] 시트와 대응.
    /// (<see cref="ColumnIoTableRow.Unknowns"/>와는 스코프가 다르다 -- 이쪽은 테이블을 알 수 없는 것.)
    /// </summary>
    public List<ColumnIoUnknown> LooseUnknowns { get; } = new();

    /// <summary>분석된 게 하나도 없으면 true(쿼리는 있었지만 칼럼이 하나도 안 잡힌 상태 포함).</summary>
    public bool IsEmpty => Tables.Count == 0 && TableUnknownColumns.Count == 0 && LooseUnknowns.Count == 0;

    /// <summary>Core 결과를 모델로 한 번 만든다.</summary>
    public static ColumnIoTableModel Build(ColumnIoResult? result)
    {
        var model = new ColumnIoTableModel();
        if (result == null) return model;

        model.SqlStatementsSeen = result.SqlStatementsSeen;
        model.SqlStatementsParsed = result.SqlStatementsParsed;
        // This counts every unknown, both those attached to a table and the loose ones.
        model.UnknownCount = result.Unknowns.Count;
        model.DictionaryFailure = result.DictionaryFailure;

        // 테이블별 칼럼 표. 접근 목록에서 모은다.
        var tableByQualified = new Dictionary<string, ColumnIoTableRow>(StringComparer.OrdinalIgnoreCase);
        var unknownByColumn = new Dictionary<string, ColumnIoColumnRow>(StringComparer.OrdinalIgnoreCase);

        foreach (var a in result.Accesses)
        {
            ColumnIoColumnRow row;
            // An access goes to the unknown-table section when its confidence is Unknown or it has
            // no table name, even if a table name happens to be present in the first case.
            if (a.Confidence == ColumnIoConfidence.Unknown || string.IsNullOrEmpty(a.Table))
            {
                if (!unknownByColumn.TryGetValue(a.Column, out row))
                {
                    row = new ColumnIoColumnRow { Column = a.Column };
                    unknownByColumn[a.Column] = row;
                    model.TableUnknownColumns.Add(row);
                }
            }
            else
            {
                var qualified = a.QualifiedTable;
                if (!tableByQualified.TryGetValue(qualified, out var tableRow))
                {
                    tableRow = new ColumnIoTableRow { Owner = a.Owner, Table = a.Table };
                    tableByQualified[qualified] = tableRow;
                    model.Tables.Add(tableRow);
                }

                // Column names within one table are matched case-insensitively by a linear scan,
                // so "ID" and "id" land in the same row and the first spelling seen is the one
                // shown.
                row = tableRow.Columns.FirstOrDefault(c => string.Equals(c.Column, a.Column, StringComparison.OrdinalIgnoreCase))!;
                if (row == null)
                {
                    row = new ColumnIoColumnRow { Column = a.Column };
                    tableRow.Columns.Add(row);
                }
            }

            // In and Out accumulate across accesses, so a column both read and written ends up
            // with both flags set.
            if (a.Direction == ColumnIoDirection.In) row.In = true; else row.Out = true;
            if (!row.Roles.Contains(a.Role)) row.Roles.Add(a.Role);
            // Line 0 or below is treated as no line and is not recorded.
            if (a.Line > 0 && !row.Lines.Contains(a.Line)) row.Lines.Add(a.Line);
            if (!row.Members.Contains(a.Member)) row.Members.Add(a.Member);
            if (a.Source == ColumnIoSource.Dictionary) row.FromDictionary = true;
            if (a.IsDynamic) row.IsDynamic = true;
            if (a.IsBulk) row.IsBulk = true;
            // The first non-null expression wins; later accesses never overwrite it.
            if (row.Expression == null && a.Expression != null) row.Expression = a.Expression;
        }

        // 칼럼은 못 건졌지만 그 테이블을 건드리는 문장은 봤다 -- 칼럼이 아예 안 잡힌
        // 테이블도 [표] 시트에 자리잡게 한다.
        foreach (var t in result.Tables)
        {
            // The same case-insensitive key as the access loop is used here, so a table already
            // created from its columns is reused rather than duplicated.
            var qualified = t.QualifiedTable;
            if (!tableByQualified.TryGetValue(qualified, out var tableRow))
            {
                tableRow = new ColumnIoTableRow { Owner = t.Owner, Table = t.Table };
                tableByQualified[qualified] = tableRow;
                model.Tables.Add(tableRow);
            }
            // One touch entry sets only one of the two flags; a table touched by both reads and
            // writes needs separate entries to get both.
            if (t.IsWrite) tableRow.IsWriteTouched = true; else tableRow.IsReadTouched = true;
        }

        foreach (var u in result.Unknowns)
        {
            if (string.IsNullOrEmpty(u.Table))
            {
                model.LooseUnknowns.Add(u);
            }
            else
            {
                var qualified = u.QualifiedTable;
                if (!tableByQualified.TryGetValue(qualified, out var tableRow))
                {
                    // A null owner becomes an empty string so the row always has a non-null Owner.
                    tableRow = new ColumnIoTableRow { Owner = u.Owner ?? string.Empty, Table = u.Table! };
                    tableByQualified[qualified] = tableRow;
                    model.Tables.Add(tableRow);
                }
                tableRow.Unknowns.Add(u);
            }
        }

        // 정렬을 명시한다. 테이블/칼럼 표시는 분석 시점이 아니라 정렬 기준으로 나와야 사용자가 원하는
        // 화면이 항상 나온다.
        model.Tables.Sort((a, b) => string.CompareOrdinal(a.QualifiedTable, b.QualifiedTable));
        // The sort is ordinal and case-sensitive while grouping was case-insensitive, so
        // upper-case names sort before lower-case ones.
        foreach (var tableRow in model.Tables) tableRow.Columns.Sort((a, b) => string.CompareOrdinal(a.Column, b.Column));
        model.TableUnknownColumns.Sort((a, b) => string.CompareOrdinal(a.Column, b.Column));

        // Roles, Lines and Members keep first-seen order; only tables and columns are sorted.
        return model;
    }
}
