using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using CoreSqlEditing = MelraFen.Core.SqlEditing;

namespace MelraFen.UI.Helpers;

/// <summary>
/// Oracle SQL/PL-SQL 코드 접기(Folding) 전략
/// - PROCEDURE, FUNCTION, PACKAGE, TRIGGER, BEGIN...END 블록 접기 지원
/// </summary>
public class OracleFoldingStrategy
{
    /// <summary>AvalonEdit 문서에서 접기 영역 목록 생성 — 코어(SqlBlockFolder) 위임</summary>
    public IEnumerable<NewFolding> CreateNewFoldings(TextDocument document)
    {
        // AvalonEdit's FoldingManager.UpdateFoldings expects foldings ordered by StartOffset. The
        // core order and offsets pass through unchanged.
        var folds = CoreSqlEditing.SqlBlockFolder.ComputeFoldings(new AvalonEditLineIndex(document));
        return folds.Select(f => new NewFolding(f.StartOffset, f.EndOffset));
    }
}
