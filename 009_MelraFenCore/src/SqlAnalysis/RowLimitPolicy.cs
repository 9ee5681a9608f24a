using MelraFen.Abstractions;
using MelraFen.Core.Text;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// The outcome of the wrap-or-not decision: the SQL to run, whether a cap was applied, and why not.
/// </summary>
public readonly record struct RowLimitDecision(string Sql, bool Applied, RowLimitSkipReason Reason);

/// <summary>
/// The one definition of <em>which</em> row cap a read is bounded by, and the one wrap-or-not decision.
/// </summary>
/// <remarks>
/// This class derives the number and nothing else. It does not read a combo and it does not read a
/// configuration store: the caller names its own mechanism.
/// </remarks>
public static class RowLimitPolicy
{
    /// <summary>
    /// Same as int.MaxValue. It means no cap, and Apply never wraps with it.
    /// </summary>
    public const int Unlimited = int.MaxValue;
    public const int Default = 1000;

    /// <summary>
    /// The selectable caps, ascending. The single source a combo is populated from, so a limit typed
    /// by hand cannot drift out of step with what the user could have selected.
    /// </summary>
    public static readonly IReadOnlyList<int> Allowed = new[] { 50, 200, 1000, 5000, Unlimited };

    /// <summary>
    /// The index order must match Allowed, and ToComboIndex is its inverse. A null or out-of-range
    /// index gives Default.
    /// </summary>
    public static int FromComboIndex(int? selectedIndex) => selectedIndex switch
    {
        0 => 50,
        1 => 200,
        2 => Default,
        3 => 5000,
        4 => Unlimited,
        _ => Default
    };

    /// <summary>
    /// The combo position of an allowed value; the position of <see cref="Default"/> for any other.
    /// </summary>
    public static int ToComboIndex(int limit) => limit switch
    {
        50 => 0,
        200 => 1,
        Default => 2,
        5000 => 3,
        Unlimited => 4,
        _ => 2
    };

    /// <summary>
    /// <paramref name="raw"/> unless it is not one of <see cref="Allowed"/> — then a defined, non-crashing
    /// value — with the reason, so the caller can surface the correction rather than letting a wrong
    /// number through in silence.
    /// </summary>
    public static int Normalize(int raw, out RowLimitNote note)
    {
        foreach (var allowed in Allowed)
        {
            if (allowed == raw)
            {
                note = RowLimitNote.Ok;
                return raw;
            }
        }

        // Zero and negatives go to Default, not to the smallest cap.
        if (raw <= 0)
        {
            note = RowLimitNote.NonPositive;
            return Default;
        }

        // Rounds down to the largest allowed value below raw: 3000 gives 1000 and 10000 gives
        // 5000. Unlimited is never below a raw int. Anything under 50 (e.g. 20) gives Allowed[0].
        var below = 0;
        foreach (var allowed in Allowed)
        {
            if (allowed < raw && allowed > below)
                below = allowed;
        }

        note = RowLimitNote.NotInList;
        return below > 0 ? below : Allowed[0];
    }

    /// <summary>
    /// The single decision whether to wrap <paramref name="statement"/> in a row cap, and if so with what.
    /// </summary>
    /// <remarks>
    /// Shape only. The caller decides whether a cap is sent at all, because the decision consults no
    /// caller state.
    /// </remarks>
    public static RowLimitDecision Apply(
        string statement,
        int limit,
        ISqlDialect? dialect,
        Func<string, bool> isProcedural,
        bool dialectSupportsWrapping)
    {
        ArgumentNullException.ThrowIfNull(isProcedural);

        // Apply does not normalize. A limit outside Allowed is refused as it stands.
        var isAllowed = false;
        foreach (var allowed in Allowed)
        {
            if (allowed == limit)
            {
                isAllowed = true;
                break;
            }
        }

        if (!isAllowed)
            return new RowLimitDecision(statement, false, RowLimitSkipReason.LimitNotAllowed);

        // The first failing check decides the reason. An unlimited procedural statement, for
        // example, reports Unlimited.
        if (limit == Unlimited)
            return new RowLimitDecision(statement, false, RowLimitSkipReason.Unlimited);

        if (isProcedural(statement))
            return new RowLimitDecision(statement, false, RowLimitSkipReason.ProceduralBlock);

        if (IsNotWrappableShape(statement))
            return new RowLimitDecision(statement, false, RowLimitSkipReason.NotWrappable);

        if (StatementKindClassifier.Classify(statement) != StatementKind.Read)
            return new RowLimitDecision(statement, false, RowLimitSkipReason.NotAReadStatement);

        if (!dialectSupportsWrapping)
            return new RowLimitDecision(statement, false, RowLimitSkipReason.DialectNotAllowed);

        // Asked against the original text, which is held in hand right here.
        if (dialect is null)
            return new RowLimitDecision(statement, false, RowLimitSkipReason.NoDialect);

        if (dialect.VetoInlineView(statement) != InlineViewVeto.None)
            return new RowLimitDecision(statement, false, RowLimitSkipReason.DialectVetoedWrap);

        // The only path with Applied true. The dialect receives the guarded text, not the
        // original.
        return new RowLimitDecision(dialect.ApplyLimit(GuardTail(statement), limit), true, RowLimitSkipReason.Applied);
    }

