using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using MelraFen.Core.Capabilities;
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Connection;
using MelraFen.UI.Capabilities;
using MelraFen.UI.Themes;
using MelraFen.UI.Views;

namespace MelraFen.UI.Controllers;

/// <summary>
/// 도구 창 열기 경로를 한 곳으로 모은 런처예요 — 세션 없음 안내, 기능 확인, 세션 수명 참조,
/// 접속 배지, 싱글턴(재사용/재활성화)을 맡아요. 소유 창을 생성자로 받고 선택된 연결은
/// <see cref="Func{T}"/>로 늦게 읽어, 열 때마다 최신 연결을 집어요.
/// </summary>
public sealed class ToolWindowLauncher
{
    private readonly Window _owner;
    private readonly Func<IOracleSession?> _currentSession;
    private readonly ConnectionManager? _connectionManager;
    /// <summary>
    /// One entry per window type. A closed window stays here until the next OpenSingle of that type
    /// replaces it.
    /// </summary>
    private readonly Dictionary<Type, Window> _singletons = new();

    // 세션에 걸린 도구 창 추적표 — 창 + 연 시점 세션 Id 를 추적해, 다른 세션 창이 몇 개인지와
    // 옛 세션 창을 표시할 수 있어요.
    private readonly List<(Window Win, Guid SessionId)> _sessionScopedWindows = new();

    public ToolWindowLauncher(Window owner, Func<IOracleSession?> currentSession)
        : this(owner, currentSession, null)
    {
    }

