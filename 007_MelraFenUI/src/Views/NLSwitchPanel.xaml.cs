/*
 * Reads the session's NLS date format, date language, numeric characters and current schema into
 * four text boxes, and writes the edited values back through the service on the same session. When
 * either action fails, the error is shown in the status text and is not rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>NLS 스위치 패널</summary>
public partial class NLSwitchPanel : UserControl
{
    private readonly INLSwitchService _svc;
    private readonly IOracleSession   _session;

    public NLSwitchPanel(INLSwitchService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "조회 중...";
        try
        {
            var nls = await _svc.GetCurrentAsync(_session);
            DateFormatBox.Text    = nls.DateFormat;
            DateLanguageBox.Text  = nls.DateLanguage;
            NumericCharsBox.Text  = nls.NumericCharacters;
            CurrentSchemaBox.Text = nls.CurrentSchema;
            StatusText.Text = "현재값 조회 완료";
        }
        catch (Exception ex) { StatusText.Text = $"조회 실패: {ex.Message}"; }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "적용 중...";
        try
        {
            var nls = new NlsSettings(
                DateFormatBox.Text, DateLanguageBox.Text,
                NumericCharsBox.Text, CurrentSchemaBox.Text);

            // The NLS values are set before the schema, so if this call throws, the schema switch
            // is skipped; a blank schema box leaves the schema unchanged.
            await _svc.SetNlsAsync(nls, _session);

            if (!string.IsNullOrWhiteSpace(nls.CurrentSchema))
                await _svc.SetSchemaAsync(nls.CurrentSchema, _session);

            StatusText.Text = "적용 완료";
        }
        catch (Exception ex) { StatusText.Text = $"적용 실패: {ex.Message}"; }
    }
}
