namespace MelraFen.Diagrams.Export;

/// <summary>
/// Resolves external renderers (PlantUML jar + java).
/// </summary>
public interface IExternalToolResolver
{
    /// <summary>
    /// The jar and java are resolved separately, and each returns its own probe.
    /// </summary>
    ExternalToolProbe ResolvePlantUmlJar();

    ExternalToolProbe ResolveJava();
}
