/*
 * Holds named warning/critical thresholds, checks one KPI snapshot against three of them, and
 * passes each resulting event to every registered handler. CheckAlertsAsync fetches a snapshot
 * from the given monitor, runs Check once per metric, calls every subscriber for every event, then
 * returns the events. The threshold list and the subscriber list are instance state, changed
 * through SetThreshold and Subscribe.
 */
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

public class AlertGuardService : IAlertGuardService
{
    private readonly List<AlertThreshold> _thresholds = new()
    {
        new AlertThreshold("활성 세션 경고", "ActiveSessions", 50,  100, true),
        new AlertThreshold("락 대기 경고",   "LockWaits",      1,   5,  true),
        new AlertThreshold("테이블스페이스 경고", "TablespacePct", 85, 95, true),
    };
    private readonly List<Action<AlertEvent>> _subscribers = new();

    public IReadOnlyList<AlertThreshold> Thresholds => _thresholds.AsReadOnly();

    public void SetThreshold(AlertThreshold threshold)
    {
        // Thresholds are matched by Name: an equal name replaces the entry in place, and any other
        // name is appended. CheckAlertsAsync looks up only the three fixed names, so an appended
        // threshold is stored but never evaluated.
        var idx = _thresholds.FindIndex(t => t.Name == threshold.Name);
        if (idx >= 0) _thresholds[idx] = threshold;
        else _thresholds.Add(threshold);
    }

    public async Task<IReadOnlyList<AlertEvent>> CheckAlertsAsync(
        IMonitoringService monitor, CancellationToken ct = default)
    {
        var snap = await monitor.GetKpiSnapshotAsync(ct);
        var events = new List<AlertEvent>();

        Check("활성 세션 경고", "ActiveSessions", snap.ActiveSessions, events);
        Check("락 대기 경고",   "LockWaits", snap.LockWaits, events);
        Check("테이블스페이스 경고", "TablespacePct", snap.MaxTablespacePct, events);

        // Subscribers run synchronously, event by event, before the list is returned.
        foreach (var evt in events)
            foreach (var sub in _subscribers) sub(evt);

        return events.AsReadOnly();
    }

    public void Subscribe(Action<AlertEvent> handler) => _subscribers.Add(handler);

    private void Check(string name, string metric, double value, List<AlertEvent> events)
    {
        // A missing or disabled threshold yields no event. With warning 50 and critical 100, a
        // value of 120 gives Critical, 60 gives Warning and 40 gives nothing, because the critical
        // level is tested first.
        var th = _thresholds.FirstOrDefault(t => t.Name == name);
        if (th is not { IsEnabled: true }) return;

        AlertSeverity sev;
        if      (value >= th.CriticalLevel) sev = AlertSeverity.Critical;
        else if (value >= th.WarningLevel)  sev = AlertSeverity.Warning;
        else return;

        events.Add(new AlertEvent(DateTime.Now, name, value, sev, $"{name}: {value} ({sev})"));
    }
}
