namespace MelraFen.Core.CodeGen;

/// <summary>CDATA 감싸기 범위.</summary>
public enum CdataStyle
{
    /// <summary>
    /// Line, Span and Whole are increasing scopes of what gets wrapped in a CDATA section.
    /// </summary>
    Line,
    Span,
    Whole,
}
