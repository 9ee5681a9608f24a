using System.IO;
using System.Text;
using System.Windows;
using MelraFen.Abstractions;
using MelraFen.Abstractions.Diagnostics;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Diagnostics.Oracle;
using MelraFen.UI.Themes;
using MelraFen.UI.Views;

namespace MelraFen.UI.Helpers;

/// <summary>
/// 오류 알림 창 띄우기 — 원문 오류를 오류 사전(OracleErrorCatalog)으로 풀어 쉬운 말·해결 방법을 앞에 두고,
/// 자격증명을 가린 전체 메시지·실패한 SQL·예외 사슬은 접힌 상세 칸에 담아 <see cref="ErrorDetailDialog"/> 로 보여준다.
/// </summary>
public static class ErrorAlert
{
    /// <summary>요약 줄 한 줄의 최대 셀 폭(한글·전각은 2셀).</summary>
    private const int SummaryMaxCells = 120;

    /// <param name="owner">창 주인. null 이거나 아직 화면에 없으면 화면 가운데에 띄운다.</param>
    /// <param name="captionKey">제목 리소스 키. 빈 문자열이면 <paramref name="captionFallback"/> 을 그대로 쓴다.</param>
    /// <param name="captionFallback">키가 없을 때 쓸 제목.</param>
    /// <param name="message">사용자에게 보일 원문 오류. 비었으면 예외에서 만든다.</param>
    /// <param name="severity">경고·오류·치명.</param>
    /// <param name="technicalDetail">실패한 SQL 같은 기술 상세(있을 때만 상세 칸에 덧붙는다).</param>
    /// <param name="exception">원인 예외(내부 예외 사슬과 스택을 상세 칸에 덧붙인다).</param>
    public static void Show(
        Window? owner,
        string captionKey,
        string captionFallback,
        string? message,
        AlertSeverity severity = AlertSeverity.Error,
        string? technicalDetail = null,
        Exception? exception = null)
    {
        // Windows may only be created on the UI thread; a call from a worker thread waits for the
        // dialog there.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Show(owner, captionKey, captionFallback, message, severity, technicalDetail, exception));
            return;
        }

        var caption = string.IsNullOrEmpty(captionKey) ? captionFallback : L.T(captionKey, captionFallback);
        var raw = string.IsNullOrWhiteSpace(message) ? UnhandledExceptionSurface.Describe(exception) : message!;

        // The root cause behind an ORA-06550 wrapper picks the dictionary entry; a code the
        // dictionary lacks still shows as the chip.
        var code = OracleErrorCatalog.MatchRootCauseCode(raw);
        var phrase = ToPhrase(OracleErrorCatalog.Find(code));
        var noDictNotice = phrase is null && code is not null
            ? L.F("Err_NoDict_Notice", "{0} 은(는) 아직 오류 사전에 없는 번호예요. 아래 원문을 확인해 주세요.", code)
            : null;

        var error = new DbError(DbFailureKind.Unknown, null, code, raw, phrase?.Title, phrase?.Suggestion);
        // One summary line: the "more lines" notice is the dialog's own MoreLinesText.
        var digest = ErrorMessageShortener.Shorten(error, SummaryMaxCells, 1);

        var context = new ErrorAlertContext(
            error,
            FriendlyDetail: phrase?.Description,
            Sql: string.IsNullOrWhiteSpace(technicalDetail) ? null : technicalDetail,
            InnerExceptionChain: exception is null ? null : InnerChain(exception),
            StackTrace: exception?.StackTrace,
            OccurredAtLocal: DateTime.Now,
            LogFilePath: exception is not null || severity == AlertSeverity.Fatal ? CurrentLogFilePath() : null,
            HeaderWhen: L.T("Err_Detail_HeaderWhen", "🕒 발생 시각"),
            HeaderCode: L.T("Err_Detail_HeaderCode", "🏷 오류 코드"),
            HeaderFullMessage: L.T("Err_Detail_HeaderFullMessage", "📋 전체 메시지"),
            HeaderSql: L.T("Err_Detail_HeaderSql", "🧾 실패한 SQL"),
            HeaderInner: L.T("Err_Detail_HeaderInner", "⛓ 내부 예외"),
            HeaderStack: L.T("Err_Detail_HeaderStack", "🧵 스택 추적"),
            HeaderLogPath: L.T("Err_Detail_HeaderLogPath", "📄 자세한 기록"),
            MaskedNoticeFormat: L.T("Err_Detail_Masked", "🛡 자격증명 {0}곳을 가렸어요"),
            Phrase: phrase,
            NoDictNotice: noDictNotice);

