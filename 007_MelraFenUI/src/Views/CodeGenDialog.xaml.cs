using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

public partial class CodeGenDialog : Window
{
    private readonly CodeGenPanel _panel;

    public IOracleSession? Session { get; set; }

    public List<ColumnInfo>? Columns
    {
        // Forwards to the panel, which holds the state.
        get => _panel.Columns;
        set => _panel.Columns = value;
    }

    public CodeGenDialog()
    {
        InitializeComponent();

        // The panel reads Session lazily through this delegate, so Session can be assigned after
        // construction.
        _panel = new CodeGenPanel(() => Session);
        // Replaces the XAML content; the dialog's whole body is the panel.
        Content = _panel;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Helpers.WindowHelper.FitToScreen(this);
    }

    /// <summary>
    /// #9b4ad0b: Open from object tree — set target table and switch to TABLE mode.
    /// </summary>
    public void SetTargetTable(string? name, string? owner)
    {
        _panel.SetTargetTable(name, owner);
    }

    /// <summary>
    /// 20-Hotfix1 후속: SQL 워크벤치의 SELECT를 SQL_STATEMENT로 초기화해 다이얼로그를 연다.
    /// </summary>
    public void InitSqlMode(string sql)
    {
        _panel.InitSqlMode(sql);
    }
}
