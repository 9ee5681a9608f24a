namespace MelraFen.Core.Capabilities;

/// <summary>
/// Controls how the capabilities of a session are probed.
/// </summary>
/// <param name="Mode">How the probe runs.</param>
/// <param name="Budget">Overall wall-clock cap; defaults to <see cref="DefaultBudget"/>.</param>
/// <param name="Only">Probe only this feature. <c>null</c> = all.</param>
public sealed record CapabilityProbeOptions(
    ProbeMode Mode = ProbeMode.Connect,
    TimeSpan? Budget = null,
    AppFeature? Only = null)
{
    /// <summary>The default wall-clock budget of a probe: 3 s.</summary>
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A null Budget means the 3 s default; an explicit TimeSpan.Zero is kept as given, not
    /// replaced.
    /// </summary>
    public TimeSpan EffectiveBudget => Budget ?? DefaultBudget;
}
