/*
 * Builds a small modal window in code that records one or two key strokes as a chord and returns
 * it as a gesture string in Result. Keys arrive through the tunnelling PreviewKeyDown handler and
 * are normalised by KeyTokenMap. KeyGestureParser formats them for both the live preview and the
 * final result. Result stays null unless Enter confirms at least one stroke.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelraFen.Core.Input;
using MelraFen.Core.Services;
using MelraFen.UI.Input;

namespace MelraFen.UI.Views;

/// <summary>
/// 단축키 캡처 모달 — 누르는 키 조합을 KeyGesture 문자열로 받아온다.
/// Esc=취소, Enter=확정. 한/영 IME: KeyTokenMap이 물리키로 정규화한다.
/// </summary>
public sealed class KeyCaptureDialog : Window
{
    public string? Result { get; private set; }

    private readonly List<KeyStroke> _strokes = new();
    private readonly TextBlock _preview;

    public KeyCaptureDialog(Window owner)
    {
        Owner = owner;
        Title = MelraFen.UI.Themes.L.T("SC_CaptureTitle", "단축키 지정");
        Width = 360; Height = 170;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = ResBrush("BackgroundDark", Colors.Black);

        var panel = new StackPanel { Margin = new Thickness(18), VerticalAlignment = VerticalAlignment.Center };
        var prompt = new TextBlock
        {
            Text = MelraFen.UI.Themes.L.T("SC_CapturePrompt", "새 키를 누르세요…  (Enter 확정 · Esc 취소)"),
            Foreground = ResBrush("ForegroundBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        prompt.SetResourceReference(TextBlock.FontSizeProperty, "FsUi_M");
        _preview = new TextBlock
        {
            Text = "…",
            Foreground = ResBrush("AccentBrush", Colors.DeepSkyBlue),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _preview.SetResourceReference(TextBlock.FontSizeProperty, "FsUi_XL2");

        panel.Children.Add(prompt);
        panel.Children.Add(_preview);
        Content = panel;

        PreviewKeyDown += OnPreviewKeyDown;
    }

    // 텍스트박스/그리드에 포커스가 없어도 캡처되도록 PreviewKeyDown(터널링)으로 받는다.
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking every key as handled keeps Tab, Enter and Alt combinations from moving focus or
        // reaching other handlers. Alt combinations arrive as Key.System, so the real key is read
        // from SystemKey.
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (key == Key.Escape)
        {
            Result = null;
            // Setting DialogResult works only when the window was opened with ShowDialog.
            DialogResult = false;
            Close();
            return;
        }
        // Enter with no strokes recorded yet is not taken as confirmation. It falls through and is
        // stored as an ordinary stroke.
        if (key == Key.Enter && _strokes.Count > 0)
        {
            Result = Core.Input.KeyGestureParser.Format(new KeyChord(_strokes));
            DialogResult = true;
            Close();
            return;
        }

        if (KeyTokenMap.IsModifierKey(key))
            return; // 수식키 단독은 대기

        var ks = KeyTokenMap.FromWpf(key, Keyboard.Modifiers);
        // Example: Ctrl+K then Ctrl+C fill both slots. Pressing D next clears them and leaves D as
        // the new first stroke.
        if (_strokes.Count >= 2)
            _strokes.Clear();
        _strokes.Add(ks);

        _preview.Text = Core.Input.KeyGestureParser.Format(new KeyChord(_strokes)) +
                        (_strokes.Count == 1 ? "   " + MelraFen.UI.Themes.L.T("SC_CaptureChordNext", "(다음 키 또는 Enter)") : "");
    }

    private static Brush ResBrush(string key, Color fallback)
        => System.Windows.Application.Current?.TryFindResource(key) as Brush
           ?? new SolidColorBrush(fallback);
}
