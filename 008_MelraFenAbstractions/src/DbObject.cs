namespace MelraFen.Abstractions;

/// <summary>An object of the database catalog.</summary>
/// <param name="Status">The vendor's status text (e.g. VALID/INVALID); null when it has none.</param>
public sealed record DbObject(ObjectName Name, DbObjectType Type, DateTime? LastModified, string? Status = null);
