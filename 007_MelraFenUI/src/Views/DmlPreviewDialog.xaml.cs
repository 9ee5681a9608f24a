/*
 * Shows a DML statement for the user to confirm before it runs, titling it by statement kind and
 * coloring DELETE orange-red; the caller reads Confirmed after the dialog closes.
 */
using System.Windows;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class DmlPreviewDialog : Window
{
    /// <summary>
    /// Stays false unless Execute is clicked, so closing the window any other way counts as a
    /// refusal.
    /// </summary>
    public bool Confirmed { get; private set; }

    public DmlPreviewDialog(DmlPreview preview)
    {
        InitializeComponent();
        KindLabel.Text = preview.Kind switch
        {
            DmlKind.Update => "UPDATE 실행 확인",
            DmlKind.Insert => "INSERT 실행 확인",
            DmlKind.Delete => "⚠ DELETE 실행 확인",
            _              => "DML 실행 확인"
        };
        if (preview.Kind == DmlKind.Delete)
            KindLabel.Foreground = System.Windows.Media.Brushes.OrangeRed;
        SqlBox.Text = preview.Sql;
    }

    private void Execute_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}
