namespace MelraFen.UI.Help;

/// <summary>
/// One example listing under a help topic: a caption (resource key and fallback, may be empty)
/// and the SQL shown as written.
/// </summary>
public sealed record HelpCodeBlock(string CaptionKey, string CaptionFallback, string Sql);
