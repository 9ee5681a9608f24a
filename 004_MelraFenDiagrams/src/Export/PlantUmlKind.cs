/*
 * Declares PlantUML layout directions, render outcomes and render levels; TopToBottom, Ok and
 * TextOnly are the zero defaults.
 */
namespace MelraFen.Diagrams.Export;

public enum PlantUmlDirection
{
    TopToBottom,
    LeftToRight
}

public enum PlantUmlRenderReason
{
    Ok,
    JarNotFound,
    JavaNotFound,
    RenderFailed,
    OnlineDisabled
}

public enum PlantUmlRenderLevel
{
    TextOnly,
    LocalJar,
    Online
}
