namespace MelraFen.Core.SqlBuilder;

// One outcome, one shape. Sql carries the delivered text for Delivered and
// NoReceiver, and null for NoContent.
public sealed record SqlHandoffResult(SqlHandoffOutcome Outcome, string? Sql);

// The hand-off point by which query-builder text leaves the builder for the
// query worksheet.
public sealed class SqlHandoff
{
    /// <summary>
    /// Only one receiver is held; SetReceiver replaces any earlier one.
    /// </summary>
    private Func<string, bool>? _receiver;

    public bool HasReceiver => _receiver != null;

    public void SetReceiver(Func<string, bool> receiver)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
    }

    public SqlHandoffResult Send(string sql)
    {
        // Null, empty or whitespace-only text never reaches the receiver.
        if (string.IsNullOrWhiteSpace(sql)) return new SqlHandoffResult(SqlHandoffOutcome.NoContent, null);
        // No receiver and a refusing receiver land in the same outcome.
        if (_receiver == null) return new SqlHandoffResult(SqlHandoffOutcome.NoReceiver, sql);
        // The receiver returns true on acceptance; an exception it throws propagates out of Send.
        bool delivered = _receiver(sql);

        return delivered
            ? new SqlHandoffResult(SqlHandoffOutcome.Delivered, sql)
            : new SqlHandoffResult(SqlHandoffOutcome.NoReceiver, sql);
    }
}
