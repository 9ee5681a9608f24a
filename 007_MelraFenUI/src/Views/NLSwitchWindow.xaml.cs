/*
 * Shows the NLS switch panel in a window, replacing any XAML content with the panel.
 */
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>NLS 스위치 창</summary>
public partial class NLSwitchWindow : Window
{
    public NLSwitchWindow(INLSwitchService svc, IOracleSession session)
    {
        InitializeComponent();
        Content = new NLSwitchPanel(svc, session);
    }
}
