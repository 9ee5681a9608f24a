#nullable enable
namespace MelraFen.Abstractions;

/// <summary>
/// A saved SQL snippet pairing a trigger phrase with a canned SQL response.
/// </summary>
/// <param name="Trigger">The phrase the user says (e.g. "top customers").</param>
/// <param name="Body">The literal SQL to return for that phrase.</param>
public sealed record SqlSnippet(string Trigger, string Body);
