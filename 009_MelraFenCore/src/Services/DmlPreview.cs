/*
 * Immutable record of SQL text, its kind, and old and new value maps.
 */
namespace MelraFen.Core.Services;

public record DmlPreview(
    string Sql,
    DmlKind Kind,
    Dictionary<string, string> OldValues,
    Dictionary<string, string> NewValues)
{
    /// <summary>
    /// Prints only "[Kind] Sql" and leaves both maps out.
    /// </summary>
    public override string ToString() => $"[{Kind}] {Sql}";
}
