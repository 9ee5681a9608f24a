using System.Text.Json.Serialization;
using MelraFen.Abstractions;
using AbsNames = MelraFen.Abstractions.ObjectName;

namespace MelraFen.Core.Report;

/// <summary>
/// Holds only the detail section, and no record here has a password field to compare or print.
/// </summary>
public sealed record DbLinkSpec(ObjectName Name, SpecSection<DbLinkDetailSpec> Detail)
    : SpecEntry(Name, DbObjectType.DatabaseLink);

/// <summary>DB_LINK details — user, host, created (passwords NOT included; ALL_DB_LINKS.PASSWORD is sensitive).</summary>
public sealed record DbLinkDetailSpec(string? LinkName, string? UserName, string? Host, DateTime? Created);
