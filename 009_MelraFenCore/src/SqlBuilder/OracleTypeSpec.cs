/*
 * Converts Oracle column types into DDL type text and classifies how a type edit changes a column.
 * Format reads a snapshot column's stored precision, scale and lengths, while FormatForEdit first
 * parses the editor's length and scale text through ParseEditLength; both end in FormatCore, which
 * picks the output form by type family. ClassifyChange compares a snapshot column with an edited
 * one and reports Widening, Narrowing or Incompatible, parsing the editor text the same way.
 */
namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// Oracle 데이터 타입을 DDL 문자열로 변환/분류한다.
///
/// 1) <b>format</b>:   스냅숏 컬럼 → DDL 타입 문자열 (예: <c>VARCHAR2(30 CHAR)</c>).
/// 2) <b>parse</b>:    편집기 입력의 Length/Scale → 정밀도/스케일 값.
/// 3) <b>classify</b>: 기존 스냅숏 컬럼과 새 타입을 비교해 영향 분류 (<see cref="TypeChangeKind"/>).
/// </summary>
public static class OracleTypeSpec
{
    private static readonly string[] NoLengthTypes =
    {
        "DATE", "CLOB", "BLOB", "LONG", "ROWID", "BFILE"
    };

    /// <summary>길이를 받는 문자 타입 계열.</summary>
    private static readonly string[] VarcharFamily = { "VARCHAR2", "NVARCHAR2", "CHAR", "NCHAR" };

    public static string Format(SnapshotColumn c)
    {
        // Character length wins over byte length when the snapshot has it.
        var length = c.CharLength ?? c.DataLength;
        // RAW carries its length in the data length field rather than the precision.
        var number1 = c.Precision
            ?? (string.Equals(c.DataType?.Trim(), "RAW", StringComparison.OrdinalIgnoreCase) ? c.DataLength : null);
        return FormatCore(c.DataType, number1, c.Scale, length, c.CharUsed);
    }

    /// <summary>
    /// The parsed first number serves as both precision and character length, and the CHAR unit
    /// survives only when the base type is unchanged: a VARCHAR2 stored with CharUsed C and edited
    /// to length 50 gives VARCHAR2(50 CHAR), while switching it to NVARCHAR2 gives NVARCHAR2(50).
    /// </summary>
    public static string FormatForEdit(EditColumn edit, SnapshotColumn? before)
    {
        var sameType = before is not null
            && string.Equals(before.DataType, edit.DataType, StringComparison.OrdinalIgnoreCase);
        var (number1, number2) = ParseEditLength(edit.DataType, edit.Length, edit.Scale);

        string? charUsed = sameType ? before!.CharUsed : null;
        return FormatCore(edit.DataType, number1, number2, number1, charUsed);
    }

    private static string FormatCore(string dataType, int? number1, int? number2, int? lengthForChar, string? charUsed)
    {
        var type = (dataType ?? string.Empty).Trim();
        var upper = type.ToUpperInvariant();

        if (upper == "NUMBER")
        {
            // A scale without a precision is dropped, so (null, 2) formats as plain NUMBER.
            if (number1 is not null && number2 is not null)
                return $"NUMBER({number1},{number2})";
            if (number1 is not null)
                return $"NUMBER({number1})";
            return "NUMBER";
        }

        // Types listed here never get a length, whatever numbers were passed.
        if (NoLengthTypes.Contains(upper))
            return upper;

        if (VarcharFamily.Contains(upper))
        {
            if (lengthForChar is null)
                return upper;

            var unit = string.Equals(charUsed, "C", StringComparison.OrdinalIgnoreCase) ? " CHAR" : string.Empty;
            return $"{upper}({lengthForChar}{unit})";
        }

        // Any other type, such as RAW, gets only its first number and keeps its original spelling,
        // unlike the uppercased branches above; RAW with data length 16 formats as RAW(16).
        if (number1 is not null)
        {
            return $"{type}({number1})";
        }

        return type;
    }

