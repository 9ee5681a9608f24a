using MelraFen.Abstractions;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 고르기 목록의 항목 키 = (스키마, 이름, 종류). 창 테스트 기워의
/// <c>PickedObject(Schema, Name, Type)</c> 를 Core 로 옮겼다.
/// 종류까지 키에 넣어 같은 스키마·이름이어도 테이블과 뷰가 각각 따로 고른다.
/// 스키마는 원본 DB 의 대소문자 그대로 보관한다(쿼리 대상에 이름 추정 금지).
///
/// <c>OrdinalIgnoreCase</c> **없음** — 대소문자가 다른 두 이름은 서로 다른 오브젝트다
/// (Oracle 은 큰따옴표 이름으로 만들면 대소문자까지 구분한다).
/// </summary>
public readonly record struct PickKey(string Schema, string Name, DbObjectType Type)
{
    /// <summary>저장소 계약이 받는 강타입으로.</summary>
    public ObjectName ToObjectName() => new(Schema, Name);

    public override string ToString() => $"{Schema}.{Name} ({Type})";
}

/// <summary>
/// 스키마·이름·종류 순으로, 대소문자 구분·바이트순 — `Equals` 와
/// 정렬이 일치한다(`SortedSet` 은 `IComparer` 만으로 일을 한다).
/// </summary>
public sealed class PickKeyOrder : IComparer<PickKey>
{
    private PickKeyOrder() { }
    public static PickKeyOrder Instance { get; } = new();

    public int Compare(PickKey x, PickKey y)
    {
        int c = string.CompareOrdinal(x.Schema, y.Schema);
        if (c != 0)
        {
            return c;
        }

        c = string.CompareOrdinal(x.Name, y.Name);
        // Type breaks ties last, by enum integer value. For example, a table and a view both named
        // HR.EMP are two keys. Ordinal compare is zero exactly when the strings are equal, so this
        // ordering agrees with record equality.
        return c != 0 ? c : ((int)x.Type).CompareTo((int)y.Type);
    }
}
