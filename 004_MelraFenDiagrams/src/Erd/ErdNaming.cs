/*
 * Immutable records hold the options, the prepared text and encoded bytes, and the save outcome
 * for Erwin DDL output.
 */
using System.Text;
using MelraFen.Abstractions;

namespace MelraFen.Diagrams.Erd;

/// <summary>
/// Without arguments, Cp949 encoding is chosen and GeneratedAt and SourceLabel stay null.
/// </summary>
public sealed record ErwinDdlOptions
    (ErwinDdlEncoding Encoding = ErwinDdlEncoding.Cp949,
     DateTime? GeneratedAt = null,
     string? SourceLabel = null);

public sealed record ErwinDdlPlan
    (string Text,
     byte[] Bytes,
     bool CanSave,
     IReadOnlyList<ErdNotice> Notices,
     IReadOnlyList<string> BlockedIdentifiers,
     IReadOnlyList<string> ReplacedCharacters,
     int TableCount,
     int ForeignKeyCount,
     int CommentCount,
     string EncodingName);

public sealed record ErwinDdlSaveResult(bool Ok, long Bytes, string Reason);
