/*
 * Picks the language-specific variant of a help image file name: the requested language first,
 * then Korean, then the plain base name, matching case-insensitively against the supplied list of
 * available files.
 */
namespace MelraFen.UI.Help;

public static class HelpImageSelector
{
    public readonly record struct Resolved(string FileName, bool FellBack);

    public static string WithLanguage(string baseFileName, string lang)
    {
        var normalized = HelpPdfPaths.Normalize(lang);
        // Inserts the code before the last extension, e.g. "shot.png" with "ja" gives
        // "shot.ja.png"; a name with no dot just gets ".ja" appended.
        var dot = baseFileName.LastIndexOf('.');
        return dot >= 0
            ? baseFileName[..dot] + "." + normalized + baseFileName[dot..]
            : baseFileName + "." + normalized;
    }

    public static Resolved? Resolve(
        string baseFileName,
        string lang,
        IReadOnlyCollection<string> availableFiles)
    {
        var set = new HashSet<string>(availableFiles, StringComparer.OrdinalIgnoreCase);
        var normalized = HelpPdfPaths.Normalize(lang);

        var candidate = WithLanguage(baseFileName, normalized);
        if (set.Contains(candidate))
            return new Resolved(candidate, FellBack: false);

        var koCandidate = WithLanguage(baseFileName, "ko");
        if (set.Contains(koCandidate))
            return new Resolved(koCandidate, FellBack: true);

        if (set.Contains(baseFileName))
            return new Resolved(baseFileName, FellBack: true);

        return null;
    }
}
