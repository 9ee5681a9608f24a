namespace MelraFen.Diagrams.Report;

public enum SpecExportFormat
{
    /// <summary>
    /// Unknown is the zero value, so an unset format reads as Unknown.
    /// </summary>
    Unknown,
    Excel,
    Html,
    Pdf
}

/// <summary>
/// Three-state classification of a PDF font file's embedding rights.
/// </summary>
public enum SpecPdfFontKind
{
    Unknown,
    Ofl,
    NeedsRightsReview
}
