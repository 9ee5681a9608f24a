using System.Windows;

namespace MelraFen.UI.Views;

public partial class OutputStreamWindow : Window
{
    public OutputStreamWindow()
    {
        InitializeComponent();
        // The panel is created without Initialize, so Enable and Disable return at once until a
        // service and session are supplied.
        var panel = new OutputStreamPanel();
        Content = panel;
        // Polling stops with the window, so it does not keep reading a session nobody watches.
        Closed += (_, _) => panel.Shutdown();
    }
}
