namespace MelraFen.Core.SqlBuilder;

// One table set on the query canvas: a qualified (OWNER.NAME) source, a
// generated alias, and the columns picked for SELECT.
public sealed class QueryTable
{
    /// <summary>
    /// Format N gives 32 hex digits without hyphens; From replaces this when it is passed a
    /// non-empty id.
    /// </summary>
    public string Id { get; init; } = System.Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;   // OWNER.TABLE, as defined
    public string Alias { get; set; } = string.Empty;

    // Column names chosen for the SELECT list, in pick order, no prefix.
    public List<string> SelectedColumns { get; } = new();

    // cols: the picked SELECT columns in the exact order the block is built
    // from them. id: pin the set's id when rebuilding from a durable snapshot;
    // null keeps a freshly generated one for actual creation.
    public static QueryTable From(string qualifiedName, string alias, IEnumerable<string> cols, string? id = null)
    {
        // An empty id counts as null, a null name becomes empty, and the alias is trimmed.
        var t = new QueryTable
        {
            Id = string.IsNullOrEmpty(id) ? System.Guid.NewGuid().ToString("N") : id!,
            Name = qualifiedName ?? string.Empty,
            Alias = alias?.Trim() ?? string.Empty,
        };
        // Null cols leaves the list empty.
        if (cols is not null) t.SelectedColumns.AddRange(cols);
        return t;
    }
}