        var friendly = ErrorAlertBodyComposer.Build(context.Phrase, context.NoDictNotice, digest.ShortText);
        var (screenText, hasExtra) = ComposeDetail(context);

        var dialog = new ErrorDetailDialog(
            caption,
            severity,
            code ?? string.Empty,
            friendly,
            phrase?.Suggestion ?? string.Empty,
            digest.TotalLines,
            digest.TotalChars,
            digest.Truncated,
            screenText,
            context.LogFilePath ?? string.Empty,
            phrase is not null,
            detailProseText: null,
            // With SQL, exception or log sections the composed text carries its own headers, so
            // the dialog's single "full message" header is hidden.
            detailMachineText: hasExtra ? screenText : null);

        if (owner is { IsLoaded: true } && !ReferenceEquals(owner, dialog))
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
    }

    private static ErrorPhrase? ToPhrase(OracleErrorEntry? entry)
        => entry is null
            ? null
            : new ErrorPhrase(
                entry.VendorCode,
                entry.Icon,
                L.T(entry.TitleKey, entry.TitleFallbackKo),
                L.T(entry.DescKey, entry.DescFallbackKo),
                L.T(entry.FixKey, entry.FixFallbackKo));

    private static IReadOnlyList<string> InnerChain(Exception exception)
    {
        var chain = new List<string>();
        // The outer exception is the message itself, so the chain starts at its inner exception.
        for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            chain.Add(inner.GetType().Name + ": " + inner.Message);
        return chain;
    }

    /// <summary>
    /// 상세 칸 글 — 자격증명을 가린 전체 메시지, 그리고 있을 때만 SQL·내부 예외·스택·기록 위치.
    /// 두 번째 값은 전체 메시지 말고 덧붙은 칸이 있는지.
    /// </summary>
    private static (string Text, bool HasExtra) ComposeDetail(ErrorAlertContext ctx)
    {
        int masked = 0;
        string Scrub(string s)
        {
            var (scrubbed, count) = CredentialScrubber.Scrub(s);
            masked += count;
            return scrubbed;
        }

        var fullMessage = Scrub(ctx.Error.RawMessage);
        bool hasExtra = ctx.Sql is not null || ctx.InnerExceptionChain is { Count: > 0 }
                        || !string.IsNullOrEmpty(ctx.StackTrace) || ctx.LogFilePath is not null;
        if (!hasExtra)
        {
            var plain = fullMessage;
            if (masked > 0) plain += Environment.NewLine + Environment.NewLine + string.Format(ctx.MaskedNoticeFormat, masked);
            return (plain, false);
        }

        var sb = new StringBuilder();
        void Section(string header, string body)
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine(header);
            sb.AppendLine(body.TrimEnd());
        }

        if (ctx.OccurredAtLocal is { } when)
            Section(ctx.HeaderWhen, when.ToString("yyyy-MM-dd HH:mm:ss"));
        if (!string.IsNullOrEmpty(ctx.Error.VendorCode))
            Section(ctx.HeaderCode, ctx.Error.VendorCode!);
        Section(ctx.HeaderFullMessage, fullMessage);
        if (ctx.Sql is not null)
            Section(ctx.HeaderSql, Scrub(ctx.Sql));
        if (ctx.InnerExceptionChain is { Count: > 0 } chain)
            Section(ctx.HeaderInner, Scrub(string.Join(Environment.NewLine, chain)));
        if (!string.IsNullOrEmpty(ctx.StackTrace))
            Section(ctx.HeaderStack, ctx.StackTrace!);
        if (ctx.LogFilePath is not null)
            Section(ctx.HeaderLogPath, ctx.LogFilePath);
        if (masked > 0)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(ctx.MaskedNoticeFormat, masked));
        }
        return (sb.ToString().TrimEnd(), true);
    }

    /// <summary>
    /// 오늘 로그 파일 — App 이 Serilog 를 LocalAppData\MelraFen\logs\app-.log 에 일자별로 굴려 쓴다
    /// (파일 이름에 yyyyMMdd 가 붙는다).
    /// </summary>
    private static string CurrentLogFilePath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelraFen", "logs", $"app-{DateTime.Now:yyyyMMdd}.log");
}
