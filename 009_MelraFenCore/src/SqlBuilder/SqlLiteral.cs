namespace MelraFen.Core.SqlBuilder;

// Escaping helpers for text carried inside comments.
public static class SqlLiteral
{
    // 'text' with interior single quotes doubled.
    public static string QuoteComment(string? text) =>
        $"'{(text ?? string.Empty).Replace("'", "''")}'";
}
