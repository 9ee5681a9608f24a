using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Capabilities
{
  /// <summary>
  /// A single structured feature-block event: the feature whose read was attempted, the
  /// failure kind and failures it produced, and the qualified object names that were
  /// unreachable.
  /// </summary>
  public sealed record FeatureBlock(
    AppFeature Feature,
    DbFailureKind Kind,
    IReadOnlyList<DbFailure> Failures,
    IReadOnlyList<string> MissingObjects);
}
