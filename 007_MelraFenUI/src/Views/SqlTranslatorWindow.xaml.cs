/*
 * Hosts a new translator panel as the whole window content, passing the service through.
 */
using System.Windows;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

// 격리창 — SQL 번역 어시스턴트
public partial class SqlTranslatorWindow : Window
{
    public SqlTranslatorWindow(ISqlTranslatorService svc)
    {
        InitializeComponent();
        Content = new SqlTranslatorPanel(svc);
    }
}
