namespace MelraFen.Core.Services;

using MelraFen.Core.Models;

/// <summary>
/// Turns a single-value check query into a safety verdict.
/// </summary>
public static class PrecheckInterpreter
{
    public static PrecheckOutcome Interpret(QueryResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.IsSuccess)
        {
            // A broken check is not the same as a risky one.
            return PrecheckOutcome.Unknown;
        }

        // A success with no rows or no data carries no count, so it cannot be read as clear.
        if (result.Data is null || result.Data.Rows.Count == 0)
        {
            return PrecheckOutcome.Unknown;
        }

        object? value = result.Data.Rows[0][0];
        if (value is null || value == DBNull.Value)
        {
            return PrecheckOutcome.Unknown;
        }

        // Any non-zero value, negative included, counts as blocking.
        if (!decimal.TryParse(value.ToString(), out decimal count))
        {
            return PrecheckOutcome.Unknown;
        }

        return count != 0 ? PrecheckOutcome.Blocked : PrecheckOutcome.Clear;
    }
}
