using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelraFen.UI.Helpers;

/// <summary>
/// 두 갈래 확인 창 — 버튼 글자를 호출부가 정한다 (예: 「되돌리기」/「취소」).
/// MessageBox 의 예/아니요보다 무엇을 하는 버튼인지 바로 읽히게 하려는 용도.
/// </summary>
public static class ChoiceDialog
{
    /// <summary>
    /// True only when the confirm button closed the dialog; the cancel button, Escape or closing
    /// the window gives false. The cancel button is the default focus, so Enter alone never
    /// confirms.
    /// </summary>
    public static bool Confirm(Window owner, string title, string message, string confirmText, string cancelText)
    {
        // Theme brushes are looked up from the owner; a missing key leaves the WPF default.
        Brush? Res(string key) => owner.TryFindResource(key) as Brush;

        var dlg = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };
        if (Res("BackgroundDark") is { } bg) dlg.Background = bg;

        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 14, 14, 10),
        };
        if (Res("ForegroundBrush") is { } fg) text.Foreground = fg;

        var confirmBtn = new Button
        {
            Content = confirmText,
            MinWidth = 80,
            Height = 26,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
        };
        if (Res("AccentBrush") is { } accent) confirmBtn.Background = accent;
        // Setting DialogResult closes a window shown with ShowDialog.
        confirmBtn.Click += (_, _) => { dlg.DialogResult = true; };

        var cancelBtn = new Button
        {
            Content = cancelText,
            MinWidth = 80,
            Height = 26,
            Padding = new Thickness(10, 0, 10, 0),
            IsCancel = true,
            IsDefault = true,
        };
        if (Res("BackgroundMid") is { } mid) cancelBtn.Background = mid;
        if (Res("ForegroundBrush") is { } fg2) cancelBtn.Foreground = fg2;
        if (Res("BorderBrush") is { } border) cancelBtn.BorderBrush = border;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(14, 4, 14, 12),
        };
        buttons.Children.Add(confirmBtn);
        buttons.Children.Add(cancelBtn);

        var panel = new StackPanel();
        panel.Children.Add(text);
        panel.Children.Add(buttons);
        dlg.Content = panel;
        dlg.Loaded += (_, _) => cancelBtn.Focus();

        return dlg.ShowDialog() == true;
    }
}
