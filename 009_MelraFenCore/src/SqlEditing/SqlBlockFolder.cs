using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelraFen.Core.SqlEditing;

/// <summary>접기 블록 구간(문자 오프셋).</summary>
public readonly record struct FoldRegion(int StartOffset, int EndOffset);

/// <summary>
/// SQL 블록 접기(fold) 계산. PL/SQL 예약어는 대소문자를 구분하지 않으므로 패턴을 IgnoreCase로 검사한다.
/// 주석·문자열 내부 토큰도 구분하지 않는 근사치다.
/// </summary>
public static class SqlBlockFolder
{
    // END LOOP/END IF/END CASE/END My_Proc 같은 형태와 순수 END 모두 블록 끝으로 본다.
    private static readonly Regex BlockStart = new(@"\b(BEGIN|IF|LOOP|CASE|PROCEDURE|FUNCTION|PACKAGE|DECLARE)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BlockEnd = new(@"\b(END(\s+\w+)?\s*;?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<FoldRegion> ComputeFoldings(ITextLineIndex document)
    {
        if (document == null) return Array.Empty<FoldRegion>();
        var result = new List<FoldRegion>();
        var stack = new Stack<int>();   // 블록 시작 오프셋

        for (var line = 1; line <= document.LineCount; line++)
        {
            var span = document.LineByNumber(line);
            var text = document.TextOf(span);
            // A line such as "END IF;" also matches BlockStart through IF; this check stops it
            // from opening a new block.
            var startsWithEnd = text.TrimStart().StartsWith("END", StringComparison.OrdinalIgnoreCase);

            // A line matching both patterns, such as "IF x THEN y; END IF;", is only pushed, never
            // closed.
            if (BlockStart.IsMatch(text) && !startsWithEnd) stack.Push(span.Offset);
            else if (BlockEnd.IsMatch(text) && stack.Count > 0)
            {
                var start = stack.Pop();        // 가장 안쪽 블록부터 짝 맞춤
                var end = span.EndOffset;
                // Regions of three characters or fewer are dropped, and starts left unmatched on
                // the stack yield no region.
                if (end > start + 2) result.Add(new FoldRegion(start, end));
            }
        }
        // Pops emit inner blocks before outer ones, so sorting restores document order.
        return result.OrderBy(f => f.StartOffset).ToList();
    }
}
