using System.Runtime.CompilerServices;
using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>
/// Token range in the enclosing statement's token list — <c>End</c> is exclusive. Empty range when
/// <c>Start == End</c>; accessor <see cref="IsEmpty"/> carries the sentinel.
/// </summary>
public readonly struct TokenRange
{
    /// <summary>
    /// An end before the start is clamped to the start, so (5, 3) becomes the empty range (5, 5). A
    /// range therefore never has negative length.
    /// </summary>
    public TokenRange(int start, int end) { Start = start; End = end < start ? start : end; }
    public int Start { get; }
    public int End { get; }
    /// <summary>
    /// The test uses &lt;= rather than ==. It matches the clamped constructor and also
    /// default(TokenRange), which is (0, 0) and therefore empty.
    /// </summary>
    public bool IsEmpty => End <= Start;
    /// <summary>
    /// None is (0, 0) and always empty. SqlTableRef.IsSubquery depends on this, so a table ref
    /// reads as a subquery only when a non-empty body range is assigned. A subquery whose body
    /// range is empty is reported as a base table.
    /// </summary>
    public static TokenRange None => new(0, 0);
}

/// <summary>
/// Parsed form of a FROM-clause entry — either a base-table reference (<see cref="Owner"/> + <see cref="Table"/>) or
/// an inline view / subquery reference (<see cref="IsSubquery"/> = true with <see cref="Subquery"/> as the subquery's
/// body range inside the outer token stream). <see cref="Alias"/> is the alias as written, or an empty string when
/// no alias was given.
/// </summary>
public sealed class SqlTableRef
{
    /// <summary>`Owner.Table` qualifier in the FROM clause (e.g. <c>APP</c> in <c>FROM APP.USERS U</c>) — empty when omitted.</summary>
    public string Owner { get; init; } = string.Empty;
    /// <summary>Unqualified table name.</summary>
    public string Table { get; init; } = string.Empty;
    /// <summary>Explicit alias after <c>AS</c> (<c>FROM T AS alias</c>) or the implicit alias (<c>FROM T alias</c>) — empty when none.</summary>
    public string Alias { get; init; } = string.Empty;
    /// <summary>True iff this entry is a parenthesised inline view / subquery — its body is in <see cref="Subquery"/>, not in Owner/Table.</summary>
    public bool IsSubquery => !Subquery.IsEmpty;
    /// <summary>Body token range for [IsSubquery=true] entries (<c>FROM (SELECT …) alias</c>) — <see cref="TokenRange.None"/> otherwise.</summary>
    public TokenRange Subquery { get; init; } = TokenRange.None;
}

/// <summary>
/// FROM-clause decomposition result — list of entries (base tables + inline subqueries) and a flag
/// that marks the whole thing structurally broken.
/// </summary>
public sealed class SqlFromClause
{
    /// <summary>Every FROM entry with its alias.</summary>
    public List<SqlTableRef> Tables { get; } = new();
    /// <summary>ON / USING predicates collected from the JOINs in this FROM clause, one token range per predicate.</summary>
    public List<TokenRange> JoinConditions { get; } = new();
    /// <summary>True iff the FROM clause could not be parsed completely.</summary>
    public bool Broken { get; set; }
}

/// <summary>
/// Semantic decomposition of a SELECT block's clauses. Each clause is stored as a <see cref="TokenRange"/> over the
/// enclosing statement; consumers iterate the corresponding slice with <c>SqlClauseSlicer</c> without ever
/// re-locating the boundaries textually. Boolean combinators (<c>AND</c> / <c>OR</c> / <c>NOT</c>) live inside the
/// <c>Where</c> / <c>Having</c> range.
/// </summary>
public sealed class SqlSelectBlock
{
    /// <summary>Output columns of a SELECT (between SELECT and FROM/INTO).</summary>
    public TokenRange SelectList { get; set; } = TokenRange.None;
    /// <summary>Oracle PL/SQL <c>SELECT … INTO ident [, ident …]</c> host-variable list — empty range when the SELECT has no INTO clause.</summary>
    public TokenRange Into { get; set; } = TokenRange.None;
    /// <summary>FROM / JOIN entries.</summary>
    public TokenRange From { get; set; } = TokenRange.None;
    /// <summary>WHERE predicates.</summary>
    public TokenRange Where { get; set; } = TokenRange.None;
    /// <summary>GROUP BY list.</summary>
    public TokenRange GroupBy { get; set; } = TokenRange.None;
    /// <summary>HAVING predicates — post-aggregation filter applied after <see cref="GroupBy"/>.</summary>
    public TokenRange Having { get; set; } = TokenRange.None;
    /// <summary>ORDER BY list — sort columns and directions.</summary>
    public TokenRange OrderBy { get; set; } = TokenRange.None;
    /// <summary>CONNECT BY terms — Oracle hierarchical recursion conditions.</summary>
    public TokenRange ConnectBy { get; set; } = TokenRange.None;
    /// <summary>START WITH terms — hierarchical query root predicate.</summary>
    public TokenRange StartWith { get; set; } = TokenRange.None;
    /// <summary>True iff the SELECT block could not be parsed completely.</summary>
    public bool Broken { get; set; }
}
