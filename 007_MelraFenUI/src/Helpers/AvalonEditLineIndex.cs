using ICSharpCode.AvalonEdit.Document;
using MelraFen.Core.SqlEditing;

namespace MelraFen.UI.Helpers;

/// <summary>
/// 코어의 <see cref="ITextLineIndex"/> 를 AvalonEdit 문서 위에 얹는 얇은 어댑터 —
/// 코어(접기·복수 커서 계획)가 편집기 종류를 모른 채 줄 좌표를 읽게 한다.
/// </summary>
public sealed class AvalonEditLineIndex : ITextLineIndex
{
    private readonly TextDocument _document;

    public AvalonEditLineIndex(TextDocument document)
        => _document = document ?? throw new ArgumentNullException(nameof(document));

    public int LineCount => _document.LineCount;

    public TextLineSpan LineByNumber(int lineNumber) => ToSpan(_document.GetLineByNumber(lineNumber));

    public TextLineSpan LineByOffset(int offset) => ToSpan(_document.GetLineByOffset(offset));

    /// <summary>The line's text without its line break.</summary>
    public string TextOf(TextLineSpan line) => _document.GetText(line.Offset, line.EndOffset - line.Offset);

    // EndOffset stops before the line break, as the core planners expect.
    private static TextLineSpan ToSpan(DocumentLine line) => new(line.LineNumber, line.Offset, line.EndOffset);
}
