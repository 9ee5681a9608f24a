/*
 * Three ways to present results: normal, per-record, or transposed.
 */
namespace MelraFen.UI.Controllers;

public enum ResultViewMode
{
    Normal,
    Record,
    Transpose
}
