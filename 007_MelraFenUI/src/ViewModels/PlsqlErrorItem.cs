namespace MelraFen.UI.ViewModels
{
    /// <summary>SQL 편집기로 보내는 PL/SQL 진단 항목(라인·열+사유).</summary>
    public record PlsqlErrorItem(int Line, int Position, string Text, string Attribute);
}
