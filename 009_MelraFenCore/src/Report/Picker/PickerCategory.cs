using MelraFen.Abstractions;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 고르기 창 대상 대분류 한 행(Core : 창 테스트 `PickerTarget` 을 승격).
/// 리소스 키와 그 대체 문구, 오브젝트 종류, 폴더·오브젝트 글리프를 묶는다.
/// </summary>
public sealed record PickerCategory(
    string ResourceKey,
    string Fallback,
    DbObjectType Type,
    string FolderGlyph,
    string ObjectGlyph);
