/*
 * Attaches a Feature value to WPF MenuItems and decorates each one from the active session's
 * snapshot in the installed CapabilityRegistry. An item shows a checking icon while the probe is
 * incomplete, a blocked or dimmed header template and tooltip when its feature has a block, and
 * its own look otherwise. Setting Feature registers the item in a weak list. Install, registry
 * changes and MarksEnabled toggles all call RefreshAll, which moves onto the UI thread and
 * reapplies every live item. The first decoration saves the item's original header template, icon
 * and tooltip in private attached state, and Restore puts them back and clears that state.
 */
using MelraFen.Core.Capabilities;
using MelraFen.Core.Diagnostics;
using MelraFen.UI.Themes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelraFen.UI.Capabilities;

/// <summary>
/// 메뉴 항목에 권한 표시를 다는 부착 속성이에요. 도우미는 값을 만들지 않고 읽기만 해요.
/// 고를 수는 있게 둬서 Enter로 전용 창의 권한 안내가 열려요 — 막는 곳은 그 창이에요.
/// 레지스트리가 설치되지 않았으면 표시를 건너뛰고 컴파일 때 정한 표시 문구를 그대로 둬요.
/// </summary>
public static class FeatureGuard
{
    /// <summary>
    /// The default is None; each change calls OnFeatureChanged, which registers the item and
    /// decorates it immediately.
    /// </summary>
    public static readonly DependencyProperty FeatureProperty =
        DependencyProperty.RegisterAttached(
            "Feature", typeof(AppFeature), typeof(FeatureGuard),
            new PropertyMetadata(AppFeature.None, OnFeatureChanged));

    /// <summary>
    /// Private attached state that holds an item's original header template, icon and tooltip; null
    /// means the item is currently undecorated.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State", typeof(GuardState), typeof(FeatureGuard), new PropertyMetadata(null));

    // 권한 도우미를 켜고 끄는 운영 스위치예요. 끄면 도우미가 항목에서 손을 떼고,
    // 이미 그리던 자리는 RefreshAll 때 컴파일 때 정한 표시로 돌아와요.
    private static bool _marksEnabled = true;

    /// <summary>
    /// Weak references let closed menus be collected; RefreshAll prunes dead entries. The list is
    /// locked because both Register and RefreshAll touch it.
    /// </summary>
    private static readonly List<WeakReference<MenuItem>> Guarded = new();

    public static void SetFeature(DependencyObject element, AppFeature value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(FeatureProperty, value);
    }

    public static AppFeature GetFeature(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (AppFeature)element.GetValue(FeatureProperty);
    }

    /// <summary>
    /// 한 번만 부르는 설치예요. 활성 세션이 바뀔 때마다 등록된 모든 항목에
    /// 최신 저장소 사실을 돌려줘요.
    /// </summary>
    public static CapabilityRegistry? Registry { get; private set; }

    public static void Install(CapabilityRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // A second Install throws, so the registry is never swapped and OnRegistryChanged is never
        // subscribed twice.
        if (Registry is not null)
            throw new InvalidOperationException("FeatureGuard.Install 은 한 번만 부를 수 있어요.");

        Registry = registry;
        registry.Changed += OnRegistryChanged;
        // Items that set Feature before Install were only restored, because Apply found no
        // Registry; this pass decorates them.
        RefreshAll();
    }

    /// <summary>권한 표시를 켜거나 껐어요. 표시만 다르고 고르는 일은 언제나 열려 있어요.</summary>
    public static bool MarksEnabled
    {
        get => _marksEnabled;
        set
        {
            // Setting the same value returns early and skips a full refresh.
            if (_marksEnabled == value)
                return;
            _marksEnabled = value;
            RefreshAll();
        }
    }

