/*
 * Result panes a query can show, from the data grid to PL/SQL errors.
 */
namespace MelraFen.UI.ViewModels;

public enum ResultTab
{
    Data,
    Messages,
    ExplainPlan,
    OptHints,
    ColumnStats,
    MultiResult,
    DbmsOutput,
    PlsqlErrors
}
