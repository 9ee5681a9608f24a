using System.Windows;

namespace MelraFen.UI.Views;

public partial class OutputStreamWindow : Window
{
    public OutputStreamWindow()
    {
        InitializeComponent();
        // The panel is created without Initialize, so Enable and Disable return at once until a
        // service and session are supplied.
        Content = new OutputStreamPanel();
    }
}
