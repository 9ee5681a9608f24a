using System.Data.Common;
using System.Text.RegularExpressions;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Providers;

namespace MelraFen.Core.Report;

/// <summary>
/// 보고서 창이 여는 DB 세션을 **한 개로 묵혀 두고 그때그때 빌려 주는 holder** 입니다.
///
/// 양식을 다시 조회할 때마다 새 세션을 열면 세션이 쌓여 DB가 ORA-2391을 낼 수 있습니다.
///
/// holder는 그 세션을 창이 열려 있는 한 하나로 유지한다. 양식 재조회는 holder에서 세션을 빌려 쓰고
/// 세션을 닫지 않으며, 가동조건 조회도 같은 세션을 다시 쓴다. 창이 닫히면 창을 소유한 쪽이
/// <see cref="DisposeAsync"/>로 닫으며, holder는 빌린 사람이 하나도 없을 때만 실제로 세션을 닫는다.
/// 화면이 안 쓴 채로 유휴 한도가 지나면 한 번 닫고 다음 화면 표시에서 다시 연다.
/// </summary>
public sealed class ReportSessionHolder : IAsyncDisposable
{
    /// <summary>ORA-2391 세션 한도 초과 에러 코드입니다.</summary>
    public const int SessionLimitErrorCode = 2391;

    /// <summary>정해진 시간 안에 안 쓰는 채로 있으면 세션을 닫아 DB 한도를 되돌려 주는 유한 수명입니다.</summary>
    public static readonly TimeSpan DefaultIdleLimit = TimeSpan.FromMinutes(5);

    /// <summary>연 세션이 만료시각을 넘겼는지 살피는 주기입니다.</summary>
    public static readonly TimeSpan IdleCheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Matches "ORA-2391" with any number of leading zeros, such as "ORA-02391", but not
    /// "ORA-23910", because of the digit lookahead.
    /// </summary>
    private static readonly Regex SessionLimitText = new(@"ORA-0*2391(?!\d)", RegexOptions.CultureInvariant);

    private readonly Func<CancellationToken, Task<QueryOutcome<ReportBuildScope>>> _open;
    private readonly IDbErrorClassifier _classifier;
    private readonly Func<IDbSession, IObjectCatalogReader>? _catalogFactory;
    private readonly Func<IDbSession, ITableDetailReader>? _tableDetailFactory;
    private readonly Func<IDbSession, IObjectSpecReader>? _objectSpecFactory;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _idleLimit;

    private readonly SemaphoreSlim _openGate = new(1, 1);
    private readonly object _sync = new();

    private Opened? _opened;
    private ITimer? _idleTimer;
    private int _borrowed;
    private DateTimeOffset _lastUsed;
    private bool _disposed;

    /// <summary><paramref name="objectSpecFactory"/>는 정보서 화면이 쓰는 객체 정보 리더를 만듭니다.</summary>
    public ReportSessionHolder(
        Func<CancellationToken, Task<QueryOutcome<ReportBuildScope>>> open,
        IDbErrorClassifier classifier,
        Func<IDbSession, IObjectCatalogReader>? catalogFactory = null,
        TimeProvider? clock = null,
        TimeSpan? idleLimit = null,
        Func<IDbSession, ITableDetailReader>? tableDetailFactory = null,
        Func<IDbSession, IObjectSpecReader>? objectSpecFactory = null)
    {
        _tableDetailFactory = tableDetailFactory;
        _objectSpecFactory = objectSpecFactory;
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
        _catalogFactory = catalogFactory;
        _clock = clock ?? TimeProvider.System;
        _idleLimit = idleLimit ?? DefaultIdleLimit;
    }

    /// <summary>테스트 진단 — 세션을 지금 쥐고 있으면 true.</summary>
    public bool IsOpen { get { lock (_sync) { return _opened is not null; } } }

    /// <summary>테스트 진단 — 지금 빌려 간 사람 수.</summary>
    public int BorrowedCount { get { lock (_sync) { return _borrowed; } } }

