/*
 * Lets the user turn SQL into a Korean explanation: the click handler trims the input, calls the
 * translation service, fills the explanation box and step list from the result, and reports
 * progress or errors in the status text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

// SQL 번역 어시스턴트 패널 (인라인 + 격리창 공용)
public partial class SqlTranslatorPanel : UserControl
{
    private readonly ISqlTranslatorService _svc;

    public SqlTranslatorPanel(ISqlTranslatorService svc)
    {
        InitializeComponent();
        _svc = svc;
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        var sql = SqlInputBox.Text.Trim();
        if (string.IsNullOrEmpty(sql)) { StatusText.Text = "SQL을 입력하세요."; return; }

        StatusText.Text    = "번역 중...";
        ExplanationBox.Text = "";
        StepsList.Items.Clear();
        // Disabling the whole control blocks repeat clicks while the call is pending, and the
        // finally block turns it back on whether the call succeeds or throws.
        IsEnabled = false;

        try
        {
            var result = await _svc.TranslateAsync(sql);
            ExplanationBox.Text = result.KoreanExplanation;
            StepsList.Items.Clear();
            foreach (var step in result.Steps)
                StepsList.Items.Add(step);
            StatusText.Text = "번역 완료";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"오류: {ex.Message}";
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
