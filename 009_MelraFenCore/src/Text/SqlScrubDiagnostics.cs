namespace MelraFen.Core.Text;

/// <summary>SQL 의 닫히지 않은 블록 주석/따옴표 진단 결과예요.</summary>
public sealed class SqlScrubDiagnostics
{
    public bool UnclosedBlockComment { get; set; }
    public int UnclosedBlockCommentLine { get; set; }
    public bool UnclosedQuote { get; set; }
    public int UnclosedQuoteLine { get; set; }
    /// <summary>
    /// The open and close counts are stored separately; HasIssue does not use them.
    /// </summary>
    public int BlockCommentOpenCount { get; set; }
    public int BlockCommentCloseCount { get; set; }

    /// <summary>닫히지 않은 블록 주석이나 따옴표가 있으면 true.</summary>
    public bool HasIssue => UnclosedBlockComment || UnclosedQuote;
}
