#nullable enable
namespace MelraFen.Abstractions;

/// <summary>
/// Information about a database trigger.
/// </summary>
/// <param name="TriggerName">The trigger name.</param>
/// <param name="TableName">The table the trigger fires on.</param>
/// <param name="TriggerType">The trigger type (e.g. <c>BEFORE EACH ROW</c>, <c>AFTER STATEMENT</c>, <c>INSTEAD OF</c>).</param>
/// <param name="TriggeringEvent">The triggering event(s) (e.g. <c>INSERT OR UPDATE</c>).</param>
/// <param name="Status">Whether the trigger is <c>ENABLED</c> or <c>DISABLED</c>.</param>
/// <param name="Body">The trigger body (the PL/SQL block).</param>
public sealed record TriggerInfo(
    string TriggerName,
    string TableName,
    string? TriggerType,
    string? TriggeringEvent,
    string Status,
    string? Body);
