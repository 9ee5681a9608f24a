/*
 * Three answers to a figure choice: cancel, keep the current one, or switch.
 */
namespace MelraFen.UI.Views;

internal enum MiniSpecFigureChoice
{
    Cancel,
    Keep,
    Switch
}
