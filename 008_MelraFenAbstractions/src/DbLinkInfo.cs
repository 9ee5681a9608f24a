#nullable enable
using System;

namespace MelraFen.Abstractions;

/// <summary>
/// Information about an Oracle database link.
/// </summary>
/// <param name="LinkName">The database link name.</param>
/// <param name="UserName">The user whose credentials are used when connecting.</param>
/// <param name="Host">The TNS alias or connect string.</param>
/// <param name="Created">The creation date/time, if available.</param>
public sealed record DbLinkInfo(
    string LinkName,
    string? UserName,
    string? Host,
    DateTime? Created);
