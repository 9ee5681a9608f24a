using System;

namespace MelraFen.UI.Tutorial;

// 소프트 튜토리얼(코칭 마크) ON/OFF 상태 - 기본 OFF (강제 첫 실행 튜토리얼 금지)
public sealed class TutorialState
{
    public static TutorialState Instance { get; } = new();
    private TutorialState() { }
    /// <summary>
    /// Starts false and changes only through Toggle.
    /// </summary>
    public bool IsEnabled { get; private set; }
    /// <summary>
    /// OnChanged fires on every toggle, passing the singleton as sender.
    /// </summary>
    public void Toggle() { IsEnabled = !IsEnabled; OnChanged?.Invoke(this, EventArgs.Empty); }
    public event EventHandler? OnChanged;
}
