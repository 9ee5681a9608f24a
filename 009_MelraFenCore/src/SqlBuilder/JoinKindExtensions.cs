namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// Each mapping sends values outside the four named kinds to the inner form rather than throwing.
/// </summary>
public static class JoinKindExtensions
{
    /// <summary>
    /// The fallback arm means the result is never empty, even for an undefined enum value.
    /// </summary>
    public static string ToSql(this JoinKind kind) =>
        kind switch
        {
            JoinKind.Inner => "INNER JOIN",
            JoinKind.LeftOuter => "LEFT OUTER JOIN",
            JoinKind.RightOuter => "RIGHT OUTER JOIN",
            JoinKind.FullOuter => "FULL OUTER JOIN",
            _ => "INNER JOIN"
        };

    // The short label shown on a connection arrow.
    public static string ToLabel(this JoinKind kind) =>
        kind switch
        {
            JoinKind.Inner => "INNER",
            JoinKind.LeftOuter => "LEFT",
            JoinKind.RightOuter => "RIGHT",
            JoinKind.FullOuter => "FULL",
            _ => "INNER"
        };

    // The next kind in a simple ring: INNER -> LEFT -> RIGHT -> FULL -> INNER.
    public static JoinKind Next(this JoinKind kind) =>
        kind switch
        {
            JoinKind.Inner => JoinKind.LeftOuter,
            JoinKind.LeftOuter => JoinKind.RightOuter,
            JoinKind.RightOuter => JoinKind.FullOuter,
            _ => JoinKind.Inner
        };

    // The same arrow seen from the other table's side: left outer and right
    // outer trade places; inner and full outer look the same from either side.
    public static JoinKind Flipped(this JoinKind kind) =>
        kind switch
        {
            JoinKind.LeftOuter => JoinKind.RightOuter,
            JoinKind.RightOuter => JoinKind.LeftOuter,
            _ => kind
        };
}
