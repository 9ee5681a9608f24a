namespace MelraFen.Abstractions;

/// <summary>One column of a foreign key and the column it references, in key order (1-based).</summary>
public sealed record ForeignKeyColumnPair(string FromColumn, string ToColumn, int Position);
