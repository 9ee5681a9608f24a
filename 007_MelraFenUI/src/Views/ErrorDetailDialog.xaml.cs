/*
 * Shows an error's caption, friendly text, suggestion and detail, with a collapsible detail
 * section and buttons to copy the text and open the log folder. The constructor fills in and
 * reveals the optional parts and wires the events; on Loaded the window gets a font-scaled width
 * and a height fitted to the measured content. The expander and the toggle button drive each
 * other, and each change after load re-measures the height and clamps the window into the work
 * area.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;
using Serilog;

namespace MelraFen.UI.Views;

public partial class ErrorDetailDialog : Window
{
    /// <summary>
    /// Heights used when measurement yields NaN, infinity or a non-positive value, chosen by
    /// whether the detail section is expanded.
    /// </summary>
    private const double CollapsedFallbackHeight = 320.0;
    private const double ExpandedFallbackHeight = 660.0;

    private DispatcherTimer? _copiedTimer;
    private string _copyLabel = string.Empty;
    private readonly int _totalLines;

    public ErrorDetailDialog(
        string        captionText,
        AlertSeverity severity,
        string        codeChip,
        string        friendlyText,
        string        suggestionText,
        int           totalLines,
        int           totalChars,
        bool          truncated,
        string        detailScreenText,
        string        logFolderPath,
        bool          hasDictionaryEntry,
        string?       detailProseText   = null,
        string?       detailMachineText = null)
    {
        InitializeComponent();
        // Clamped to at least 1 so the toggle labels never show zero or a negative line count.
        _totalLines = Math.Max(totalLines, 1);
        Title = captionText;
        CaptionText.Text = captionText;
        FullMessageHeaderText.Text = L.T("Err_Detail_FullMessage", "전체 메시지");

        if (!string.IsNullOrEmpty(codeChip))
        {
            CodeChipText.Text = codeChip;
            CodeChipText.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrEmpty(friendlyText))
        {
            FriendlyText.Text = friendlyText;
            FriendlyText.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrEmpty(suggestionText))
        {
            SuggestionText.Text = "💡 " + suggestionText;
            SuggestionText.Visibility = Visibility.Visible;
        }
        if (truncated)
        {
            // The first line is already shown, so 12 total lines reports 11 more; Math.Max keeps
            // the count from going negative. A dictionary entry hides this note even when the text
            // was truncated.
            MoreLinesText.Text = L.F("Err_Short_MoreLines", "이 오류에는 {0}줄이 더 있어요 (전체 {1}자)", Math.Max(0, totalLines - 1), totalChars);
            MoreLinesText.Visibility = Visibility.Visible;
        }
        if (hasDictionaryEntry)
            MoreLinesText.Visibility = Visibility.Collapsed;

        if (!string.IsNullOrEmpty(detailProseText))
        {
            ProseBox.Text          = detailProseText;
            ProseBox.Visibility    = Visibility.Visible;
        }

        // When machine text is present it replaces the screen text in the box and hides the
        // full-message header, but Copy still copies detailScreenText.
        DetailBox.Text = string.IsNullOrEmpty(detailMachineText)
            ? detailScreenText
            : detailMachineText;

        if (!string.IsNullOrEmpty(detailMachineText))
            FullMessageHeaderText.Visibility = Visibility.Collapsed;

        _copyLabel = L.T("Err_Detail_CopyAll", "오류 내용 복사");
        CopyButton.Content = _copyLabel;

        DetailToggleButton.Content = ShowLabel();

        if (!string.IsNullOrEmpty(logFolderPath))
        {
            LogFolderButton.Content = L.T("Err_Detail_OpenLogFolder", "폴더 열기");
            LogFolderButton.Visibility = Visibility.Visible;
            LogFolderButton.Click += (_, _) => OpenLogFolder(logFolderPath);
        }

        // Sizing waits for load, when actual sizes can be measured; a non-default severity focuses
        // the detail toggle, otherwise Close gets focus.
        Loaded += (_, _) =>
        {
            ApplyFontScaledWidth();
            SizeToMeasuredContent();
            WindowHelper.FitToScreen(this);
            (severity != default(AlertSeverity) ? (UIElement)DetailToggleButton : CloseButton).Focus();
        };

        DetailExpander.Expanded += (_, _) =>
        {
            DetailToggleButton.IsChecked = true;
            DetailToggleButton.Content   = HideLabel();
            ResizeForCurrentState();
        };
        DetailExpander.Collapsed += (_, _) =>
        {
            DetailToggleButton.IsChecked = false;
            DetailToggleButton.Content   = ShowLabel();
            ResizeForCurrentState();
        };

        DetailToggleButton.Checked   += (_, _) => DetailExpander.IsExpanded = true;
        DetailToggleButton.Unchecked += (_, _) => DetailExpander.IsExpanded = false;

        CopyButton.Click += (_, _) => Copy(detailScreenText);

        // With no dictionary entry the details start open. The Expanded handler then runs before
        // load, so ResizeForCurrentState returns early and the Loaded handler does the sizing.
        if (!hasDictionaryEntry)
            DetailExpander.IsExpanded = true;
    }

    private string ShowLabel() => L.F("Err_Detail_Show", "상세내역 보기 ({0}줄)", _totalLines);
    private string HideLabel() => L.F("Err_Detail_Hide", "상세내역 숨기기 ({0}줄)", _totalLines);

    private void ResizeForCurrentState()
    {
        if (!IsLoaded) return;
        // Deferred to Loaded priority so the newly expanded or collapsed content is laid out
        // before it is measured.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            UpdateLayout();
            SizeToMeasuredContent();
            ClampIntoWorkArea();
        });
    }

    private void ApplyFontScaledWidth()
    {
        var baseSize = TryFindResource("FsUi_Base") as double? ?? DefaultFontScale.UiBase;
        if (double.IsNaN(baseSize) || double.IsInfinity(baseSize) || baseSize <= 0)
            baseSize = DefaultFontScale.UiBase;
        // Width scales with the base font: a resource 1.25 times the default gives 700, which is
        // then held between MinWidth and 90% of the work area width.
        double scaled = 560.0 * (baseSize / DefaultFontScale.UiBase);
        Width = Math.Min(Math.Max(MinWidth, scaled), SystemParameters.WorkArea.Width * 0.9);
        ProseBox.MaxHeight = 240.0 * (baseSize / DefaultFontScale.UiBase);
    }

    private void SizeToMeasuredContent(double extra = 0)
    {
        if (Content is not FrameworkElement content) return;
        // Measures at the current width less 16 (at least 100) with unbounded height, so
        // DesiredSize is the full content height; chrome is the height outside the content.
        content.Measure(new Size(Math.Max(Width - 16, 100), double.PositiveInfinity));
        double chrome  = ActualHeight - content.ActualHeight;
        double desired = content.DesiredSize.Height + chrome + extra;
        if (double.IsNaN(desired) || double.IsInfinity(desired) || desired <= 0)
            desired = DetailExpander.IsExpanded ? ExpandedFallbackHeight : CollapsedFallbackHeight;
        // Capped at 90% of the work area height, so a desired 900 on an 800-high work area becomes
        // 720.
        Height = Math.Min(desired, SystemParameters.WorkArea.Height * 0.9);
    }

    private void ClampIntoWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        // NaN means the window has no explicit position yet, so there is nothing to clamp.
        if (double.IsNaN(Top) || double.IsNaN(Left)) return;
        // With a work area bottom of 1040, Top 800 and Height 400, Top moves to 640; Math.Max
        // keeps a window taller than the work area at its top edge.
        if (Top  + Height > wa.Bottom) Top  = Math.Max(wa.Top,  wa.Bottom - Height);
        if (Top  < wa.Top)             Top  = wa.Top;
        if (Left + Width  > wa.Right)  Left = Math.Max(wa.Left, wa.Right  - Width);
        if (Left < wa.Left)            Left = wa.Left;
    }

    private void Copy(string text)
    {
        try { Clipboard.SetText(text); ShowCopied(); }
        catch (Exception ex) { Log.Warning(ex, "오류 상세 복사에 실패했어요"); }
    }

    private void ShowCopied()
    {
        CopyButton.Content = L.T("Cap_Grant_Copied", "복사했습니다");
        // Stopping the old timer first lets repeated copies restart the two-second countdown
        // instead of stacking label restores.
        _copiedTimer?.Stop();
        _copiedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer?.Stop();
            _copiedTimer = null;
            CopyButton.Content = _copyLabel;
        };
        _copiedTimer.Start();
    }

    private static void OpenLogFolder(string logFilePath)
    {
        // Opens the directory part of the path through the shell; if there is none, the path
        // itself is used.
        var folder = Path.GetDirectoryName(logFilePath) ?? logFilePath;
        try { Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true }); }
        catch (Exception ex) { Log.Warning(ex, "로그 폴더를 열지 못했어요: {Path}", folder); }
    }
}
