namespace MelraFen.Core.CodeGen;

/// <summary>
/// One line of <see cref="XmlCdata"/> body data: <see cref="IsMarkup"/> lines are re-emitted verbatim, data lines
/// are wrapped when they need it.
/// </summary>
public readonly record struct XmlBodyLine(string Text, bool IsMarkup)
{
    /// <summary>
    /// Sql text is data: it is scrubbed and wrapped when needed, never emitted verbatim.
    /// </summary>
    public static XmlBodyLine Sql(string text) => new(text, IsMarkup: false);
    public static XmlBodyLine Markup(string text) => new(text, IsMarkup: true);
}
