/*
 * Copies rows from one owner and table to another over the given Oracle session through a
 * three-step wizard. Steps 1 and 2 only check that the source and target owner and table boxes are
 * not blank. The copy itself starts from the Start button on step 3. Each run creates its own
 * CancellationTokenSource in _cts, which Cancel reads and the finally block disposes and clears.
 */
using System;
using System.Threading;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
namespace MelraFen.UI.Views;

public partial class DataBridgeWizard : Window
{
    private readonly IDataBridgeService _svc;
    private readonly IOracleSession     _session;
    private int _step = 1;
    /// <summary>
    /// Non-null only while a copy is running, so Cancel_Click does nothing at other times.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DataBridgeWizard(IDataBridgeService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 1)
        {
            if (string.IsNullOrWhiteSpace(SourceOwnerBox.Text)) { StatusText.Text = "원본 소유자를 입력하세요."; return; }
            if (string.IsNullOrWhiteSpace(SourceTableBox.Text)) { StatusText.Text = "원본 테이블명을 입력하세요."; return; }
            SetStep(2);
        }
        else if (_step == 2)
        {
            if (string.IsNullOrWhiteSpace(TargetOwnerBox.Text)) { StatusText.Text = "대상 소유자를 입력하세요."; return; }
            if (string.IsNullOrWhiteSpace(TargetTableBox.Text)) { StatusText.Text = "대상 테이블명을 입력하세요."; return; }
            SetStep(3);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => SetStep(_step - 1);

    private void SetStep(int step)
    {
        _step = step;
        Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        StepHeader.Text = step switch
        {
            1 => "1단계: 원본 테이블 설정",
            2 => "2단계: 대상 테이블 설정",
            _ => "3단계: 복사 실행"
        };
        BtnBack.IsEnabled = step > 1;
        BtnNext.IsEnabled = step < 3;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation before any state changes; any answer but Yes returns with the
        // buttons and the previous result untouched.
        if (TruncateCheck.IsChecked == true)
        {
            var ans = MessageBox.Show(this,
                MelraFen.UI.Themes.L.F("Win_DataBridge_TruncateWarn_Message",
                    "⚠ TRUNCATE 옵션이 켜져 있습니다.\n\n" +
                    "계속하면 대상 테이블 '{0}'의 기존 데이터를 모두 지웁니다. 이 작업은 되돌릴 수 없습니다.\n\n" +
                    "계속하시겠습니까?", TargetTableBox.Text.Trim()),
                MelraFen.UI.Themes.L.T("Win_DataBridge_TruncateWarn_Title", "TRUNCATE 경고"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ans != MessageBoxResult.Yes) return;
        }

        _cts = new CancellationTokenSource();
        BtnStart.IsEnabled = false;
        BtnCancel.IsEnabled = true;
        ResultText.Text = "";
        CopyProgress.Value = 0;
        StatusText.Text = "복사 중...";

        int batch = 1000;
        // Falls back to 1000 when the box is not a number or is zero or negative, e.g. "abc" or
        // "-5".
        if (!int.TryParse(BatchSizeBox.Text, out batch) || batch <= 0) batch = 1000;

        var options = new BridgeOptions(
            TruncateCheck.IsChecked == true,
            batch,
            string.IsNullOrWhiteSpace(WhereClauseBox.Text) ? null : WhereClauseBox.Text.Trim());

        var progress = new Progress<(long rows, string message)>(p =>
            Dispatcher.Invoke(() =>
            {
                ProgressText.Text = p.message;
                // The bar value is rows modulo 10,000: after 23,500 rows it is 3,500, so it wraps
                // every ten thousand rows.
                CopyProgress.Value = p.rows % 10_000;
            }));

        try
        {
            var result = await _svc.CopyTableAsync(
                SourceOwnerBox.Text.Trim(), SourceTableBox.Text.Trim(),
                TargetOwnerBox.Text.Trim(), TargetTableBox.Text.Trim(),
                _session, options, progress, _cts.Token);

            // The service can report a failure through result.Error without throwing; thrown
            // exceptions go to the catches below, with cancellation checked first.
            if (result.Error is null)
            {
                ResultText.Text = $"복사 완료: {result.RowsCopied}행  (소요시간: {result.Elapsed.TotalSeconds:F1}초)";
                StatusText.Text = "완료";
            }
            else
            {
                ResultText.Text = "오류: " + result.Error;
                StatusText.Text = "실패";
            }
        }
        catch (OperationCanceledException)
        {
            ResultText.Text = "사용자가 취소했습니다.";
            StatusText.Text = "취소됨";
        }
        catch (Exception ex)
        {
            ResultText.Text = "오류: " + ex.Message;
            StatusText.Text = "실패";
        }
        finally
        {
            // Runs on every outcome, so Start is usable again and the token source is released
            // once the copy ends.
            BtnStart.IsEnabled  = true;
            BtnCancel.IsEnabled = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
