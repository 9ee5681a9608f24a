/*
 * Kinds of multi-result entry: running, rows, no rows, affected, none affected, error, skipped.
 */
namespace MelraFen.UI.ViewModels;

public enum MultiResultKind
{
    Running,
    Rows,
    RowsEmpty,
    Affected,
    AffectedNone,
    Error,
    Skipped
}
