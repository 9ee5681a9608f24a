/*
 * Window that looks up captured bind variable values for Oracle SQL, either by SQL_ID or by
 * searching SQL text, and shows the results in one shared grid. Both searches trim their input,
 * reject empty input with a status message, and report errors in StatusText. The window shows the
 * "bind-spy" tutorial on load and again whenever the shared tutorial state changes.
 */
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Tutorial;

namespace MelraFen.UI.Views;

public partial class BindSpyWindow : Window
{
    private readonly IBindSpyService _svc;
    private readonly IOracleSession _session;

    public BindSpyWindow(IBindSpyService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
        Loaded += Window_Loaded;
        // Detaching on close keeps the tutorial state singleton from holding and calling into a
        // closed window.
        Closed += (_, _) => TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
    }

    private void TutorialState_OnChanged(object? sender, System.EventArgs e) =>
        TutorialController.Instance.Show(this, "bind-spy");

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        TutorialController.Instance.Show(this, "bind-spy");
        // Removing the handler before adding it means repeated Loaded events leave only one
        // subscription.
        TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        TutorialState.Instance.OnChanged += TutorialState_OnChanged;
    }

    private async void SearchById_Click(object sender, RoutedEventArgs e)
    {
        var sqlId = SqlIdBox.Text.Trim();
        if (string.IsNullOrEmpty(sqlId)) { StatusText.Text = "SQL_ID를 입력하세요."; return; }
        StatusText.Text = "조회 중...";
        try
        {
            var binds = await _svc.GetBindCapturesAsync(sqlId, _session);
            BindGrid.ItemsSource = binds;
            StatusText.Text = $"{binds.Count}개 바인드 캡처";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void SearchByText_Click(object sender, RoutedEventArgs e)
    {
        var text = SqlTextBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) { StatusText.Text = "SQL 텍스트를 입력하세요."; return; }
        StatusText.Text = "검색 중...";
        try
        {
            var binds = await _svc.SearchBySqlTextAsync(text, _session);
            BindGrid.ItemsSource = binds;
            StatusText.Text = $"{binds.Count}개 바인드 캡처";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
