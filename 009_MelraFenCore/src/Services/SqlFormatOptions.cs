using System;

namespace MelraFen.Core.Services;

/// <summary>Keyword case policy for the editor's "Format".</summary>
public enum SqlKeywordCase
{
    /// <summary>Normalize to UPPERCASE.</summary>
    Upper,
    /// <summary>Normalize to lowercase.</summary>
    Lower,
    /// <summary>Preserve the original case.</summary>
    KeepOriginal,
}

/// <summary>Per-nesting-depth indentation policy (default 4 spaces).</summary>
public enum SqlIndentUnit
{
    Spaces,
    Tab,
}

/// <summary>
/// Column-layout policy of the editor's "Format".
/// </summary>
public enum SqlFormatStyle
{
    /// <summary>Vertical layout: one column per line, the comma at the end of the line.</summary>
    A,
    /// <summary>Classic vertical layout: leading-<c>", "</c>-per-line columns.</summary>
    B,
    /// <summary>
    /// Horizontal layout: top-level columns run on one line per block,
    /// separated by <c>", "</c>; clause words are right-aligned as a river.
    /// </summary>
    C,
}

/// <summary>
/// Options for <see cref="SqlPrettyFormatter"/>: the column-layout <see cref="Style"/>
/// (default <see cref="SqlFormatStyle.C"/>), keyword casing, and indentation.
/// </summary>
public sealed class SqlFormatOptions
{
    /// <summary>
    /// Shared by every default caller. The init-only properties keep it from being changed after
    /// construction.
    /// </summary>
    public static SqlFormatOptions Default { get; } = new();

    /// <summary>
    /// C unless set, so Default uses the horizontal layout.
    /// </summary>
    public SqlFormatStyle Style { get; init; } = SqlFormatStyle.C;

    public SqlKeywordCase KeywordCase { get; init; } = SqlKeywordCase.Upper;

    public SqlIndentUnit IndentUnit { get; init; } = SqlIndentUnit.Spaces;

    /// <summary>
    /// Ignored when IndentUnit is Tab. Unit raises values below 1 to one space, so 0 gives " " and
    /// 2 gives two spaces.
    /// </summary>
    public int IndentWidth { get; init; } = 4;

    /// <summary>The single indent-quantum string multiplied by depth.</summary>
    public string Unit
        => IndentUnit == SqlIndentUnit.Tab ? "\t" : new string(' ', Math.Max(1, IndentWidth));
}

/// <summary>
/// Result of a tuple-form formatter call: the <paramref name="Text"/> the
/// editor applies, and whether the input was left unchanged
/// (<paramref name="Skipped"/>).
/// </summary>
public readonly record struct SqlFormatOutcome(string Text, bool Skipped);

/// <summary>
/// Lexical token classification produced by <c>SqlPrettyFormatter.Tokenize</c>.
/// </summary>
public enum SqlTokenKind
{
    Word,
    Number,
    StringLiteral,
    LineComment,
    BlockComment,
    Bind,
    QuotedId,
    Punct,
    Operator,
}

/// <summary>One lexical unit of a SQL batch.</summary>
public readonly record struct SqlToken(SqlTokenKind Kind, string Text);
