using System;
using System.Windows;
using MelraFen.Core.Capabilities;
using MelraFen.Core.Connection;

namespace MelraFen.UI.Controllers;

/// <summary>
/// 카탈로그의 도구 한 개를 나타내는 불변 서술자예요.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>세션 필요 → 런처의 세션 경로(선택된 세션 확인 후 기능 확인)로 열어요.</item>
/// <item>독립(세션 불필요) → 세션 해석을 건드리지 않는 플레인 경로로 열어요.</item>
/// </list>
/// <para>
/// 정적 팩토리로만 만들고, Id 와 제목 키의 유효성을 만들 때 확인해요.
/// </para>
/// </remarks>
public sealed class ToolDescriptor
{
    private readonly Func<IOracleSession, Window>? _sessionFactory;
    private readonly Func<Window>? _plainFactory;

    /// <summary>
    /// Only the factories build instances. Each sets exactly one of the two delegates, matching
    /// RequiresSession, and Open relies on that pairing.
    /// </summary>
    private ToolDescriptor(
        string id,
        string titleKey,
        bool requiresSession,
        bool modal,
        AppFeature? feature,
        Func<IOracleSession, Window>? sessionFactory,
        Func<Window>? plainFactory)
    {
        Id = id;
        TitleKey = titleKey;
        RequiresSession = requiresSession;
        Modal = modal;
        Feature = feature;
        _sessionFactory = sessionFactory;
        _plainFactory = plainFactory;
    }

    /// <summary>카탈로그에 등록되는 식별자예요.</summary>
    public string Id { get; }

    /// <summary>도구 표시 제목 리소스 키예요.</summary>
    public string TitleKey { get; }

    /// <summary>이 도구가 열려면 선택된 Oracle 세션이 필요한지예요.</summary>
    public bool RequiresSession { get; }

    /// <summary>true 면 모달(<c>ShowDialog</c>)로 열어요.</summary>
    public bool Modal { get; }

    /// <summary>여는 데 필요한 기능이에요(없으면 기능 확인을 건너뛰어요).</summary>
    public AppFeature? Feature { get; }

    /// <summary>
    /// 세션이 필요한 도구 서술자를 만들어요. <paramref name="factory"/>는 열 때 선택된 세션을
    /// 받아 창을 돌려줘요.
    /// </summary>
    public static ToolDescriptor SessionTool(
        string id, string titleKey, Func<IOracleSession, Window> factory, AppFeature? feature = null, bool modal = false)
    {
        ValidateKeys(id, titleKey);
        ArgumentNullException.ThrowIfNull(factory);
        return new ToolDescriptor(id, titleKey, requiresSession: true, modal, feature, factory, null);
    }

    /// <summary>
    /// 독립(세션 불필요) 도구 서술자를 만들어요 — 세션 해석·기능 확인을 건드리지 않는 플레인
    /// 팩토리예요.
    /// </summary>
    public static ToolDescriptor PlainTool(
        string id, string titleKey, Func<Window> factory, bool modal = false)
    {
        ValidateKeys(id, titleKey);
        ArgumentNullException.ThrowIfNull(factory);
        // Feature is forced to null, so a plain tool never meets the capability check.
        return new ToolDescriptor(id, titleKey, requiresSession: false, modal, feature: null, null, factory);
    }

    /// <summary>
    /// 런처의 알맞은 열기 경로로 이 도구를 열고, 생성된 창을 돌려줘요(세션이 없거나 취소면 null).
    /// </summary>
    internal Window Open(ToolWindowLauncher launcher)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        if (RequiresSession)
        {
            // No message or caption is passed, so the launcher's default connect prompt is shown.
            // This path yields null when there is no session or the user declines a blocked
            // feature.
            return launcher.Open(_sessionFactory!, Modal, feature: Feature)!;
        }
        // The plain launcher overload returns nothing, so the window is captured through the
        // closure. For a modal tool the factory runs before ShowDialog blocks, and the window is
        // returned only after the dialog closes.
        Window? opened = null;
        launcher.Open(() =>
        {
            var window = _plainFactory!();
            opened = window;
            return window;
        }, Modal);
        return opened!;
    }

    private static void ValidateKeys(string id, string titleKey)
    {
        // Whitespace-only values count as empty, so "  " is rejected as well.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("도구 Id 는 비어 있을 수 없어요.", nameof(id));
        }
        if (string.IsNullOrWhiteSpace(titleKey))
        {
            throw new ArgumentException("도구 제목 키(TitleKey)는 비어 있을 수 없어요.", nameof(titleKey));
        }
    }
}