    /// <summary>
    /// Parts are trimmed, so "10, 2" gives (10, 2) and "10" gives (10, null); text that is not one
    /// or two integers gives (null, null).
    /// </summary>
    public static (int? Length, int? Scale) ParseLegacyLength(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (null, null);

        var parts = raw.Split(',');
        if (parts.Length == 1 && int.TryParse(parts[0].Trim(), out var p))
            return (p, null);
        if (parts.Length == 2
            && int.TryParse(parts[0].Trim(), out var pp)
            && int.TryParse(parts[1].Trim(), out var ss))
            return (pp, ss);

        return (null, null);
    }

    private static (int? Length, int? Scale) ParseEditLength(string dataType, string? length, string? scale)
    {
        var upper = (dataType ?? string.Empty).Trim().ToUpperInvariant();

        if (upper == "NUMBER")
        {
            // A comma in the length field takes precedence over the scale field: length "10,2"
            // with scale "5" yields (10, 2).
            if (!string.IsNullOrWhiteSpace(length) && length.Contains(','))
                return ParseLegacyLength(length);

            int? primary = int.TryParse(length?.Trim(), out var p) ? p : null;
            int? scaleVal = int.TryParse(scale?.Trim(), out var s) ? s : null;
            return (primary, scaleVal);
        }

        // Non-NUMBER types ignore the scale field.
        return (int.TryParse(length?.Trim(), out var n) ? n : (int?)null, null);
    }

    public enum TypeChangeKind
    {
        Widening,
        Narrowing,
        Incompatible,
    }

    public static TypeChangeKind ClassifyChange(SnapshotColumn before, EditColumn after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var beforeType = before.DataType.Trim().ToUpperInvariant();
        var afterType = (after.DataType ?? string.Empty).Trim().ToUpperInvariant();

        if (string.Equals(beforeType, afterType, StringComparison.Ordinal))
        {
            if (beforeType == "NUMBER")
            {
                var (newP, newS) = ParseEditLength(afterType, after.Length, after.Scale);
                var oldP = before.Precision;
                var oldS = before.Scale;

                // Any scale change counts as Narrowing in either direction, so NUMBER(10,2) to
                // NUMBER(12,3) is Narrowing; otherwise a smaller precision narrows and anything
                // else, including an unknown side, widens.
                if (newS is not null && oldS is not null && newS != oldS)
                    return TypeChangeKind.Narrowing;
                if (newP is not null && oldP is not null)
                {
                    if (newP < oldP)
                        return TypeChangeKind.Narrowing;
                    return TypeChangeKind.Widening;
                }
                return TypeChangeKind.Widening;
            }

            if (VarcharFamily.Contains(beforeType))
            {
                var (newL, _) = ParseEditLength(afterType, after.Length, after.Scale);
                var oldL = before.CharLength ?? before.DataLength;
                if (newL is not null && oldL is not null)
                {
                    if (newL < oldL)
                        return TypeChangeKind.Narrowing;
                    return TypeChangeKind.Widening;
                }
                return TypeChangeKind.Widening;
            }

            return TypeChangeKind.Widening;
        }

        // CHAR or NCHAR moving to VARCHAR2 or NVARCHAR2 widens only when the new length is known
        // and at least the old one; otherwise it falls through to Incompatible.
        if (beforeType == "CHAR" || beforeType == "NCHAR")
        {
            if (afterType == "VARCHAR2" || afterType == "NVARCHAR2")
            {
                var (newL, _) = ParseEditLength(afterType, after.Length, after.Scale);
                var oldL = before.CharLength ?? before.DataLength;
                if (newL is not null && oldL is not null)
                {
                    if (newL >= oldL)
                        return TypeChangeKind.Widening;
                }
            }
        }

        // VARCHAR2 to CLOB is the only other cross-type change treated as widening.
        if (beforeType == "VARCHAR2" && afterType == "CLOB")
            return TypeChangeKind.Widening;

        return TypeChangeKind.Incompatible;
    }
}
