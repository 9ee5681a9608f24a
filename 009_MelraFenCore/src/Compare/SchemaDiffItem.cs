namespace MelraFen.Core.Compare;

/// <summary>
/// 두 스키마의 객체 한 건에 대한 차이.
/// Source/Target 은 각 환경의 어휘일 뿐 과거·현재의 뜻은 없다.
/// ALTER 스크립트는 대상에 적용할 것이다.
///
/// Kind 는 <see cref="DiffKind"/> — 차이를 계산하는 쪽과 그리는 쪽이 같은 값을 쓰도록 묶었다.
/// </summary>
public record SchemaDiffItem(
    string ObjectType,
    string ObjectName,
    DiffKind Kind,
    string? SourceDdl = null,
    string? TargetDdl = null,
    string? AlterScript = null);
