/*
 * Holds a probe result as a map from feature to its block, where a feature is blocked exactly when
 * the map has an entry for it. Unknown gives an empty map, so nothing is blocked before probing;
 * Create builds the map from a block list and marks the snapshot complete.
 */
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Capabilities;

/// <summary>
/// Outcome of probing a set of <see cref="AppFeature"/> capabilities against the live session.
/// </summary>
public sealed class CapabilitySnapshot : ICapabilityView
{
    private readonly IReadOnlyDictionary<AppFeature, FeatureBlock> _blocks;

    private CapabilitySnapshot(
        Guid sessionId,
        bool isComplete,
        IReadOnlyDictionary<AppFeature, FeatureBlock> blocks,
        IReadOnlyList<DbFailure> defects)
    {
        SessionId = sessionId;
        IsComplete = isComplete;
        _blocks = blocks;
        Defects = defects;
    }

    public Guid SessionId { get; }
    public bool IsComplete { get; }

    /// <summary>Failures recorded while probing.</summary>
    public IReadOnlyList<DbFailure> Defects { get; }

    /// <summary>Empty snapshot: every feature open, no defects — the pre-probe state.</summary>
    public static CapabilitySnapshot Unknown(Guid sessionId, bool isComplete = false)
        => new(sessionId, isComplete,
            new Dictionary<AppFeature, FeatureBlock>(),
            Array.Empty<DbFailure>());

    public static CapabilitySnapshot Create(
        Guid sessionId,
        IReadOnlyList<FeatureBlock> blocks,
        IReadOnlyList<DbFailure> defects)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(defects);

        var map = new Dictionary<AppFeature, FeatureBlock>(blocks.Count);
        // When two blocks name the same feature, the later one overwrites the earlier, so only the
        // last is kept.
        foreach (var b in blocks)
            map[b.Feature] = b;

        return new(sessionId, isComplete: true, map, defects);
    }

    /// <summary>
    /// A feature with no entry counts as open, which is why an Unknown snapshot reports every
    /// feature unblocked.
    /// </summary>
    public bool IsBlocked(AppFeature feature) => _blocks.ContainsKey(feature);

    public bool TryGetBlock(AppFeature feature, out FeatureBlock? block)
    {
        var found = _blocks.TryGetValue(feature, out var b);
        // On a miss the out value is set to null explicitly rather than left as whatever the
        // lookup returned.
        block = found ? b : null;
        return found;
    }
}
