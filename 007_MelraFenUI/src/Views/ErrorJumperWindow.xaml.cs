/*
 * Lists compile errors filtered by optional owner and object name, and on selection loads that
 * object's source and places the caret at the error. Blank filter boxes become null before the
 * search call; a failed source load shows a placeholder.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;
using MelraFen.Core.Connection;

namespace MelraFen.UI.Views;

public partial class ErrorJumperWindow : Window
{
    private readonly IErrorJumperService _svc;
    private readonly IOracleSession      _session;

    public ErrorJumperWindow(IErrorJumperService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "조회 중...";
        try
        {
            var owner  = string.IsNullOrWhiteSpace(OwnerBox.Text)  ? null : OwnerBox.Text.Trim();
            var name   = string.IsNullOrWhiteSpace(ObjectBox.Text) ? null : ObjectBox.Text.Trim();
            var errors = await _svc.GetErrorsAsync(owner, name);
            ErrorGrid.ItemsSource = errors;
            StatusText.Text = $"{errors.Count}개 오류";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void ErrorGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ErrorGrid.SelectedItem is not CompileError err) return;
        SourceLabel.Text = $"{err.Owner}.{err.Name} ({err.ObjectType}) — {err.Line}번째 줄";
        try
        {
            var source = await _svc.GetObjectSourceAsync(err.Owner, err.Name, err.ObjectType, _session);
            SourceBox.Text = source;
            // Lines are split on '\n', so a line's length plus one gives the offset of the next
            // line's start; a trailing '\r' stays in the length and keeps the count right.
            var lines = source.Split('\n');
            if (err.Line > 0 && err.Line <= lines.Length)
            {
                int charOffset = lines.Take(err.Line - 1).Sum(l => l.Length + 1);
                SourceBox.CaretIndex = charOffset + Math.Min(err.Position, lines[err.Line - 1].Length);
                SourceBox.ScrollToLine(err.Line - 1);
            }
        }
        catch { SourceBox.Text = "(소스 로드 실패)"; }
    }
}
