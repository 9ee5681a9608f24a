#nullable enable
namespace MelraFen.Abstractions;

/// <summary>
/// Information about the target of an Oracle synonym.
/// </summary>
/// <param name="Schema">The target schema name.</param>
/// <param name="Name">The target object name.</param>
/// <param name="DbLink">
/// The database link name when the synonym targets a remote object;
/// <see langword="null"/> for local synonyms.
/// </param>
public sealed record SynonymTargetInfo(string Schema, string Name, string? DbLink);
