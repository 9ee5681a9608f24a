using System.Windows;
using System.Windows.Controls;

namespace MelraFen.UI.Helpers;

/// <summary>단일 문자열 입력용 간단 InputBox (중첩 DoEvents 없이 구현)</summary>
public static class InputDialog
{
    /// <summary>
    /// Returns the typed text only when OK closed the dialog; Cancel, Escape or closing the window
    /// gives null. The text may still be empty or whitespace.
    /// </summary>
    public static string? Show(Window owner, string prompt, string title, string initialText = "")
    {
        // Brush lookups use FindResource on the owner, which throws if a key is missing from its
        // resources.
        var dlg = new Window
        {
            Title = title,
            Width = 360,
            Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = (System.Windows.Media.Brush)owner.FindResource("BackgroundDark")
        };

        var tb = new TextBox
        {
            Margin = new Thickness(12, 8, 12, 4),
            Padding = new Thickness(4, 3, 4, 3),
            Background = (System.Windows.Media.Brush)owner.FindResource("BackgroundMid"),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("ForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)owner.FindResource("BorderBrush"),
            MaxLength = 200,
            Text = initialText
        };

        var okBtn = new Button
        {
            Content = Themes.L.T("Common_Ok", "확인"),
            Width = 72,
            Height = 26,
            IsDefault = true,
            Margin = new Thickness(0, 0, 8, 0),
            Background = (System.Windows.Media.Brush)owner.FindResource("AccentBrush"),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0)
        };
        // Setting DialogResult closes a window shown with ShowDialog, so no explicit Close is
        // needed; IsCancel handles the other path.
        okBtn.Click += (_, _) => { dlg.DialogResult = true; };

        var cancelBtn = new Button
        {
            Content = Themes.L.T("Common_Cancel", "취소"),
            Width = 72,
            Height = 26,
            IsCancel = true,
            Background = (System.Windows.Media.Brush)owner.FindResource("BackgroundMid"),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("ForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)owner.FindResource("BorderBrush")
        };

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 4, 12, 8)
        };
        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);

        var promptLabel = new TextBlock
        {
            Text = prompt,
            Margin = new Thickness(12, 10, 12, 2),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("ForegroundBrush")
        };

        var panel = new StackPanel();
        panel.Children.Add(promptLabel);
        panel.Children.Add(tb);
        panel.Children.Add(btnPanel);

        dlg.Content = panel;
        // Focus is set after Loaded because the text box cannot take focus before the window is
        // shown.
        dlg.Loaded += (_, _) => tb.Focus();

        bool? ok = dlg.ShowDialog();
        return ok == true ? tb.Text : null;
    }
}
