using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>Table-level record — emitted even when no resolvable column was found in SQL.</summary>
public sealed record ColumnIoTableTouch
{
    public string Owner { get; init; }
    public string Table { get; init; }
    public int Line { get; init; }
    /// <summary>"DML-direct" | "DDL-CREATE" | "cursor.recordSet" | "EXECUTE IMMEDIATE" | etc. — selected by caller for traceability.</summary>
    public string Member { get; init; }
    public bool IsWrite { get; init; }   // true = the statement writes the table

    public ColumnIoTableTouch(string Owner, string Table, int Line, string Member, bool IsWrite)
    {
        this.Owner = Owner;
        this.Table = Table;
        this.Line = Line;
        this.Member = Member;
        this.IsWrite = IsWrite;
    }

    /// <summary>
    /// An empty or null Owner yields the bare Table, so Owner "APP" with Table "USERS" gives
    /// "APP.USERS", and no Owner gives "USERS".
    /// </summary>
    public string QualifiedTable => string.IsNullOrEmpty(Owner) ? Table : $"{Owner}.{Table}";
}

/// <summary>
/// Defensive counter — emitted when an analyzer could not resolve a column (unresolved
/// <c>SELECT *</c> without dictionary entry, dynamic column expression, parse failure, etc.).
/// Pie / report aggregates can show "this method has N unknown column references".
/// </summary>
public sealed record ColumnIoUnknown
{
    public ColumnIoUnknownKind Kind { get; init; }
    public string Owner { get; init; }
    public string Table { get; init; }
    public int Line { get; init; }
    public string Member { get; init; }
    public string RawFragment { get; init; }

    public ColumnIoUnknown(ColumnIoUnknownKind Kind, string Owner, string Table, int Line, string Member, string RawFragment)
    {
        this.Kind = Kind;
        this.Owner = Owner;
        this.Table = Table;
        this.Line = Line;
        this.Member = Member;
        this.RawFragment = RawFragment;
    }

    /// <summary>
    /// The key is "ColIoUnknown" followed by the enum member name, so renaming a
    /// ColumnIoUnknownKind member changes every key built from it.
    /// </summary>
    public string ReasonKey => "ColIoUnknown" + Kind.ToString();
    /// <summary>
    /// Unlike ColumnIoTableTouch, a null Table with no Owner becomes an empty string here rather
    /// than null.
    /// </summary>
    public string QualifiedTable => string.IsNullOrEmpty(Owner) ? (Table ?? string.Empty) : $"{Owner}.{Table}";
}