    /// <summary>지금 저장소 사실로 등록된 모든 항목을 다시 그려요.</summary>
    public static void RefreshAll()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Changed can be raised on whatever thread calls the registry; off the UI thread the
        // refresh is re-queued at Background priority and this call returns.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RefreshAll));
            return;
        }

        lock (Guarded)
        {
            // Walking backward lets RemoveAt drop a dead entry without skipping the next one.
            for (var i = Guarded.Count - 1; i >= 0; i--)
            {
                if (Guarded[i].TryGetTarget(out var item))
                    Apply(item);
                else
                    Guarded.RemoveAt(i);
            }
        }
    }

    /// <summary>기능의 짧은 제목이에요. 모자란 권한 창의 숨은 기능 줄에도 써요.</summary>
    public static string TitleOf(AppFeature feature)
    {
        // Features without a key return their enum name; mapped ones go through L.T with the enum
        // name as the second argument.
        var key = feature switch
        {
            AppFeature.MonitorSession => "Menu_Tools_Monitor_Session",
            AppFeature.MonitorLock => "Menu_Tools_Monitor_Lock",
            AppFeature.MonitorTablespace => "Menu_Tools_Monitor_Tablespace",
            AppFeature.DbHeartbeat => "Menu_DbHeartbeat",
            AppFeature.SessionControl => "Menu_SessionControl",
            AppFeature.AwrViewer => "Menu_AwrViewer",
            AppFeature.PlanDiff => "Menu_PlanDiff",
            AppFeature.WaitRadar => "Menu_WaitRadar",
            AppFeature.TuneAdvisor => "Menu_TuneAdvisor",
            AppFeature.AlertStream => "Menu_AlertStream",
            AppFeature.BindSpy => "Menu_BindSpy",
            AppFeature.LineProfiler => "Menu_LineProfiler",
            AppFeature.EnvRadar => "Menu_EnvRadar",
            _ => null
        };
        return key is null ? feature.ToString() : L.T(key, feature.ToString());
    }

    private static void OnRegistryChanged(object? sender, Guid sessionId) => RefreshAll();

    private static void OnFeatureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only MenuItems are tracked; any other element carrying the property is ignored.
        if (d is not MenuItem item)
            return;
        Register(item);
        Apply(item);
    }

    private static void Register(MenuItem item)
    {
        lock (Guarded)
        {
            // A linear scan for the same instance, so setting Feature again on an item does not
            // add a duplicate entry.
            foreach (var weak in Guarded)
            {
                if (weak.TryGetTarget(out var existing) && ReferenceEquals(existing, item))
                    return;
            }

            Guarded.Add(new WeakReference<MenuItem>(item));
        }
    }

    private static void Apply(MenuItem item)
    {
        var feature = GetFeature(item);
        // Each unmet condition in this chain restores the originals: no feature, no registry,
        // marks off, no active session, or a view for another session.
        if (feature == AppFeature.None)
        {
            Restore(item);
            return;
        }

        var registry = Registry;
        if (registry is null || !_marksEnabled)
        {
            Restore(item);
            return;
        }

        var sessionId = registry.CurrentSessionId;
        if (sessionId is null)
        {
            Restore(item);
            return;
        }

        var view = registry.For(sessionId.Value);
        if (view.SessionId != sessionId.Value)
        {
            Restore(item);
            return;
        }

        // An incomplete view keeps the original header and swaps only the tooltip and icon to the
        // checking state.
        if (!view.IsComplete)
        {
            ShowChecking(item);
            return;
        }

        // An unblocked feature, or a block reported as null, leaves the item looking as compiled.
        if (!view.TryGetBlock(feature, out var block) || block is null)
        {
            // 막힘이 없는 기능은 꾸미지 않아요.
            Restore(item);
            return;
        }

        ShowBlocked(item, block.Kind);
    }

    private static void ShowChecking(MenuItem item)
    {
        var state = Capture(item);
        item.HeaderTemplate = state.HeaderTemplate;
        item.ToolTip = L.T("Cap_Tooltip_Checking", "권한 확인 중");
        SetIcon(item, state, blocked: false, checking: true);
    }

    private static void ShowBlocked(MenuItem item, DbFailureKind kind)
    {
        var state = Capture(item);
        // Only NotSupported gets the dimmed template and no icon mark; every other failure kind is
        // shown as missing privilege.
        var missing = kind != DbFailureKind.NotSupported;
        var templateKey = missing ? "CapBlockedHeaderTemplate" : "CapDimmedHeaderTemplate";
        // If the template resource is not found, the current header template stays in place.
        if (Application.Current?.TryFindResource(templateKey) is DataTemplate template)
            item.HeaderTemplate = template;

        item.ToolTip = missing
            ? L.T("Cap_Tooltip_Blocked", "권한 없음 — 클릭하면 필요한 권한을 보여줘요")
            : L.T("Cap_Unavailable_NotSupported", "이 데이터베이스에 없는 기능");

        SetIcon(item, state, blocked: missing, checking: false);
    }

    private static void Restore(MenuItem item)
    {
        // Nothing was captured, so the item was never decorated and is left alone.
        if (item.GetValue(StateProperty) is not GuardState state)
            return;

        item.HeaderTemplate = state.HeaderTemplate;
        item.Icon = state.Icon;
        item.ToolTip = state.ToolTip;
        // Clearing the state makes the next decoration capture fresh originals.
        item.ClearValue(StateProperty);
    }

    private static GuardState Capture(MenuItem item)
    {
        // Originals are captured once; capturing again while decorated would save the decorated
        // values as originals.
        if (item.GetValue(StateProperty) is GuardState existing)
            return existing;

        var state = new GuardState
        {
            HeaderTemplate = item.HeaderTemplate,
            Icon = item.Icon,
            ToolTip = item.ToolTip
        };
        item.SetValue(StateProperty, state);
        return state;
    }

    private static void SetIcon(MenuItem item, GuardState state, bool blocked, bool checking)
    {
        if (state.CapIcon is null)
        {
            if (Application.Current?.TryFindResource("CapStateIconTemplate") is not DataTemplate iconTemplate)
                return;
            // The icon is built once per item and reused; because it lives in the state, Restore's
            // ClearValue discards it too.
            state.CapIcon = iconTemplate.LoadContent() as FrameworkElement;
            if (state.CapIcon is null)
                return;
        }

        // Only the named parts are toggled; with both flags false, as for NotSupported, both parts
        // collapse.
        if (state.CapIcon.FindName("CapIconBlocked") is UIElement blockedIcon)
            blockedIcon.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
        if (state.CapIcon.FindName("CapIconChecking") is UIElement checkingIcon)
            checkingIcon.Visibility = checking ? Visibility.Visible : Visibility.Collapsed;
        item.Icon = state.CapIcon;
    }

    /// <summary>
    /// Originals are init-only; CapIcon is settable because SetIcon creates it lazily.
    /// </summary>
    private sealed class GuardState
    {
        public DataTemplate? HeaderTemplate { get; init; }
        public object? Icon { get; init; }
        public object? ToolTip { get; init; }
        public FrameworkElement? CapIcon { get; set; }
    }
}
