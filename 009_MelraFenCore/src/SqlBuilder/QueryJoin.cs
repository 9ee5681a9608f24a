namespace MelraFen.Core.SqlBuilder;

// One connection arrow on the query canvas, joining a column of one table to
// a column of another.
public sealed class QueryJoin
{
    public string LeftTableId { get; set; } = string.Empty;
    public string LeftColumn { get; set; } = string.Empty;

    public string RightTableId { get; set; } = string.Empty;
    public string RightColumn { get; set; } = string.Empty;

    public JoinKind Kind { get; set; }

    public bool Touches(string tableId) => LeftTableId == tableId || RightTableId == tableId;

    /// <summary>
    /// Returns LeftTableId when tableId is on neither side, so check Touches first.
    /// </summary>
    public string Other(string tableId) => LeftTableId == tableId ? RightTableId : LeftTableId;
}
