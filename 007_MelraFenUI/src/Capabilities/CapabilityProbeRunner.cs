/*
 * Makes a newly connected session the active one in a CapabilityRegistry and stores an incomplete
 * Unknown snapshot for it, then runs the capability probe on a thread-pool task. When the probe
 * finishes, fails, is cancelled or returns a snapshot for another session, the runner posts one
 * complete snapshot for the expected session back through the WPF dispatcher. Registry listeners
 * therefore see a pending state first and a final result later.
 */
using MelraFen.Core.Capabilities;
using MelraFen.Core.Connection;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MelraFen.UI.Capabilities;

/// <summary>
/// 접속 직후 DB 권한 조사를 한 번 돌리고, 결과를 레지스트리에 UI 스레드로 올려 주는 조정자예요.
/// 조사는 백그라운드에서 돌고, 결과를 넣을 때만 UI 디스패처로 넘겨요.
/// </summary>
public sealed class CapabilityProbeRunner
{
    private readonly CapabilityRegistry _registry;
    private readonly ICapabilityProbe _probe;
    private readonly IFeatureRequirementSource _requirements;

    public CapabilityProbeRunner(CapabilityRegistry registry, ICapabilityProbe probe, IFeatureRequirementSource requirements)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _requirements = requirements ?? throw new ArgumentNullException(nameof(requirements));
    }

    /// <summary>
    /// 세션을 레지스트리의 활성 세션으로 올리고(메뉴 표시가 응답을 기다리지 않게),
    /// 권한 조사를 백그라운드에서 띄워 두고 돌아온다. 끝나면 레지스트리가 알려 준다.
    /// </summary>
    public void Start(IOracleSession session, CapabilityProbeOptions? options = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        var sessionId = session.Id;
        // Activating first and then storing an incomplete Unknown lets menu readers show the
        // checking state at once instead of a stale result; each of the two calls raises Changed.
        _registry.Activate(sessionId);
        _registry.Replace(CapabilitySnapshot.Unknown(sessionId, isComplete: false));

        // Start returns without waiting; exceptions from the probe are caught inside RunAsync.
        _ = Task.Run(() => RunAsync(session, sessionId, options ?? new CapabilityProbeOptions(), ct));
    }

    private async Task RunAsync(
        IOracleSession session,
        System.Guid sessionId,
        CapabilityProbeOptions options,
        CancellationToken ct)
    {
        CapabilitySnapshot snapshot;
        try
        {
            var probed = await _probe.ProbeAsync(session, _requirements, options, ct).ConfigureAwait(false);
            snapshot = probed;
            // Replace files a view under its own SessionId, so a mismatched result would land on
            // another session; it is swapped for a complete Unknown for the expected id.
            if (snapshot.SessionId != sessionId)
            {
                Log.Warning("권한 확인 결과의 세션이 달라요. 기대 {Expected}, 실제 {Actual}", sessionId, snapshot.SessionId);
                snapshot = CapabilitySnapshot.Unknown(sessionId, isComplete: true);
            }
        }
        catch (OperationCanceledException)
        {
            Log.Information("권한 확인이 취소됐어요. 세션 {SessionId}", sessionId);
            // isComplete: true ends the pending state even though nothing is known.
            snapshot = CapabilitySnapshot.Unknown(sessionId, isComplete: true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "권한 확인이 실패했어요. 세션 {SessionId} — 전 기능을 모름으로 둡니다", sessionId);
            snapshot = CapabilitySnapshot.Unknown(sessionId, isComplete: true);
        }

        // The snapshot is copied into the closure, so the UI-thread Replace sees the final value
        // chosen above.
        Post(() => _registry.Replace(snapshot));
    }

    private static void Post(Action action)
    {
        // Runs inline when no WPF Application exists or when already on the UI thread; otherwise
        // BeginInvoke queues the action and returns without waiting.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
