/*
 * Immutable record of one alert: time, threshold name, value, severity and message.
 */
namespace MelraFen.Core.Services;

public record AlertEvent(
    DateTime OccurredAt,
    string ThresholdName,
    double CurrentValue,
    AlertSeverity Severity,
    string Message);
