/*
 * Declares font size steps and figure scaling choices, which default to Small and FitToPage.
 */
namespace MelraFen.Diagrams.MiniSpec;

public enum MiniSpecFontScale
{
    Small,
    Normal,
    Large
}

public enum MiniSpecFigureScale
{
    FitToPage,
    NaturalOnScreen,
    NaturalWithPaper,
    NaturalAlways
}
