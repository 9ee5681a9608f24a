using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

/// <summary>
/// 대상 DB 데이터베이스 객체 재컴파일 검증 결과
/// </summary>
public record RecompileResult(string ObjectName, string ObjectType, bool Success, string? ErrorMessage);
