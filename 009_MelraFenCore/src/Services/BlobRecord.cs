namespace MelraFen.Core.Services;

/// <summary>BLOB kaydı özeti.</summary>
public record BlobRecord(object? PkValue, long SizeBytes, string MimeType);
