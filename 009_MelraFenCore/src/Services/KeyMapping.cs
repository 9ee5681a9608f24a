namespace MelraFen.Core.Services;

/// <summary>
/// Immutable key mapping using record pattern.
/// </summary>
public record KeyMapping(
    string CommandId,
    string CommandName,
    string Gesture);
