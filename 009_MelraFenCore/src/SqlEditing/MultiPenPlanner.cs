using System;
using System.Collections.Generic;

namespace MelraFen.Core.SqlEditing;

/// <summary>WinForms/GDI에 의존하지 않는 텍스트 줄 좌표.</summary>
public readonly record struct TextLineSpan(int LineNumber, int Offset, int EndOffset);

/// <summary>호출자가 그대로 적용해야 하는 단일 문자열 삽입.</summary>
public readonly record struct TextInsertion(int Offset, string Text);

/// <summary>
/// 복수 커서 입력: 선택 시작 줄의 열을 선택 범위의 각 줄에 적용한다.
/// 그 열보다 짧은 줄(빈 줄 포함)에서는 줄 끝에 삽입한다. 삽입 목록은 아래 줄부터 위 줄 순서다.
/// 문서나 입력이 없거나 선택이 한 줄이면 빈 결과를 반환해 호출자가 무변경을 보장한다.
/// </summary>
public static class MultiPenPlanner
{
    public static IReadOnlyList<TextInsertion> Plan(
        ITextLineIndex document, int selectionOffset, int selectionEndOffset, string text)
    {
        if (document == null || string.IsNullOrEmpty(text)) return Array.Empty<TextInsertion>();
        var start = document.LineByOffset(selectionOffset);
        var end = document.LineByOffset(selectionEndOffset);
        if (start.LineNumber == end.LineNumber) return Array.Empty<TextInsertion>();

        // The column comes from the start line only. For example, a selection at offset 10 on a
        // line starting at 4 gives column 6 on every line.
        var column = selectionOffset - start.Offset;
        var list = new List<TextInsertion>(end.LineNumber - start.LineNumber + 1);
        // Walking from the last line up means each insertion only shifts text below it, so offsets
        // for the lines above stay valid when the list is applied in order.
        for (var line = end.LineNumber; line >= start.LineNumber; line--)
        {
            var span = document.LineByNumber(line);
            // The offset is clamped to the line end, so column 6 on a 3-character line inserts at
            // EndOffset.
            list.Add(new TextInsertion(Math.Min(span.Offset + column, span.EndOffset), text));
        }
        return list;
    }
}
