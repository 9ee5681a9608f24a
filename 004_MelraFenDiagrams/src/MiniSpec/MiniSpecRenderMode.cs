namespace MelraFen.Diagrams.MiniSpec;

public enum MiniSpecRenderMode
{
    /// <summary>
    /// Interactive (the screen) is the zero value, so an unset render mode means the screen.
    /// </summary>
    Interactive,
    Export
}
