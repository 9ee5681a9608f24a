/*
 * Builds CREATE DDL text for a sequence, view or materialized view from the form on the selected
 * tab, shows it in a text box, and runs that box's text on the session. Building and running are
 * separate clicks, so Execute sends whatever text is in the box at that moment.
 */
using System;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.UI.Views;

/// <summary>시퀀스/뷰/머티라이즈드 뷰 DDL 생성 창</summary>
public partial class ObjectForgeWindow : Window
{
    private readonly IOracleSession _session;

    public ObjectForgeWindow(IOracleSession session)
    {
        InitializeComponent();
        _session = session;
    }

    private void GenerateDdl_Click(object sender, RoutedEventArgs e)
    {
        // The builders throw InvalidOperationException when the name or SQL is missing, and this
        // catch puts that message in the status text.
        try
        {
            DdlBox.Text = BuildDdl();
            StatusText.Text = "DDL 생성 완료";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"오류: {ex.Message}";
        }
    }

    private async void Execute_Click(object sender, RoutedEventArgs e)
    {
        var ddl = DdlBox.Text.Trim();
        if (string.IsNullOrEmpty(ddl)) { StatusText.Text = "먼저 DDL을 생성하세요."; return; }
        StatusText.Text = "실행 중...";
        try
        {
            var result = await _session.ExecuteAsync(ddl);
            StatusText.Text = result.IsSuccess ? "실행 완료" : $"오류: {result.ErrorMessage}";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    private string BuildDdl()
    {
        // The tab order must match this switch: 0 is sequence, 1 is view, 2 is materialized view,
        // and any other index gives an empty string.
        int tab = MainTab.SelectedIndex;
        return tab switch
        {
            0 => BuildSequenceDdl(),
            1 => BuildViewDdl(),
            2 => BuildMviewDdl(),
            _ => ""
        };
    }

    /// <summary>
    /// Example: owner HR, name ORDER_SEQ, start 1, the other boxes blank and cycle unchecked give
    /// CREATE SEQUENCE "HR"."ORDER_SEQ", then START WITH 1, NOMINVALUE, NOMAXVALUE and NOCYCLE on
    /// separate lines.
    /// </summary>
    private string BuildSequenceDdl()
    {
        var owner = SeqOwnerBox.Text.Trim();
        var name  = SeqNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("시퀀스 이름을 입력하세요.");

        var sb = new System.Text.StringBuilder();
        sb.Append("CREATE SEQUENCE ");
        // Names are double-quoted, so Oracle keeps their case exactly as typed; an empty owner
        // leaves the name unqualified.
        if (!string.IsNullOrEmpty(owner)) sb.Append($"\"{owner}\".");
        sb.AppendLine($"\"{name}\"");
        // Number boxes are copied verbatim. A blank start, increment or cache is left out so the
        // database default applies, while a blank min or max produces the explicit NOMINVALUE or
        // NOMAXVALUE clause.
        if (!string.IsNullOrWhiteSpace(SeqStartBox.Text)) sb.AppendLine($"  START WITH {SeqStartBox.Text.Trim()}");
        if (!string.IsNullOrWhiteSpace(SeqIncrBox.Text))  sb.AppendLine($"  INCREMENT BY {SeqIncrBox.Text.Trim()}");
        if (!string.IsNullOrWhiteSpace(SeqMinBox.Text))   sb.AppendLine($"  MINVALUE {SeqMinBox.Text.Trim()}");
        else                                               sb.AppendLine("  NOMINVALUE");
        if (!string.IsNullOrWhiteSpace(SeqMaxBox.Text))   sb.AppendLine($"  MAXVALUE {SeqMaxBox.Text.Trim()}");
        else                                               sb.AppendLine("  NOMAXVALUE");
        if (!string.IsNullOrWhiteSpace(SeqCacheBox.Text)) sb.AppendLine($"  CACHE {SeqCacheBox.Text.Trim()}");
        sb.Append(SeqCycleCheck.IsChecked == true ? "  CYCLE" : "  NOCYCLE");
        return sb.ToString();
    }

    private string BuildViewDdl()
    {
        var owner = ViewOwnerBox.Text.Trim();
        var name  = ViewNameBox.Text.Trim();
        var sql   = ViewSqlBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("뷰 이름을 입력하세요.");
        if (string.IsNullOrEmpty(sql))  throw new InvalidOperationException("SELECT SQL을 입력하세요.");

        var sb = new System.Text.StringBuilder();
        sb.Append("CREATE OR REPLACE VIEW ");
        if (!string.IsNullOrEmpty(owner)) sb.Append($"\"{owner}\".");
        sb.AppendLine($"\"{name}\" AS");
        sb.Append(sql);
        // The SELECT text is appended unchanged, and the read-only clause goes on its own line
        // after it.
        if (ViewReadOnlyCheck.IsChecked == true)
            sb.AppendLine().Append("WITH READ ONLY");
        return sb.ToString();
    }

    private string BuildMviewDdl()
    {
        var owner   = MvOwnerBox.Text.Trim();
        var name    = MvNameBox.Text.Trim();
        var sql     = MvSqlBox.Text.Trim();
        // Falls back to COMPLETE when nothing is selected or the selected item is not a
        // ComboBoxItem.
        var refresh = (MvRefreshModeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "COMPLETE";
        if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("머티리얼라이즈드뷰 이름을 입력하세요.");
        if (string.IsNullOrEmpty(sql))  throw new InvalidOperationException("SELECT SQL을 입력하세요.");

        var sb = new System.Text.StringBuilder();
        sb.Append("CREATE MATERIALIZED VIEW ");
        if (!string.IsNullOrEmpty(owner)) sb.Append($"\"{owner}\".");
        sb.AppendLine($"\"{name}\"");
        sb.AppendLine(MvBuildDeferredCheck.IsChecked == true ? "BUILD DEFERRED" : "BUILD IMMEDIATE");
        sb.Append($"REFRESH {refresh}");
        // ON COMMIT joins the REFRESH line, for example REFRESH COMPLETE ON COMMIT, which comes
        // before AS and the query.
        if (MvOnCommitCheck.IsChecked == true) sb.Append(" ON COMMIT");
        sb.AppendLine();
        sb.AppendLine("AS");
        sb.Append(sql);
        return sb.ToString();
    }
}
