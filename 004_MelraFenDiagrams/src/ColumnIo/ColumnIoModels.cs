using System.Collections.Generic;
using System.Linq;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.SqlAnalysis.ColumnIo;

namespace MelraFen.Diagrams.ColumnIo;

/// <summary>
/// <see cref="ColumnIoColumnRow"/> — 다이어그램 테이블 행 셀에 그릴 컬럼 1건.
/// </summary>
public sealed class ColumnIoColumnRow
{
    public string Column { get; init; } = string.Empty;
    public bool In { get; set; }
    public bool Out { get; set; }
    public bool FromDictionary { get; set; }
    public bool IsDynamic { get; set; }
    public bool IsBulk { get; set; }
    public string? Expression { get; set; }
    public List<ColumnIoRole> Roles { get; } = new();
    public List<int> Lines { get; } = new();
    public List<string> Members { get; } = new();

    /// <summary>
    /// Lower sorts first: OUT columns, then join, then filter, then the rest.
    /// Ties are broken by column name in the generator.
    /// </summary>
    public int SortWeight
    {
        get
        {
            if (Out) return 0;
            if (Roles.Contains(ColumnIoRole.Join)) return 1;
            if (Roles.Contains(ColumnIoRole.Filter)) return 2;
            return 4;
        }
    }
}

/// <summary>
/// <see cref="ColumnIoTableRow"/> — 다이어그램·모델 B' 테이블 행. 발췌된 컬럼과 unknown을 묶는다.
/// </summary>
/// <remarks>
/// <para>SELECT * 만 있는 행은 <c>Columns</c>에 컬럼이 없고 <see cref="MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.SelectStar"/>가 남는다.
/// 다이어그램은 이 상태를 “미확정 셀”로 보이게 한다.</para>
/// </remarks>
public sealed class ColumnIoTableRow
{
    public string Owner { get; init; } = string.Empty;
    public string Table { get; init; } = string.Empty;
    /// <summary>
    /// Without an owner the qualified name is just the table name, so unqualified tables from
    /// different owners would merge.
    /// </summary>
    public string QualifiedTable => string.IsNullOrEmpty(Owner) ? Table : Owner + "." + Table;

    public List<ColumnIoColumnRow> Columns { get; } = new();
    public List<ColumnIoUnknown> Unknowns { get; } = new();

    public bool IsWriteTouched { get; set; }
    public bool IsReadTouched { get; set; }

    /// <summary>
    /// In and Out are counted separately, so a column that is both read and written counts in both
    /// totals.
    /// </summary>
    public int InCount => Columns.Count(c => c.In);
    public int OutCount => Columns.Count(c => c.Out);
    /// <summary>
    /// True when any unknown comes from SELECT *. In that case the table may have no Columns at
    /// all.
    /// </summary>
    public bool HasStarUnknown => Unknowns.Any(u => u.Kind == ColumnIoUnknownKind.SelectStar);
}
