/*
 * Turns a natural-language request into SQL and asks the injected service to review that SQL,
 * passing the same schema context to both calls. Generating fills the SQL and explanation boxes.
 * Reviewing reads the SQL box and overwrites the explanation box.
 */
using System;
using System.Windows;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>자연어 ↔ SQL 변환 창</summary>
public partial class NL2SqlWindow : Window
{
    private readonly INL2SqlService _svc;
    private readonly string         _schemaContext;

    /// <summary>
    /// An empty schemaContext is passed to every service call as it stands; the constructor only
    /// shows a status warning when the service reports it is not configured.
    /// </summary>
    public NL2SqlWindow(INL2SqlService svc, string schemaContext = "")
    {
        InitializeComponent();
        _svc           = svc;
        _schemaContext = schemaContext;

        if (!svc.IsConfigured)
            StatusText.Text = "⚠ LLM API 키 미설정 — 옵션에서 설정하세요";
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        var nl = NaturalLangBox.Text.Trim();
        if (string.IsNullOrEmpty(nl)) return;

        StatusText.Text = "SQL 생성 중...";
        GeneratedSqlBox.Text = "";
        ExplanationBox.Text  = "";
        // Disabling the whole window blocks a second click while the request runs, and the finally
        // block turns it back on even when the call throws.
        IsEnabled = false;
        try
        {
            var result = await _svc.GenerateSqlAsync(nl, _schemaContext);
            GeneratedSqlBox.Text = result.GeneratedSql;
            ExplanationBox.Text  = result.Explanation;
            StatusText.Text      = result.IsSuccess ? "SQL 생성 완료" : $"실패: {result.ErrorMessage}";
        }
        finally { IsEnabled = true; }
    }

    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        var sql = GeneratedSqlBox.Text.Trim();
        if (string.IsNullOrEmpty(sql)) { StatusText.Text = "리뷰할 SQL을 먼저 생성하세요."; return; }

        StatusText.Text = "SQL 리뷰 중...";
        IsEnabled = false;
        try
        {
            var review = await _svc.ReviewSqlAsync(sql, _schemaContext);
            ExplanationBox.Text = review;
            StatusText.Text     = "리뷰 완료";
        }
        finally { IsEnabled = true; }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(GeneratedSqlBox.Text))
            Clipboard.SetText(GeneratedSqlBox.Text);
    }
}
