using System.Windows;

namespace MelraFen.UI.Views;

/// <summary>VarWatcher — 변수 감시 팝업 DLG (MODAL)</summary>
public partial class VarWatcherWindow : Window
{
    public VarWatcherWindow()
    {
        InitializeComponent();
        // The panel replaces whatever content the XAML set.
        Content = new VarWatcherPanel();
    }
}
