/*
 * Sets up the WPF application at startup. It first builds a Serilog logger that writes to daily
 * rolling files under local app data and to debug output. It then routes three global exception
 * sources into one handler, registers five database providers, and restores the saved theme,
 * language and font. HandleGlobalException ignores silent cancellations, logs everything else as
 * an error and, when asked, shows a fatal alert on the UI thread. OnExit flushes the logger so
 * buffered entries are written before the process ends.
 */
using System;
using System.Windows;
using Serilog;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;
using MelraFen.Providers.Oracle;
using MelraFen.Providers.MySql;
using MelraFen.Providers.MSSql;
using MelraFen.Providers.Db2;
using MelraFen.Providers.Informix;
using System.IO;

namespace MelraFen.UI;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Serilog 부트스트랩 — 로컬 AppData에 일자별 로그
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelraFen", "logs");
        // With daily rolling, the sink puts a date stamp before the extension of "app-.log", and
        // at most seven such files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                Path.Combine(logDir, "app-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("MelraFen 시작");

        // 전역 예외 핸들링 — 예기치 못한 예외가 앱 프로세스 종료로 이어지지 않도록
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        // This event cannot be cancelled, so the handler only logs; it shows a dialog only when
        // IsTerminating is false.
        AppDomain.CurrentDomain.UnhandledException += App_DomainUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += App_UnobservedTaskException;

        // 데이터베이스 제공자 등록
        OracleProviderBootstrap.Register();
        MySqlProviderBootstrap.Register();
        MsSqlProviderBootstrap.Register();
        Db2ProviderBootstrap.Register();
        InformixProviderBootstrap.Register();

        base.OnStartup(e);

        // 저장된 테마·언어를 적용 (앱 시작 시 마지막 선택 복원)
        ThemeManager.Apply(ThemeManager.LoadSaved(), persist: false);
        LocalizationManager.Apply(LocalizationManager.LoadSaved(), persist: false);

        // UI 폰트 — 클래스 핸들러 등록 후 저장된 폰트 적용
        FontManager.RegisterClassHandler();
        FontManager.Apply(FontManager.LoadSaved().Value, persist: false);
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // 어떤 종류의 예외든 사용자에게 안내하고 프로세스는 계속 실행
        e.Handled = true;
        HandleGlobalException(e.Exception, "DispatcherUnhandledException", showDialog: true);
    }

    private void App_DomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject can be a non-Exception object, and then ex is null; the handler and the
        // dialog both accept null.
        var ex = e.ExceptionObject as Exception;
        HandleGlobalException(ex, $"AppDomain.UnhandledException(IsTerminating={e.IsTerminating})", showDialog: !e.IsTerminating);
    }

    private void App_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        // Marking the exception observed stops it from being escalated further; no dialog is shown
        // for this source.
        e.SetObserved();
        HandleGlobalException(e.Exception, "TaskScheduler.UnobservedTaskException", showDialog: false);
    }

    private void HandleGlobalException(Exception? ex, string origin, bool showDialog)
    {
        try
        {
            // 사용자가 취소한 동작의 OperationCanceledException — 정상 흐름이므로 ERROR 로그/다이얼로그 X
            if (UnhandledExceptionSurface.IsSilentCancellation(ex))
            {
                Log.Debug("전역 처리기: 정상 취소를 무시함 ({Origin})", origin);
                return;
            }
            Log.Error(ex, "전역 미처리 예외 ({Origin})", origin);
            if (showDialog)
            {
                ShowErrorDialog(ex);
            }
        }
        catch (Exception inner)
        {
            // 핸들러 안에서 예외가 나면 무한 루프 방지를 위해 최소한의 로그만
            try { Serilog.Log.Error(inner, "전역 예외 처리기 내부 오류 ({Origin})", origin); } catch { }
        }
    }

    private void ShowErrorDialog(Exception? ex)
    {
        void Show()
        {
            var message = UnhandledExceptionSurface.Describe(ex);
            ErrorAlert.Show(MainWindow, "Global_UnhandledError_Caption", "예기치 못한 오류가 발생했어요", message, AlertSeverity.Fatal, null, ex);
        }

        // When called off the UI thread, the alert is queued asynchronously on the dispatcher;
        // otherwise it is shown immediately.
        if (Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke((Action)Show);
        }
        else
        {
            Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("MelraFen 종료");
        // Flushing here ensures queued log events, including the exit message above, reach the
        // file before shutdown.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
