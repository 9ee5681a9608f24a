/*
 * Declares the render modes, render outcome reasons, external tool discovery policies, probe
 * origin tokens and tool statuses used for diagram export.
 */
namespace MelraFen.Diagrams.Export;

/// <summary>
/// The explicit numbers keep each member's value fixed even if the declaration order changes, and
/// JsBundled is the default.
/// </summary>
public enum DiagramRenderMode
{
    JsBundled  = 0,
    SourceOnly = 1,
    LocalJar   = 2
}

/// <summary>
/// Unknown is zero, so a reason that is never set reads as Unknown rather than Ok.
/// </summary>
public enum DiagramRenderReason
{
    Unknown,
    Ok,
    SourceOnlySelected,
    BundleMissing,
    JsRenderFailed,
    JarNotFound,
    JavaNotFound,
    RenderFailed,
    EmptyGraph,
    ExternalToolNotConfigured,
    ExternalToolMissing,
    LicenseNotAcknowledged
}

public enum ExternalToolDiscoveryPolicy
{
    StrictExplicit   = 0,
    DetectAndReject  = 1,
    PluginFolder     = 2
}

/// <summary>
/// Origin token recorded on an external-tool probe / render reason.
/// </summary>
public static class ExternalToolSource
{
    public const string None               = "";
    public const string Settings           = "Settings";
    public const string PlantUmlJarEnv     = "PLANTUML_JAR";
    public const string JavaHome           = "JAVA_HOME";
    public const string Path               = "PATH";
    public const string PluginFolder       = "PluginFolder";
    public const string RejectedAppFolder  = "RejectedAppFolder";
}

/// <summary>
/// NotConfigured is the zero value, so it is the default status.
/// </summary>
public enum ExternalToolStatus
{
    NotConfigured,
    FileMissing,
    NotExecutable,
    VersionUnknown,
    Ready
}
