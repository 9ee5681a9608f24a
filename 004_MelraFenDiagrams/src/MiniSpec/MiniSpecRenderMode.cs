namespace MelraFen.Diagrams.MiniSpec;

public enum MiniSpecRenderMode
{
    /// <summary>
    /// Screen is the zero value, so an unset render mode means Screen.
    /// </summary>
    Screen,
    Export
}