    /// <summary>
    /// 세션을 빌립니다. 닫힌 뒤면 다시 엽니다 — 화면이 떴다는 것 자체가 새로 여는 트리거입니다.
    /// 열지 못하면 세션 한도 초과는 Unknown으로, 그 밖의 실패는 Failed로 돌려 화면이 원인을 구분해 안내할 수 있게 합니다.
    /// </summary>
    public async Task<QueryOutcome<ReportSessionLease>> BorrowAsync(CancellationToken ct = default)
    {
        // The gate lets only one caller open at a time, so two windows borrowing at once share one
        // session instead of opening two; callers that are already open return quickly under the
        // lock.
        await _openGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return QueryOutcome<ReportSessionLease>.Unknown(
                        "보고서 창 세션은 이미 닫았습니다 (창을 닫았거나 접속이 바뀌었습니다).", null, null);
                }

                if (_opened is not null)
                {
                    return QueryOutcome<ReportSessionLease>.Ok(LendLocked(_opened));
                }
            }

            // Opening runs outside _sync, because it awaits the database; _disposed is checked
            // again after it finishes.
            var opening = await _open(ct).ConfigureAwait(false);
            if (!opening.TryGetValue(out var scope))
            {
                opening.TryGetFailure(out var failure);
                return Classify(failure);
            }

            var opened = BuildReaders(scope);
            lock (_sync)
            {
                // DisposeAsync may have run while the open was in progress; in that case the new
                // scope is never stored or lent.
                if (!_disposed)
                {
                    _opened = opened;
                    // The timer is created only together with a stored session and is disposed
                    // alongside it on every close path, so at most one timer exists.
                    _idleTimer = _clock.CreateTimer(IdleCallback, null, IdleCheckInterval, IdleCheckInterval);
                    return QueryOutcome<ReportSessionLease>.Ok(LendLocked(opened));
                }
            }

            // 여는 동안 창이 닫혔습니다 — 받자마자 닫아야 합니다. 쥐고 있으면 DB 쪽 연결이 내내 새어 나갑니다.
            await scope.DisposeAsync().ConfigureAwait(false);
            return QueryOutcome<ReportSessionLease>.Unknown(
                "보고서 창 세션은 이미 닫았습니다 (창을 닫았거나 접속이 바뀌었습니다).", null, null);
        }
        finally
        {
            _openGate.Release();
        }
    }

    /// <summary>만료시각을 넘겼고 빌려 간 사람이 하나도 없는 경우에만 세션을 닫습니다. 거짓이면 건드리지 않았습니다.</summary>
    public bool CloseIfIdle()
    {
        Opened opened;
        ITimer? timer;
        lock (_sync)
        {
            // Three conditions must all hold: a session exists, nobody holds a lease, and the idle
            // limit has passed since the last borrow or return. With the 5-minute default and a
            // 30-second check, a session can stay open up to about 5.5 minutes after its last use.
            if (_opened is null || _borrowed > 0 || _clock.GetUtcNow() - _lastUsed < _idleLimit)
            {
                return false;
            }

            // Detach the session and timer under the lock, then close them outside it, so a
            // concurrent BorrowAsync sees no session and opens a new one rather than lending one
            // being closed.
            opened = _opened; timer = _idleTimer;
            _opened = null; _idleTimer = null;
        }

        timer?.Dispose();
        CloseScope(opened.Scope);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        Opened? opened = null;
        ITimer? timer = null;
        lock (_sync)
        {
            // Mark disposed first, so later borrows are refused and Return knows it must close
            // once the count reaches zero.
            _disposed = true;
            // If leases are still out, the session stays open and the last Return closes it.
            if (_borrowed == 0 && _opened is not null)
            {
                opened = _opened; timer = _idleTimer;
                _opened = null; _idleTimer = null;
            }
        }

        timer?.Dispose();
        if (opened is not null)
        {
            await opened.Scope.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>세션 한도 초과(ORA-2391) 여부 — 에러 코드를 받으면 기계적으로, 못 받으면 ORA-2391 원문(2391 숫자경계)으로 판단합니다. 실패가 없으면 거짓입니다.</summary>
    public static bool IsSessionLimit(DbFailure? failure)
        => failure is not null
           && (failure.ErrorCode == SessionLimitErrorCode
               || (failure.ErrorCode is null && SessionLimitText.IsMatch(failure.Message ?? string.Empty)));

    private static QueryOutcome<ReportSessionLease> Classify(DbFailure? failure)
        => failure is null
            ? QueryOutcome<ReportSessionLease>.Unknown("보고서 창 세션을 열지 못했습니다 (사유를 받지 못함).", null, null)
            : IsSessionLimit(failure)
                // 세션 한도 초과는 실패로 단정하지 않고 Unknown으로 돌립니다.
                ? QueryOutcome<ReportSessionLease>.Unknown(failure.Message, SessionLimitErrorCode, null)
                : QueryOutcome<ReportSessionLease>.Failed(failure);

    /// <summary>세션에 얹을 리더를 만듭니다. 카탈로그 팩토리가 없으면 <c>CatalogFailure</c>는 채우지 않습니다.</summary>
    private Opened BuildReaders(ReportBuildScope scope)
    {
        // scope가 테이블 정의서 리더를 싣고 오지 않았을 때만 팩토리로 만듭니다.
        bool injectTableDetails = scope.TableDetails is null && _tableDetailFactory is not null;

        // 만들 리더가 하나도 없으면 어댑터도 만들지 않습니다.
        if (_catalogFactory is null && !injectTableDetails && _objectSpecFactory is null)
        {
            return new Opened(scope, null, null, scope.TableDetails, null);
        }

        // 어댑터 생성에서 던지면 카탈로그 팩토리가 있을 때만 <c>CatalogFailure</c>에 사유를 남깁니다.
        DbSessionAdapter adapter;
        IObjectCatalogReader? catalog;
        string? failure;
        ITableDetailReader? details;
        IObjectSpecReader? specs;

        try
        {
            // The adapter does not own the session handle (ownsSession: false), so the scope alone
            // closes it.
            var dbProvider = DbProviderRegistry.CreateDefault().Get(scope.Session.Info.Provider);
            adapter = new DbSessionAdapter(scope.Session, dbProvider.Dialect, dbProvider.Capabilities, _classifier, ownsSession: false);
        }
        catch (Exception ex)
        {
            // When the adapter cannot be built, every reader is left empty except the scope's own
            // table details; the reason is recorded only if a catalog was wanted.
            return new Opened(scope, null, _catalogFactory is null ? null : ex.Message, scope.TableDetails, null);
        }

        catalog = null;
        failure = null;
        if (_catalogFactory is not null)
        {
            try
            {
                // A catalog failure is reported to the screen through CatalogUnavailableReason,
                // whereas the table-detail and spec readers fail silently to null.
                catalog = _catalogFactory(adapter);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
        }

        details = scope.TableDetails;
        if (injectTableDetails)
        {
            try
            {
                details = _tableDetailFactory!(adapter);
            }
            catch (Exception)
            {
                // 보강이 멈춰도 화면은 그대로 띄웁니다.
                details = null;
            }
        }

        specs = null;
        if (_objectSpecFactory is not null)
        {
            try
            {
                specs = _objectSpecFactory(adapter);
            }
            catch (Exception)
            {
                // 정보서 리더 없이도 화면은 그대로 띄웁니다.
                specs = null;
            }
        }

        return new Opened(scope, catalog, failure, details, specs);
    }

    private ReportSessionLease LendLocked(Opened opened)
    {
        _borrowed++;
        // Borrowing restarts the idle countdown, and so does returning.
        _lastUsed = _clock.GetUtcNow();
        return new ReportSessionLease(this, opened.Scope, opened.Catalog, opened.CatalogFailure, opened.TableDetails, opened.ObjectSpecs);
    }

    // 유휴 타이머가 주기마다 부르는 콜백입니다.
    private void IdleCallback(object? state) => CloseIfIdle();

    /// <summary>빌려 간 사람이 돌려줍니다. holder가 닫힌 뒤에 돌아왔으면 마지막 사람이 실제로 닫습니다.</summary>
    internal void Return()
    {
        Opened? opened = null;
        ITimer? timer = null;
        lock (_sync)
        {
            // Each lease calls this at most once (its own Interlocked guard), so the count cannot
            // go below zero through a lease.
            _borrowed--;
            _lastUsed = _clock.GetUtcNow();
            // Close only when the last lease comes back after DisposeAsync has run; while the
            // holder is still live, an idle session is left for the timer to close.
            if (_borrowed == 0 && _disposed && _opened is not null)
            {
                opened = _opened; timer = _idleTimer;
                _opened = null; _idleTimer = null;
            }
        }

        timer?.Dispose();
        if (opened is not null)
        {
            CloseScope(opened.Scope);
        }
    }

    private static void CloseScope(ReportBuildScope scope)
    {
        // Return and the idle timer are synchronous, so the close is started without awaiting; if
        // it finishes synchronously nothing is left over, otherwise the task is detached.
        var close = scope.DisposeAsync();
        if (!close.IsCompleted)
        {
            _ = close.AsTask();
        }
    }

    private sealed record Opened(
        ReportBuildScope Scope,
        IObjectCatalogReader? Catalog,
        string? CatalogFailure,
        ITableDetailReader? TableDetails,
        IObjectSpecReader? ObjectSpecs);
}

/// <summary>
/// 세션 holder가 빌려준 한 번치의 사용권입니다. 쓰고 난 뒤 <see cref="DisposeAsync"/>로 돌려주며,
/// 같은 창이 가동조건을 다시 조회할 때도 그대로 씁니다 — 돌려준 사용권이 마지막이고 holder가 이미 닫혔을 때만 세션이 닫힙니다.
/// </summary>
public sealed class ReportSessionLease : IAsyncDisposable
{
    private readonly ReportSessionHolder _holder;
    private int _returned;

    internal ReportSessionLease(ReportSessionHolder holder, ReportBuildScope scope,
        IObjectCatalogReader? catalog, string? catalogFailure, ITableDetailReader? tableDetails = null,
        IObjectSpecReader? objectSpecs = null)
    {
        _holder = holder;
        Scope = scope;
        Objects = scope.Objects;
        ForeignKeys = scope.ForeignKeys;
        TableDetails = tableDetails;
        ObjectSpecs = objectSpecs;
        Catalog = catalog;
        CatalogUnavailableReason = catalogFailure;
    }

    /// <summary>빌린 세션 범위</summary>
    public ReportBuildScope Scope { get; }

    /// <summary>객체 저장소</summary>
    public IObjectRepository Objects { get; }
    /// <summary>외래 키</summary>
    public IForeignKeyReader? ForeignKeys { get; }
    /// <summary>테이블 정의서 상세</summary>
    public ITableDetailReader? TableDetails { get; }
    /// <summary>정보서용 객체 정보</summary>
    public IObjectSpecReader? ObjectSpecs { get; }
    /// <summary>객체 카탈로그</summary>
    public IObjectCatalogReader? Catalog { get; }
    /// <summary>객체 카탈로그를 만들지 못한 사유</summary>
    public string? CatalogUnavailableReason { get; }

    public ValueTask DisposeAsync()
    {
        // Repeated disposal returns the lease only once, so a single lease cannot reduce the
        // holder's count twice.
        if (Interlocked.Exchange(ref _returned, 1) == 0)
        {
            _holder.Return();
        }

        return ValueTask.CompletedTask;
    }
}
