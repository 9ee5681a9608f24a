/*
 * Turns canvas ERD JSON into CREATE TABLE DDL for a given owner schema through the injected
 * service, and lets the user copy the result. Parse_Click checks both inputs, clears old output
 * and awaits the service. It then joins the statements with blank lines and reports table and
 * statement counts, turning any exception into a status message.
 */
using System;
using MelraFen.Core.Services;
using System.Windows;

namespace MelraFen.UI.Views
{
    /// <summary>
    /// 캔버스(멀티 테이블/관계) ERD JSON → CREATE TABLE DDL 변환기 (파서 → 퍼시스터 루프)
    /// </summary>
    public partial class CanvasToDDLWindow : Window
    {
        private readonly ICanvasToDDLService _svc;

        public CanvasToDDLWindow(ICanvasToDDLService svc)
        {
            InitializeComponent();
            _svc = svc;
        }

        private async void Parse_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed and upper-cased, so " hr " becomes "HR". Whitespace-only input is rejected.
            var owner = OwnerBox.Text.Trim().ToUpper();
            if (string.IsNullOrEmpty(owner)) { StatusText.Text = "Owner(스키마)를 입력하세요."; return; }

            var json = ErdJsonBox.Text.Trim();
            if (string.IsNullOrEmpty(json)) { StatusText.Text = "ERD JSON을 입력하세요."; return; }

            StatusText.Text = "파싱 중...";
            // Cleared before the await, so a failure leaves the box empty rather than showing
            // stale DDL.
            DdlBox.Text = "";
            try
            {
                var result = await _svc.ParseAndGenerateAsync(owner, json);
                DdlBox.Text = string.Join("\n\n", result.CreateStatements);
                StatusText.Text = $"DDL 생성 완료 — 테이블 {result.Tables.Count}개, 구문 {result.CreateStatements.Count}개";
            }
            catch (Exception ex)
            {
                // This is an async void handler, so without this catch the exception would reach
                // the dispatcher.
                StatusText.Text = "오류: " + ex.Message;
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copying is refused while the output box is empty.
            if (string.IsNullOrEmpty(DdlBox.Text)) { StatusText.Text = "복사할 DDL이 없습니다."; return; }
            Clipboard.SetText(DdlBox.Text);
            StatusText.Text = "클립보드에 복사되었습니다.";
        }
    }
}
