namespace MelraFen.Abstractions;

/// <summary>스키마와, 그 스키마에 Oracle 이 인증한 이름인지 여부.</summary>
/// <param name="IsSystemManaged">
///   ALL_USERS.ORACLE_MAINTAINED. 'Y'는 SYS·SYSTEM·그 밖의 Oracle 유지 계정,
///   'N'은 사용자가 만든 스키마다.
/// </param>
public sealed record SchemaEntry(string Name, bool IsSystemManaged);
