using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MelraFen.UI.Ports;

namespace MelraFen.UI.ViewModels.Tools;

/// <summary>
/// 진단 결과 기반 Tool ViewModel 부모.
///
/// <para>실행 상태 전이, 진행 중 실행 취소, 자동 리프레시를 공통으로 제공한다.
/// MVVM 프로젝트 규칙(CommunityToolkit.Mvvm ObservableObject) 준수.</para>
/// </summary>
public abstract class ToolViewModelBase : ObservableObject, IDisposable
{
    private readonly ITimerFactory? _timers;

    /// <summary>오토 리프레시용 PeriodicTimer. 비활성 시 null.</summary>
    private IPeriodicTimer? _autoTimer;

    // 실행 토큰: 새 실행마다 교체, CancelCurrent/결과 무시에 사용.
    private CancellationTokenSource? _cts;
    // Dispose를 여러 번 호출해도 한 번만 정리되도록 멱등 가드를 둔다.
    private bool _disposed;

    private ViewState _state;
    private string? _statusMessage;
    private DbFailureKind _failureKind;

    protected ToolViewModelBase(ITimerFactory? timers = null)
    {
        _timers = timers;
    }

    // ViewState setter는 State 변경 시 프레젠테이션 파생 bool을 함께 통지해
    // `{Binding HasError}` 같은 단일 소스 파생 가능하도록 한다.
    public ViewState State
    {
        get => _state;
        private set
        {
            // The derived flags are re-announced only when State actually changes.
            if (!SetProperty(ref _state, value)) return;
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(HasData));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsUnavailable));
            OnPropertyChanged(nameof(HasError));
        }
    }

    // StatusMessage/FailureKind 셋터는 상태 전이(SetState) 전용이다.
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public DbFailureKind FailureKind
    {
        get => _failureKind;
        private set => SetProperty(ref _failureKind, value);
    }

    // --- 프레젠테이션 파생 bool 단일 소스 (MVVM) ---
    // XAML 컨트롤은 State의 raw 값이 아닌 이 파생 프로퍼티에 바인딩한다.

    public bool IsLoading => _state == ViewState.Loading;
    public bool HasData => _state == ViewState.HasData;
    public bool IsEmpty => _state == ViewState.Empty;
    /// <summary>
    /// Unavailable and NotPermitted share one flag. Canceled and Unknown set none of the derived
    /// flags, so HasError stays false for Unknown.
    /// </summary>
    public bool IsUnavailable => _state is ViewState.Unavailable or ViewState.NotPermitted;
    public bool HasError => _state == ViewState.Failed;

    /// <summary>
    /// 표준 실행 래퍼.
    /// 취소(Canceled) > 데이터(HasData/Empty) > 실패(Failed/NotPermitted/Unknown)
    /// 분류. 진입 시 즉시 Loading으로 전이한다(이전 State 잔존 금지).
    /// </summary>
    protected async Task RunAsync<T>(
        Func<CancellationToken, Task<QueryOutcome<T>>> work,
        Action<T> onData,
        Func<T, bool>? isEmpty = null)
    {
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(onData);

        // 실행 토큰 교체: 이전 실행 취소.
        _cts?.Cancel();
        _cts?.Dispose();
        // The new source and its token are kept in locals, so the checks after the await still
        // belong to this run even if a later RunAsync has already replaced _cts.
        var cts = new CancellationTokenSource();
        _cts = cts;
        var token = cts.Token;

        // Loading is set before awaiting so the previous run's state, message and failure kind
        // never stay on screen during the new run.
        SetState(ViewState.Loading, null, DbFailureKind.None);

        QueryOutcome<T> outcome;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so onData and the
            // property-change notifications below run on the UI thread.
            outcome = await work(token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // 취소된 실행은 어떤 결과도 반영하지 않는다 (후착 결과 덮어쓰기 방지).
            if (ReferenceEquals(_cts, cts))
                SetState(ViewState.Canceled, null, DbFailureKind.None);
            return;
        }
        catch (Exception ex)
        {
            // Any other exception becomes Unknown with the exception text. This includes a
            // cancellation that did not come from this run's token.
            SetState(ViewState.Unknown, ex.Message, DbFailureKind.Unknown);
            return;
        }

        // 예외 없이 돌아온 결과가 취소 이후 도착했으면(work가 CT를 무시) 반영하지 않는다.
        if (token.IsCancellationRequested)
        {
            // The work may ignore the token and still return after a newer run or CancelCurrent
            // cancelled it. Its result is dropped so it cannot overwrite newer data.
            if (ReferenceEquals(_cts, cts))
                SetState(ViewState.Canceled, null, DbFailureKind.None);
            return;
        }

        if (outcome.TryGetValue(out var data))
        {
            // The emptiness check runs before onData. With no predicate, every successful result
            // counts as HasData.
            var empty = isEmpty?.Invoke(data) ?? false;
            onData(data);
            SetState(empty ? ViewState.Empty : ViewState.HasData, null, DbFailureKind.None);
            return;
        }

        outcome.TryGetFailure(out var f);
        var kind = f.Kind;
        // LockTimeout lands in NotPermitted, so the screen shows it through IsUnavailable, not
        // HasError. Failure kinds not listed here fall to Failed.
        ViewState failedState = kind switch
        {
            DbFailureKind.NotPermitted => ViewState.NotPermitted,
            // LockTimeout도 권한성 분류로 둔다.
            DbFailureKind.ResourceConflict => ViewState.NotPermitted,
            DbFailureKind.Unknown => ViewState.Unknown,
            _ => ViewState.Failed,
        };
        SetState(failedState, f.Message, kind);
    }

    /// <summary>
    /// 가장 최근 RunAsync 실행을 취소한다. 토큰만 취소하고 State 전이는
    /// RunAsync의 취소 경로가 처리한다.
    /// </summary>
    public void CancelCurrent() => _cts?.Cancel();

    /// <summary>
    /// 자동 리프레시 시작 (PeriodicTimer).
    /// 타이머 팩토리가 없거나 policy.Enabled가 false이면 시작하지 않는다 — "기본 OFF·사용자가
    /// 명시적으로 켜야 한다"는 UX 안전성 불변. 주기마다 refresh를 호출한다.
    /// </summary>
    protected void StartAutoRefresh(AutoRefreshPolicy policy, Func<Task> refresh)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(refresh);
        StopAutoRefresh();
        // The old timer is stopped first, so calling this again with a disabled policy leaves no
        // refresh running.
        if (_timers is null || !policy.Enabled) return;
        _autoTimer = _timers.CreatePeriodic(policy.Interval, refresh);
        _autoTimer.Start();
    }

    /// <summary>자동 리프레시 중지 (idempotent).</summary>
    protected void StopAutoRefresh()
    {
        _autoTimer?.Stop();
        _autoTimer?.Dispose();
        _autoTimer = null;
    }

    private void SetState(ViewState state, string? message, DbFailureKind kind)
    {
        // 상태 전이는 단일 진입점에서 보장한다(셸 로딩/에러 표시 계약).
        StatusMessage = message;
        FailureKind = kind;
        // State is assigned last so that handlers reacting to State already see the new message
        // and failure kind.
        State = state;
    }

    /// <summary>탭 닫힘 등으로 셸이 호출. 실행 CTS를 취소·해제하고
    /// 자동 실행 타이머를 정리한다. 멱등.</summary>
    public void Dispose()
    {
        // Repeated calls return here, so the token source is never cancelled or disposed twice.
        if (_disposed) return;
        _disposed = true;
        StopAutoRefresh();
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        GC.SuppressFinalize(this);
    }
}
