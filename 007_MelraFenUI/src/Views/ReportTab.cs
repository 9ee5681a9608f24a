/*
 * Report tabs for the spec, the ERD and complexity.
 */
namespace MelraFen.UI.Views;

public enum ReportTab
{
    Spec,
    Erd,
    Complexity
}
