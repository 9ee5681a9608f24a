using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

/// <summary>
/// 무효(INVALID) 객체 정보
/// </summary>
public record InvalidObject(string Owner, string Name, string ObjectType, string Status);
