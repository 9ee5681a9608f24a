namespace MelraFen.Core.SqlEditing;

/// <summary>편집기 기능 상태.</summary>
public enum EditorFeatureStatus { Off, Pending, Active }

/// <summary>편집기 간격 처리 방식.</summary>
public enum EditorSpacingMode { MergeGuard, None, Legacy }

/// <summary>텍스트의 줄 색인.</summary>
public interface ITextLineIndex
{
    /// <summary>줄 수.</summary>
    int LineCount { get; }

    /// <summary>줄 번호로 줄을 찾는다.</summary>
    TextLineSpan LineByNumber(int lineNumber);

    /// <summary>오프셋이 속한 줄을 찾는다.</summary>
    TextLineSpan LineByOffset(int offset);

    /// <summary>줄의 글자.</summary>
    string TextOf(TextLineSpan line);
}

/// <summary>삽입 종류.</summary>
public enum InsertKind { Chunk, IdentifierList }