    /// <summary>
    /// 연결 관리자를 함께 받는 생성자 — 도구 창이 열린 동안 그 세션에 수명 참조를 걸어요.
    /// 관리자 없이 만들면 참조 기능은 쉬어요.
    /// </summary>
    public ToolWindowLauncher(Window owner, Func<IOracleSession?> currentSession,
        ConnectionManager? connectionManager)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // Kept as a delegate and called on every open, so switching the selected connection takes
        // effect without recreating the launcher.
        _currentSession = currentSession ?? throw new ArgumentNullException(nameof(currentSession));
        _connectionManager = connectionManager;
    }

    /// <summary>
    /// 선택된 세션이 있으면 돌려주고(<c>true</c>), 없으면 안내 메시지를 띄운 뒤 <c>false</c>.
    /// 도구별 안내 문구가 달라서 문구는 호출자가 정해요(기본값: 연결 안내).
    /// </summary>
    public bool TryGetSession(
        [NotNullWhen(true)] out IOracleSession? session,
        string? message = null,
        string? caption = null)
    {
        // 다중 연결: 도구 창은 시작 시점의 선택된 세션을 잡아요.
        if (_currentSession() is { } current)
        {
            session = current;
            return true;
        }
        var text = message ?? "먼저 Oracle에 연결하세요.";
        // 캡션이 없으면 캡션 없는 오버로드로 띄워요.
        if (caption is null)
        {
            MessageBox.Show(_owner, text);
        }
        else
        {
            MessageBox.Show(_owner, text, caption);
        }
        session = null;
        return false;
    }

    /// <summary>
    /// 선택된 세션으로 도구 창을 열어요(세션 필요) — 세션이 없거나 기능 확인에서 막히면 null.
    /// </summary>
    public TWindow? Open<TWindow>(
        Func<IOracleSession, TWindow> factory,
        bool modal = false,
        string? message = null,
        string? caption = null,
        AppFeature? feature = null)
        where TWindow : Window
    {
        if (!TryGetSession(out var session, message, caption))
        {
            return null;
        }
        if (!ConfirmCapability(feature, session))
        {
            return null;
        }

        // Tracking and the badge hook come before Show. With a modal window ShowDialog returns
        // only after the window closes, so a Closed handler added afterwards would never run and
        // the entry and lease would stay. A Loaded handler added after Show would also miss the
        // event.
        var win = factory(session);
        TrackSessionScoped(win, session.Id);
        AttachConnectionBadge(win, session);
        Show(win, modal);
        return win;
    }

    /// <summary>
    /// 호출자가 지금 고른 세션 <paramref name="session"/>으로 도구 창을 여는 경로예요 —
    /// <see cref="Open{TWindow}(Func{IOracleSession,TWindow},bool,string?,string?,AppFeature?)"/>처럼
    /// 선택된 세션을 따로 읽지 않아요.
    /// </summary>
    public TWindow? Open<TWindow>(
        IOracleSession session,
        Func<IOracleSession, TWindow> factory,
        bool modal = false,
        AppFeature? feature = null)
        where TWindow : Window
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!ConfirmCapability(feature, session))
        {
            return null;
        }

        // Same order as the other session path, for the same reasons.
        var win = factory(session);
        TrackSessionScoped(win, session.Id);
        AttachConnectionBadge(win, session);
        Show(win, modal);
        return win;
    }

    /// <summary>
    /// 세션이 필요 없는 창을 열어요 — 세션 해석과 기능 확인을 건너뛰어요.
    /// </summary>
    public void Open<TWindow>(Func<TWindow> factory, bool modal = false)
        where TWindow : Window
    {
        // No tracking, lease or badge here, since these windows are not tied to a session.
        Show(factory(), modal);
    }

    /// <summary>
    /// 도구 키(<see cref="ToolDescriptor.Id"/>와 같은 이름)를 붙여 부르는 세션 경로예요 — 키는 부르는 자리의
    /// 이름표이고, 여는 일은 <see cref="Open{TWindow}(Func{IOracleSession,TWindow},bool,string?,string?,AppFeature?)"/>가 해요.
    /// </summary>
    public TWindow? Open<TWindow>(string key, Func<IOracleSession, TWindow> factory, bool modal = false, AppFeature? feature = null)
        where TWindow : Window
        => Open(factory, modal, null, null, feature);

    /// <summary>도구 키를 붙여 부르는, 세션이 필요 없는 창 경로예요.</summary>
    public void Open<TWindow>(string key, Func<TWindow> factory, bool modal = false)
        where TWindow : Window
        => Open(factory, modal);

    /// <summary>
    /// 창을 종류(타입)별 싱글턴으로 열어요 — 이미 열려 있으면 최소화된 창은 복원한 뒤 활성화해
    /// 돌려주고, 처음이면 새로 만들어 <paramref name="onCreated"/>를 부른 뒤 보여줘요.
    /// </summary>
    public TWindow OpenSingle<TWindow>(Func<TWindow> factory, Action<TWindow>? onCreated = null)
        where TWindow : Window
    {
        // IsLoaded turns false once a window is closed, so a closed instance is not reused. A
        // fresh one is created and overwrites the entry.
        if (_singletons.TryGetValue(typeof(TWindow), out var existing)
            && existing is TWindow single
            && single.IsLoaded)
        {
            if (single.WindowState == WindowState.Minimized)
            {
                single.WindowState = WindowState.Normal;
            }
            single.Activate();
            return single;
        }

        var created = factory();
        // Owner is set before onCreated and Show, so the callback already sees the owner relation.
        created.Owner = _owner;
        _singletons[typeof(TWindow)] = created;
        onCreated?.Invoke(created);
        created.Show();
        return created;
    }

    /// <summary>
    /// 세션에 걸린 도구 창을 추적표에 올리고, 창이 열린 동안 그 세션에 수명 참조를 걸어요.
    /// 창이 닫히면 추적표에서 빼고 참조를 풀어요.
    /// </summary>
    private void TrackSessionScoped(Window win, Guid sessionId)
    {
        // Every window gets its own lease. Two windows on one session hold two leases, each
        // released by its own Closed handler.
        _sessionScopedWindows.Add((win, sessionId));
        var lease = AcquireSessionLease(sessionId);
        win.Closed += (_, _) =>
        {
            // Removal matches by reference, not by session, so other windows on the same session
            // keep their entries.
            _sessionScopedWindows.RemoveAll(e => ReferenceEquals(e.Win, win));
            // lease is null when no connection manager was given.
            lease?.Dispose();
        };
    }

    /// <summary>
    /// 이 세션에 수명 참조를 거는 관리자 호출이에요(관리자 없으면 null — 참조 기능 쉼).
    /// </summary>
    private IDisposable? AcquireSessionLease(Guid sessionId)
    {
        return _connectionManager?.AcquireLease(sessionId);
    }

    /// <summary>
    /// 지금 세션과 다른 세션에 걸린 도구 창 수예요(표시용).
    /// </summary>
    public int CountToolWindowsFromOtherSessions(Guid currentSessionId)
    {
        return _sessionScopedWindows.Count(e => e.SessionId != currentSessionId);
    }

    /// <summary>
    /// <paramref name="window"/>가 지금 세션과 다르고 이미 물러난 세션에 걸린 창인지예요.
    /// </summary>
    public bool IsStale(Window window, Guid currentSessionId)
    {
        // Both conditions are needed: a window on another session that is still connected is not
        // stale.
        return _sessionScopedWindows.Any(e => ReferenceEquals(e.Win, window) && e.SessionId != currentSessionId
            && IsSessionRetired(e.SessionId));
    }

    /// <summary>세션이 물러났는지예요 — 끊는 중이거나 관리자에 더는 없으면 <c>true</c>,
    /// 현재 접속이거나 관리자를 쓰지 않으면 <c>false</c>.</summary>
    private bool IsSessionRetired(Guid sessionId)
    {
        // Without a manager nothing can be checked, so no window is ever reported stale.
        if (_connectionManager is null)
        {
            return false;
        }
        if (_connectionManager.IsRetiring(sessionId))
        {
            return true;
        }
        // A session that has been fully removed from the manager also counts as retired.
        return !_connectionManager.Sessions.ContainsKey(sessionId);
    }

    /// <summary>
    /// 지금 세션이 아니고 이미 물러난 세션에 걸린 도구 창에 "이전 접속" 표식을 달아요.
    /// 창을 닫지는 않아요.
    /// </summary>
    public void MarkStaleForOtherSessions(Guid currentSessionId)
    {
        // 순회 중 추적표가 바뀌어도 안전하도록 사본으로 돌아요.
        foreach (var e in _sessionScopedWindows.ToList())
        {
            if (e.SessionId == currentSessionId)
            {
                continue;
            }
            if (!IsSessionRetired(e.SessionId))
            {
                continue;
            }
            AttachStaleBadge(e.Win);
        }
    }

    /// <summary>
    /// 도구 창 루트 원소에 "이전 접속" 표식을 달아요(멱등 — 이미 있으면 건너뛰어요).
    /// </summary>
    private static void AttachStaleBadge(Window win)
    {
        var content = win.Content as UIElement;
        if (content is null)
        {
            return;
        }
        // Without an adorner layer above the content, the banner is skipped silently.
        var layer = AdornerLayer.GetAdornerLayer(content);
        if (layer is null)
        {
            return;
        }
        var existing = layer.GetAdorners(content);
        // This check keeps repeated calls from stacking banners. Only the adorner type is
        // compared.
        if (existing is not null && existing.Any(a => a is StaleBadgeAdorner))
        {
            return;
        }
        layer.Add(new StaleBadgeAdorner(content));
    }

    /// <summary>
    /// 도구 창 왼쪽 위에 그 창이 묻는 접속의 식별 표시를 달아요. 연결이 2개 이상일 때만 달고,
    /// 창이 아직 로드되지 않았으면 로드된 뒤에 달아요.
    /// </summary>
    private void AttachConnectionBadge(Window win, IOracleSession session)
    {
        // 연결이 하나뿐이면 접속 표시를 달지 않아요.
        if (_connectionManager is null || _connectionManager.Sessions.Count < 2)
        {
            return;
        }
        // The connection count is read when the window opens. A window opened while only one
        // connection existed gets no badge when a second one is added later.
        var label = BuildConnectionLabel(session);
        if (win.IsLoaded)
        {
            AttachNeutralBadge(win, label);
            return;
        }
        // The handler removes itself, so the badge is attached once, on the first Loaded.
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            win.Loaded -= OnLoaded;
            AttachNeutralBadge(win, label);
        }
        win.Loaded += OnLoaded;
    }

    private static string BuildConnectionLabel(IOracleSession session)
    {
        var info = session.Info;
        // A blank Host falls back to Name.
        var host = string.IsNullOrWhiteSpace(info.Host) ? info.Name : info.Host;
        // Example: UserId "u1", Host "h1" and ServiceName "svc" give "u1@h1/svc". Without both
        // user and service, the label is Name, else the host value, else empty.
        if (!string.IsNullOrWhiteSpace(info.UserId) && !string.IsNullOrWhiteSpace(info.ServiceName))
        {
            return $"{info.UserId}@{host}/{info.ServiceName}";
        }
        return string.IsNullOrWhiteSpace(info.Name) ? host ?? string.Empty : info.Name;
    }

    /// <summary>
    /// 도구 창 루트 원소에 중립 색 접속 배지를 달아요(멱등 — 이미 있으면 건너뛰어요).
    /// </summary>
    private static void AttachNeutralBadge(Window win, string label)
    {
        var content = win.Content as UIElement;
        if (content is null)
        {
            return;
        }
        var layer = AdornerLayer.GetAdornerLayer(content);
        if (layer is null)
        {
            return;
        }
        var existing = layer.GetAdorners(content);
        if (existing is not null && existing.Any(a => a is ConnectionBadgeAdorner))
        {
            return;
        }
        layer.Add(new ConnectionBadgeAdorner(content, label));
    }

    /// <summary>
    /// 세션의 능력 레지스트리에서 이 기능을 막는 항목을 찾아요(막히지 않으면 null).
    /// </summary>
    internal static FeatureBlock? ResolveGateBlock(CapabilityRegistry registry, AppFeature feature, Guid sessionId)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // The block lookup is made per session.
        if (!registry.For(sessionId).TryGetBlock(feature, out var block))
        {
            return null;
        }
        return block;
    }

    /// <summary>
    /// 기능 사전 확인이에요 — 기능이 없거나 레지스트리가 없거나 막히지 않았으면 통과하고,
    /// 막혔으면 확인 다이얼로그를 띄워 이용자가 "그래도 실행"을 고른 경우에만 통과해요.
    /// </summary>
    private bool ConfirmCapability(
        AppFeature? feature,
        IOracleSession session)
    {
        // A null feature or an absent global registry lets the tool open without any check.
        if (!feature.HasValue || FeatureGuard.Registry is not { } registry)
        {
            return true;
        }
        var block = ResolveGateBlock(registry, feature.Value, session.Id);
        if (block is null)
        {
            return true;
        }
        // FirstOrDefault gives the default when no requirement lists this feature, and the dialog
        // receives that as is.
        var requirement = OracleFeatureRequirements.Default.Requirements
            .FirstOrDefault(r => r.Feature == feature.Value);
        var dialog = new CapabilityDialog(
            block,
            requirement,
            session.Info.UserId)
        {
            Owner = _owner,
        };
        // ShowDialog returns bool?, and closing the dialog yields false. RunAnyway counts only
        // after a true result.
        var ok = dialog.ShowDialog() == true && dialog.RunAnyway;
        // This applies whether or not the user chose to run, and it changes the global
        // FeatureGuard setting.
        if (dialog.HideMarksRequested)
        {
            // 이용자가 기능 표식을 끄도록 요청했어요.
            FeatureGuard.MarksEnabled = false;
        }
        return ok;
    }

    private void Show(Window win, bool modal)
    {
        // Owner is assigned on every path, including windows built by plain factories.
        win.Owner = _owner;
        if (modal)
        {
            win.ShowDialog();
        }
        else
        {
            win.Show();
        }
    }

    /// <summary>
    /// 도구 창 왼쪽 위에 얹는 접속 표시 배지예요 — 중립 색 점과 접속 이름을 보여줘요.
    /// </summary>
    private sealed class ConnectionBadgeAdorner : Adorner
    {
        private readonly VisualCollection _visuals;
        private readonly Border _chip;

        public ConnectionBadgeAdorner(UIElement adornedElement, string label) : base(adornedElement)
        {
            _visuals = new VisualCollection(this);
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)),
            };
            var text = new TextBlock
            {
                Text = label,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(dot);
            panel.Children.Add(text);
            var chip = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xD8, 0x3A, 0x3A, 0x3A)),
                CornerRadius = new CornerRadius(0, 0, 6, 0),
                Padding = new Thickness(10, 3, 12, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = L.F("ToolWin_Conn_Tooltip", "이 창은 '{0}' 접속에 연결돼 있어요.", label),
                Child = panel,
            };
            _chip = chip;
            _visuals.Add(_chip);
        }

        /// <summary>
        /// Overriding these two members puts the chip in the visual tree, so it renders and takes
        /// hit tests for its tooltip.
        /// </summary>
        protected override int VisualChildrenCount => _visuals.Count;

        protected override Visual GetVisualChild(int i) => _visuals[i];

        protected override Size MeasureOverride(Size constraint)
        {
            _chip.Measure(constraint);
            // Returning the adorned element's size makes the adorner span the whole element, while
            // the chip keeps its own desired size.
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The chip is pinned at the top-left corner. CornerRadius(0, 0, 6, 0) rounds only its
            // bottom-right corner to match.
            _chip.Arrange(new Rect(new Point(0, 0), _chip.DesiredSize));
            return finalSize;
        }
    }

    /// <summary>
    /// 루트 원소 위쪽 가운데에 다는 "이전 접속" 표식이에요.
    /// </summary>
    private sealed class StaleBadgeAdorner : Adorner
    {
        private readonly VisualCollection _visuals;
        private readonly Border _banner;

        public StaleBadgeAdorner(UIElement adornedElement) : base(adornedElement)
        {
            _visuals = new VisualCollection(this);
            var banner = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0xB0, 0x3A, 0x2E)),
                CornerRadius = new CornerRadius(0, 0, 6, 6),
                Padding = new Thickness(12, 4, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = L.T("ToolWin_Stale_Tooltip", "이 창은 이전 접속에 연결돼 있어요. 지금 접속을 보려면 창을 닫고 다시 여세요."),
                Child = new TextBlock { Text = L.T("ToolWin_Stale_Badge", "이전 접속"), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold },
            };
            _banner = banner;
            _visuals.Add(_banner);
        }

        protected override int VisualChildrenCount => _visuals.Count;

        protected override Visual GetVisualChild(int i) => _visuals[i];

        protected override Size MeasureOverride(Size constraint)
        {
            _banner.Measure(constraint);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var desired = _banner.DesiredSize;
            // The banner is centred horizontally and clamped at zero. A 400-wide element with a
            // 120-wide banner gives x = 140, and a banner wider than the element starts at 0.
            var x = Math.Max(0, (finalSize.Width - desired.Width) / 2);
            _banner.Arrange(new Rect(new Point(x, 0), desired));
            return finalSize;
        }
    }
}
