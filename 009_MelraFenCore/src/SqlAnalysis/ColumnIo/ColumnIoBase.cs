/*
 * Holds the per-statement context and the nested name scopes used to resolve column references to
 * tables. A ColumnIoScope records the table references of one query level and indexes them by
 * alias, bare table name and owner-qualified name. It links to a parent scope, so every lookup
 * walks outward from the innermost level. Subquery output columns are kept per alias as
 * ColumnOrigin values that map each output column to an owner, table and column. ColumnIoContext
 * carries a member and line with dynamic and bulk flags, and its With methods return copies with
 * one flag set.
 */
using System;
using System.Collections.Generic;

namespace MelraFen.Core.SqlAnalysis.ColumnIo;
public readonly struct ColumnIoContext
{
    public ColumnIoContext(string member, int line, bool isDynamic = false, bool isBulk = false)
    {
        Member = member;
        Line = line;
        IsDynamic = isDynamic;
        IsBulk = isBulk;
    }
    public string Member { get; }
    public int Line { get; }
    public bool IsDynamic { get; }
    public bool IsBulk { get; }

    public ColumnIoContext WithDynamic() => new(Member, Line, true, IsBulk);
    public ColumnIoContext WithBulk() => new(Member, Line, IsDynamic, true);
}

public sealed class ColumnIoScope
{
    public ColumnIoScope(ColumnIoScope? parent = null) => Parent = parent;
    public ColumnIoScope? Parent { get; }
    public List<SqlTableRef> Tables { get; } = new();
    public Dictionary<string, SqlTableRef> ByName { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<string, ColumnOrigin>> SubqueryOutputs { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Subquery references are reachable only by alias: they are never added to Tables and never
    /// indexed by table name. An alias overwrites an earlier entry with the same key. Table-name
    /// and owner.table keys keep the first reference registered, so with two alias-less references
    /// to EMP, the name EMP resolves to the first one.
    /// </summary>
    public void Add(SqlTableRef r)
    {
        if (!r.IsSubquery) Tables.Add(r);
        if (!string.IsNullOrEmpty(r.Alias)) ByName[r.Alias] = r;
        if (!r.IsSubquery && !string.IsNullOrEmpty(r.Table))
        {
            if (!ByName.ContainsKey(r.Table)) ByName[r.Table] = r;
            if (!string.IsNullOrEmpty(r.Owner))
            {
                var qualified = r.Owner + "." + r.Table;
                if (!ByName.ContainsKey(qualified)) ByName[qualified] = r;
            }
        }
    }
    public SqlTableRef? Find(string name)
    {
        // Inner scopes shadow outer ones because the nearest scope holding the name wins.
        for (ColumnIoScope? s = this; s != null; s = s.Parent)
            if (s.ByName.TryGetValue(name, out var r)) return r;
        return null;
    }
    public bool TryFindSubqueryOutput(string alias, string column, out ColumnOrigin origin)
    {
        for (ColumnIoScope? s = this; s != null; s = s.Parent)
        {
            if (s.SubqueryOutputs.TryGetValue(alias, out var cols) && cols.TryGetValue(column, out origin)) return true;
        }
        origin = default;
        return false;
    }
    public List<SqlTableRef> VisibleTables()
    {
        var all = new List<SqlTableRef>();
        for (ColumnIoScope? s = this; s != null; s = s.Parent) all.AddRange(s.Tables);
        return all;
    }
    /// <summary>
    /// Returns the table list of the innermost scope that has any tables, so a level holding only
    /// subqueries defers to its parent. The scope's own list is returned rather than a copy, so
    /// changing the result changes the scope.
    /// </summary>
    public List<SqlTableRef> NearestTables()
    {
        for (ColumnIoScope? s = this; s != null; s = s.Parent)
            if (s.Tables.Count > 0) return s.Tables;
        return new List<SqlTableRef>();
    }
}

public readonly struct ColumnOrigin
{
    public ColumnOrigin(string owner, string table, string column) { Owner = owner; Table = table; Column = column; }
    public string Owner { get; }
    public string Table { get; }
    public string Column { get; }
}
