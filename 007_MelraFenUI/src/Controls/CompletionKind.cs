/*
 * Categories of completion item: keywords, tables, columns, functions and snippets.
 */
namespace MelraFen.UI.Controls;

public enum CompletionKind
{
    Keyword,
    Table,
    Column,
    Function,
    Snippet
}
