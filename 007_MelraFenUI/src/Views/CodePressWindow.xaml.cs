/*
 * Window code-behind that sends the input box text to an injected code-press service and shows
 * either its compressed result with a length and ratio summary or its beautified text. A third
 * button copies the output to the clipboard.
 */
using System.Windows;
using Microsoft.Win32;
using MelraFen.Core.Services;
using ClosedXML.Excel;

namespace MelraFen.UI.Views;

/// <summary>소스 압축기 창 — PL/SQL 소스 압축 / 미화</summary>
public partial class CodePressWindow : Window
{
    private readonly ICodePressService _svc;

    public CodePressWindow(ICodePressService svc)
    {
        InitializeComponent();
        _svc = svc;
    }

    private void Compress_Click(object sender, RoutedEventArgs e)
    {
        var result = _svc.Compress(InputBox.Text);
        OutputBox.Text    = result.CompressedCode;
        // F1 prints the ratio from the service with one decimal place, for example 42.0%.
        RatioText.Text    = $"압축률: {result.CompressionRatio:F1}% ({result.OriginalLength} → {result.CompressedLength}자)";
        StatusText.Text   = "압축 완료";
    }

    private void Beautify_Click(object sender, RoutedEventArgs e)
    {
        OutputBox.Text  = _svc.Beautify(InputBox.Text);
        // Clears the ratio line so a summary from an earlier compression does not stay beside
        // beautified output.
        RatioText.Text  = "";
        StatusText.Text = "미화 완료";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
        => Clipboard.SetText(OutputBox.Text);
}
