/*
 * Checks table, column and schema names against a character pattern and a length limit before they
 * are put into SQL text. The Validate methods throw ArgumentException for a blank, too-long or
 * mismatched name, in that order. The IsValid methods return false for the same cases instead.
 */
using System.Text.RegularExpressions;

namespace MelraFen.Core.Security;

/// <summary>
/// SQL 식별자(테이블/컬럼/스키마) 인젝션 차단.
/// 파라미터화가 불가능한 DDL/메타데이터 조회에서 안전하게 사용한다.
/// </summary>
public static class SqlIdentifierGuard
{
    /// <summary>
    /// The first character must be a letter, underscore, $ or #, and later characters may also be
    /// digits, so "Order_1" passes while "1Order" and "dbo.Orders" fail.
    /// </summary>
    private static readonly Regex Simple = new(
        @"^[A-Za-z_$#][A-Za-z0-9_$#]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same as Simple, except that dots are allowed after the first character, so "dbo.Orders"
    /// passes but ".Orders" fails.
    /// </summary>
    private static readonly Regex Qualified = new(
        @"^[A-Za-z_$#][A-Za-z0-9_$#.]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public const int DefaultMaxLength = 128;

    /// <summary>단일 식별자(테이블명, 컬럼명 등). 형식 불일치 시 ArgumentException.</summary>
    public static void Validate(string name, int maxLength = DefaultMaxLength)
    {
        // This runs before EnsureLength so that a null name is rejected here, before name.Length
        // would be read.
        EnsureNotEmpty(name);
        EnsureLength(name, maxLength);
        if (!Simple.IsMatch(name))
        {
            throw new ArgumentException($"유효하지 않은 식별자: {name}");
        }
    }

    /// <summary>점(.)으로 네임스페이스 구분된 식별자(SCHEMA.TABLE) 허용.</summary>
    public static void ValidateQualified(string name, int maxLength = DefaultMaxLength)
    {
        EnsureNotEmpty(name);
        EnsureLength(name, maxLength);
        if (!Qualified.IsMatch(name))
        {
            throw new ArgumentException($"유효하지 않은 식별자: {name}");
        }
    }

    /// <summary>
    /// The null check short-circuits first, so null returns false rather than throwing.
    /// </summary>
    public static bool IsValid(string name, int maxLength = DefaultMaxLength)
        => !string.IsNullOrWhiteSpace(name) && name.Length <= maxLength && Simple.IsMatch(name);

    public static bool IsValidQualified(string name, int maxLength = DefaultMaxLength)
        => !string.IsNullOrWhiteSpace(name) && name.Length <= maxLength && Qualified.IsMatch(name);

    private static void EnsureNotEmpty(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("식별자가 비어 있습니다.");
        }
    }

    private static void EnsureLength(string name, int maxLength)
    {
        if (name.Length > maxLength)
        {
            throw new ArgumentException($"식별자가 너무 깁니다({name.Length}자, 최대 {maxLength}자): {name}");
        }
    }
}
