/*
 * Keeps a readable list of AlertThreshold values that are set one at a time. It checks them
 * against a supplied IMonitoringService to produce AlertEvent lists, and lets handlers subscribe
 * to events.
 */
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

public interface IAlertGuardService
{
    IReadOnlyList<AlertThreshold> Thresholds { get; }
    void SetThreshold(AlertThreshold threshold);
    Task<IReadOnlyList<AlertEvent>> CheckAlertsAsync(IMonitoringService monitor, CancellationToken ct = default);
    void Subscribe(Action<AlertEvent> handler);
}