    /// <summary>
    /// Removes the final statement delimiter and closes the text with a guard after it.
    /// </summary>
    /// <remarks>
    /// A <c>;</c> still in the text would end the statement before any wrapper placed after it, and a
    /// trailing line comment would comment that wrapper out. The delimiter is found in a comment-stripped
    /// copy (<see cref="SqlScrub.StripComments"/>), so a <c>;</c> inside a comment is left alone; the
    /// appended line break and empty block comment end any trailing line comment.
    /// </remarks>
    private static string GuardTail(string statement)
    {
        var text = statement.TrimEnd();
        // CR becomes LF so a line comment ends at either line ending.
        var scrubbed = SqlScrub.StripComments(text.Replace('\r', '\n'));

        // Walk back past trailing whitespace to the last character outside any comment.
        var i = scrubbed.Length - 1;
        while (i >= 0 && char.IsWhiteSpace(scrubbed[i]))
            i--;

        // The index comes from the scrubbed copy but is applied to text. The length test keeps
        // Remove in range. Example: "SELECT * FROM t; -- done" becomes "SELECT * FROM t -- done"
        // plus the guard.
        if (i >= 0 && i < text.Length && scrubbed[i] == ';')
            text = text.Remove(i, 1).TrimEnd();

        return text + TailGuard;
    }

    private const string TailGuard = "\n/**/";

    private static readonly char[] WordSeparators = { ' ', '\t', '\n', '\r' };

    /// <summary>
    /// Two words of shape, before anything the classifier has to catch up on.
    /// </summary>
    /// <remarks>
    /// A bare EXPLAIN carries no rows, and a <c>WITH FUNCTION</c> / <c>WITH PROCEDURE</c> block
    /// cannot be placed inside an inline view.
    /// <para>
    /// Word-based, not prefix-based: tabs and newlines are delimiters too, so a column named BEGIN_TS
    /// is not taken for a keyword.
    /// </para>
    /// </remarks>
    private static bool IsNotWrappableShape(string statement)
    {
        // Blank text is never wrapped.
        if (string.IsNullOrWhiteSpace(statement)) return true;

        // Comments are stripped in a copy held only for the matching below, so a comment before
        // the first keyword does not hide it.
        var head = SqlScrub.StripComments(statement.Replace('\r', '\n')).TrimStart();
        // Leading opening parentheses are skipped, so '(SELECT …' is judged by its first word.
        while (head.Length > 0 && head[0] == '(')
            head = head[1..].TrimStart();
        var words = head.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
        // A statement made only of comments or parentheses has no first word and is not wrapped.
        if (words.Length == 0) return true;

        var first = words[0];

        if (string.Equals(first, "EXPLAIN", StringComparison.OrdinalIgnoreCase))
            return true;

        // A WITH followed by anything else, such as a subquery name, passes this check, and the
        // classifier decides it.
        if (!string.Equals(first, "WITH", StringComparison.OrdinalIgnoreCase))
            return false;

        var next = words.Length > 1 ? words[1] : string.Empty;
        return string.Equals(next, "FUNCTION", StringComparison.OrdinalIgnoreCase)
            || string.Equals(next, "PROCEDURE", StringComparison.OrdinalIgnoreCase);
    }
}
