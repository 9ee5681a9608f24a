namespace MelraFen.Core.Diagnostics;

/// <summary>
/// 벤더 오류 번호를 <see cref="DbFailureKind"/> 로 나누는 분류기의 계약이에요.
/// </summary>
/// <remarks>
/// 코드가 없거나(null) 표에 없는 번호를 어떤 종류로 접을지는 구현(벤더)마다 정해요.
/// </remarks>
public interface IDbErrorClassifier
{
    /// <summary>오류 번호 하나를 실패 종류로 분류해요. null 은 "드라이버가 번호를 주지 않음" 이에요.</summary>
    DbFailureKind Classify(int? errorCode);
}
