/*
 * Holds an optional owner and a name, trimmed with case kept, and compares both parts ordinally so
 * names differing only in case are unequal. Split cuts at the first dot, and the validity checks
 * defer to SqlIdentifierGuard with a 128 limit.
 */
using MelraFen.Core.Security;

namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// <c>OWNER.NAME</c> 또는 <c>NAME</c> 형태의 식별자를 나타낸다.
/// 앞뒤 공백만 제거하고 대소문자는 그대로 보존하며, 비교는 대소문자를 구분한다.
/// </summary>
public readonly struct QualifiedName : IEquatable<QualifiedName>
{
    public string? Owner { get; }
    public string Name { get; }

    public QualifiedName(string? owner, string name)
    {
        // A blank owner becomes null, so blank and missing owners compare equal.
        Owner = string.IsNullOrWhiteSpace(owner) ? null : owner.Trim();
        Name = (name ?? string.Empty).Trim();
    }

    public bool HasOwner => !string.IsNullOrWhiteSpace(Owner);

    public static QualifiedName Split(string qualified)
    {
        var raw = (qualified ?? string.Empty).Trim();
        var dot = raw.IndexOf('.');
        // Text without a dot or starting with one is all name, so ".X" has no owner, while "A.B.C"
        // splits into owner A and name B.C.
        return dot < 1
            ? new QualifiedName(owner: null, raw)
            : new QualifiedName(raw[..dot], raw[(dot + 1)..]);
    }

    public override string ToString()
        => HasOwner ? Owner + "." + Name : Name;

    /// <summary>단일 식별자 형식 확인 (소유자 부분은 제외).</summary>
    public bool IsValid => SqlIdentifierGuard.IsValid(Name, 128);

    /// <summary>소유자 부분을 포함해 전체 이름 형식 확인.</summary>
    public bool IsValidQualified => SqlIdentifierGuard.IsValidQualified(ToString(), 128);

    public static bool IsValidQualifiedName(string? qualified)
        => SqlIdentifierGuard.IsValidQualified(qualified, 128);

    public bool Equals(QualifiedName other)
        => string.Equals(Owner, other.Owner, StringComparison.Ordinal)
           && string.Equals(Name, other.Name, StringComparison.Ordinal);

    public override bool Equals(object? obj)
        => obj is QualifiedName other && Equals(other);

    public override int GetHashCode()
        => HashCode.Combine(Owner, Name);
}
