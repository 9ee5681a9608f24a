using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// Turns a goto-definition column lookup failure into a user-facing message.
/// </summary>
/// <remarks>
/// A privilege error gets its own message key, so that a table the account cannot see is not
/// reported as a table that does not exist. 실패 is said of the lookup, never of the table.
/// </remarks>
public static class ColumnLookupFailure
{
    /// <summary>
    /// The message shape: the table whose column lookup failed, and the database's own text.
    /// </summary>
    private const string Shape = "컬럼 목록 조회 실패 — {0}: {1}";

    /// <summary>The lookup was not permitted for this account.</summary>
    public const string KeyNotPermitted = "Ac_ColumnLoadDeniedDbMsg";

    /// <summary>The lookup failed with an SQL error.</summary>
    public const string KeySqlError = "Ac_ColumnLoadSqlErrorDbMsg";

    /// <summary>Any other failure.</summary>
    public const string KeyUnknown = "Ac_ColumnLoadFailedDbMsg";

    /// <returns>The message key to look up, and the <c>{0}</c>/<c>{1}</c> arguments for it.</returns>
    public static (string Key, string Shape, object[] Args) Describe(string table, Exception error)
    {
        // Only the exception must be non-null. The table is placed in the message as given.
        ArgumentNullException.ThrowIfNull(error);

        // Any exception other than OracleQueryException hands the classifier a null code. Only
        // NotPermitted and SqlError get their own key, and every other kind falls to KeyUnknown.
        var key = Classifier.Classify((error as OracleQueryException)?.ErrorCode) switch
        {
            DbFailureKind.NotPermitted => KeyNotPermitted,
            DbFailureKind.SqlError    => KeySqlError,
            _                         => KeyUnknown
        };
        // The arguments follow Shape's order: the table is {0} and the database text is {1}.
        return (key, Shape, new object[] { table, DbmsText(error) });
    }

    /// <summary>
    /// The exception's message, or its type name when the message is blank.
    /// </summary>
    private static string DbmsText(Exception error)
    {
        var message = error.Message;
        // A blank message would leave {1} empty, so the type name (for example "TimeoutException")
        // stands in for it.
        return string.IsNullOrWhiteSpace(message) ? error.GetType().Name : message;
    }

    /// <summary>
    /// Maps the <see cref="OracleQueryException.ErrorCode"/> of a failure to its kind.
    /// </summary>
    private static readonly OracleErrorClassifier Classifier = new();
}
