/*
 * Describes one help topic: localization keys with fallback text, its image file names and
 * optional code blocks.
 */
namespace MelraFen.UI.Help;

public sealed record HelpTopic(
    string Id,
    string SectionKey,
    string SectionFallback,
    string TitleKey,
    string TitleFallback,
    string BodyKey,
    string BodyFallback,
    IReadOnlyList<string> ImageFiles,
    IReadOnlyList<HelpCodeBlock>? CodeBlocks = null);
