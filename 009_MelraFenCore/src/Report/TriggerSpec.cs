/*
 * Immutable record of a trigger's name, type, triggering event and status.
 */
namespace MelraFen.Core.Report;

public sealed record TriggerSpec(
    string TriggerName,
    string TriggerType,
    string TriggeringEvent,
    string Status);
