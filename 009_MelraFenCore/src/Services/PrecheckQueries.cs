/*
 * Builds COUNT(*) check queries from a table and column the caller has already qualified and
 * quoted, since both are concatenated exactly as given; PrecheckInterpreter reads a nonzero count
 * as Blocked.
 */
namespace MelraFen.Core.Services;

using System;

/// <summary>
/// Builds the read-only check queries behind constraint impact prediction.
/// </summary>
public static class PrecheckQueries
{
    /// <summary>
    /// ROWNUM = 1 stops after the first row, so the count is only 0 or 1.
    /// </summary>
    public static string RowExistsSql(string qualifiedTable)
        => "SELECT COUNT(*) FROM " + qualifiedTable + " WHERE ROWNUM = 1";

    public static string NullExistsSql(string qualifiedTable, string quotedColumn)
        => "SELECT COUNT(*) FROM " + qualifiedTable + " WHERE " + quotedColumn + " IS NULL";

    /// <summary>
    /// B measures bytes with LENGTHB and C characters with LENGTH; any other charUsed, null
    /// included, returns null and no query.
    /// </summary>
    public static string? LengthExceedsSql(string qualifiedTable, string quotedColumn, string? charUsed, string bindName = "newLen")
    {
        if (string.Equals(charUsed, "B", StringComparison.OrdinalIgnoreCase))
        {
            return "SELECT COUNT(*) FROM " + qualifiedTable + " WHERE LENGTHB(" + quotedColumn + ") > :" + bindName;
        }

        if (string.Equals(charUsed, "C", StringComparison.OrdinalIgnoreCase))
        {
            return "SELECT COUNT(*) FROM " + qualifiedTable + " WHERE LENGTH(" + quotedColumn + ") > :" + bindName;
        }

        return null;
    }
}
