using MelraFen.Abstractions;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 고르기 트리의 분류 칸 목록 — 스키마마다 이 순서로 칸을 만든다. 리소스 키·대체 문구는 메인 트리의
/// 분류 이름(<c>Tree_Cat_*</c>)과 같고, 글리프는 메인 트리와 같은 Segoe MDL2 Assets 글자다.
/// </summary>
public static class PickerCategories
{
    /// <summary>사용자·시스템 스키마의 분류 칸, 화면 순서대로.</summary>
    public static IReadOnlyList<PickerCategory> All { get; } = new[]
    {
        new PickerCategory("Tree_Cat_Table", "테이블", DbObjectType.Table, "\uE8EC", "\uE9D2"),
        new PickerCategory("Tree_Cat_View", "뷰", DbObjectType.View, "\uE890", "\uE890"),
        new PickerCategory("Tree_Cat_Procedure", "프로시저", DbObjectType.Procedure, "\uE943", "\uE943"),
        new PickerCategory("Tree_Cat_Function", "함수", DbObjectType.Function, "\uE8A4", "\uE8A4"),
        new PickerCategory("Tree_Cat_Package", "패키지", DbObjectType.Package, "\uE7B8", "\uE7B8"),
        new PickerCategory("Tree_Cat_Sequence", "시퀀스", DbObjectType.Sequence, "\uE8C1", "\uE8C1"),
        new PickerCategory("Tree_Cat_Index", "인덱스", DbObjectType.Index, "\uE71C", "\uE71C"),
        new PickerCategory("Tree_Cat_Trigger", "트리거", DbObjectType.Trigger, "\uE8BE", "\uE8BE"),
        new PickerCategory("Tree_Cat_Synonym", "동의어", DbObjectType.Synonym, "\uE8A0", "\uE8A0"),
        new PickerCategory("Tree_Cat_DbLink", "DB 링크", DbObjectType.DatabaseLink, "\uE8B7", "\uE8EC"),
    };

    /// <summary>공개(PUBLIC) 스키마의 분류 칸 — 공개 동의어와 공개 DB 링크만 있다.</summary>
    public static IReadOnlyList<PickerCategory> Public { get; } =
        All.Where(c => c.Type is DbObjectType.Synonym or DbObjectType.DatabaseLink).ToArray();

    /// <summary>고르기 트리에 칸이 있는 종류인지.</summary>
    public static bool Contains(DbObjectType type) => All.Any(c => c.Type == type);
}
