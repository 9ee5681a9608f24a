namespace MelraFen.Core.SqlBuilder;

// One column's net change between the captured design and what the grid holds.
public sealed record ColumnChange(
    ColumnChangeKind Kind,
    string OriginalName,
    string NewName,
    SnapshotColumn? Before,
    EditColumn After,
    bool TypeOrLengthChanged,
    bool NullabilityChanged,
    bool DefaultChanged,
    bool CommentChanged);
