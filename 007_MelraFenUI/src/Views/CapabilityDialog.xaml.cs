using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using MelraFen.Core.Capabilities;
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.UI.Capabilities;
using MelraFen.UI.Themes;
using Serilog;

namespace MelraFen.UI.Views;

/// <summary>기능 단위 차단 기능의 사유·필요 권한·GRANT 스크립트를 보여주는 창.</summary>
public partial class CapabilityDialog : Window
{
    // GRANT 스크립트는 로그인 계정명을 쓰니까 화면에는 이 값으로 가린다.
    private const string UserPlaceholder = "<USER>";

    private readonly string _grantee;
    private readonly OracleGrantPlan _plan;
    private DispatcherTimer? _copiedTimer;

    /// <summary>"그래도 실행" 으로 닫혔는지. 그때만 다시 실행 요청이 된다.</summary>
    public bool RunAnyway { get; private set; }

    /// <summary>안내 라벨을 되살리지 않기 선택을 했는지.</summary>
    public bool HideMarksRequested { get; private set; }

    /// <param name="grantee">GRANT 의 "TO 누구에게" 에 들어갈 계정. 생략하면 "TO &lt;USER&gt;;" 로 나온다.</param>
    public CapabilityDialog(FeatureBlock block, CapabilityRequirement requirement, string? grantee)
    {
        ArgumentNullException.ThrowIfNull(block);
        // A null or blank grantee leaves the plan empty, so the GRANT panel is hidden.
        // Upper-casing keeps Mask matching the same text that BuildPlan passes into the script.
        _grantee = (grantee ?? string.Empty).ToUpperInvariant();
        // The plan is built once, before any controls exist. Both copy handlers and Fill read this
        // same instance.
        _plan = BuildPlan(block, requirement, _grantee);

        // Fill touches named controls, so it has to run after InitializeComponent.
        InitializeComponent();

        Loaded += (_, _) => Helpers.WindowHelper.FitToScreen(this);
        CopyMinimalButton.Click += (_, _) => Copy(_plan.Minimal);
        CopyWideButton.Click += (_, _) => Copy(_plan.Wide);
        RunAnywayButton.Click += (_, _) =>
        {
            RunAnyway = true;
            // Setting DialogResult closes the dialog. The Closed handler then still records the
            // checkbox state.
            DialogResult = true;
        };
        // 끌 때 체크 상태를 읽는다 — 닫는 방법(닫기·X) 구분 없이 한 번만 물으면 된다.
        Closed += (_, _) => HideMarksRequested = HideMarksCheck.IsChecked == true;

        // Fill runs last so that _plan and every control are ready.
        Fill(block);
    }

    private void Fill(FeatureBlock block)
    {
        FeatureTitleText.Text = FeatureGuard.TitleOf(block.Feature);

        var missing = block.MissingObjects.Count > 0
            ? string.Join(", ", block.MissingObjects)
            : "-";
        // With no missing objects the reason shows "-" instead of an empty list.
        ReasonText.Text = L.F("Cap_Unavailable_Reason", "필요 권한: {0}", missing);
        DetailText.Text = L.F("Cap_Unavailable_Detail", "확인 결과: {0}", Describe(block.Failures));

        // 버전·DB 엔진처럼 권한이 답이 아닌 경우 — GRANT 칸을 비워 둔다.
        if (block.Kind == Core.Diagnostics.DbFailureKind.NotSupported)
        {
            // Returning here leaves MinimalBox and WideBox unfilled, because the whole GRANT panel
            // is hidden anyway.
            NotSupportedText.Visibility = Visibility.Visible;
            GrantPanel.Visibility = Visibility.Collapsed;
            return;
        }

        MinimalBox.Text = Mask(_plan.Minimal);
        // The wide section appears only when the plan has wide statements.
        if (_plan.Wide.Count > 0)
        {
            WidePanel.Visibility = Visibility.Visible;
            WideBox.Text = Mask(_plan.Wide);
        }

        // 조건부 기능은 이 계정의 체크가 통과한 탓일 수도 있다 — 단정하지 않는다.
        if (_plan.IsEmpty)
        {
            GrantPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Lists each distinct ORA code once, zero-padded to five digits (942 becomes ORA-00942).
    /// Without codes it shows the first failure's Kind, and with no failures it shows "-".
    /// </summary>
    private static string Describe(System.Collections.Generic.IReadOnlyList<Core.Diagnostics.DbFailure> failures)
    {
        var codes = failures
            .Where(f => f.ErrorCode != null)
            .Select(f => $"ORA-{f.ErrorCode!.Value:D5}")
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (codes.Count > 0)
        {
            return string.Join(", ", codes);
        }
        return failures.Count > 0 ? failures[0].Kind.ToString() : "-";
    }

    private static OracleGrantPlan BuildPlan(FeatureBlock block, CapabilityRequirement? requirement, string grantee)
    {
        // With no requirement or no grantee there is nothing to build, so the dialog falls back to
        // no GRANT section.
        if (requirement is null || string.IsNullOrWhiteSpace(grantee))
        {
            return OracleGrantPlan.Empty;
        }
        // Only ArgumentException is caught here. Any other exception escapes the constructor.
        try
        {
            return OracleGrantScript.For(block, requirement, grantee);
        }
        catch (ArgumentException ex)
        {
            Log.Warning(ex, "GRANT 문을 만들지 못했어요. 계정 {Grantee}", grantee);
            return OracleGrantPlan.Empty;
        }
    }

    private string Mask(System.Collections.Generic.IReadOnlyList<string> statements)
    {
        // Only the exact " TO <grantee>;" form is masked, so other mentions of the account stay
        // visible.
        return string.Join(Environment.NewLine,
            statements.Select(s => s.Replace(" TO " + _grantee + ";", " TO " + UserPlaceholder + ";", StringComparison.Ordinal)));
    }

    private void Copy(System.Collections.Generic.IReadOnlyList<string> statements)
    {
        // An empty list copies nothing and shows no "copied" notice.
        if (statements.Count == 0)
        {
            return;
        }
        try
        {
            // DBA 가 붙여 실행할 텍스트라 화면의 "<USER>" 가림이 아니라 실제 계정을 넣는다.
            Clipboard.SetText(string.Join(Environment.NewLine, statements));
            ShowCopied();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "GRANT 문 복사에 실패했어요");
        }
    }

    /// <summary>"복사됨" 을 잠깐 보여 준다. 버튼의 글자를 바꾸면 그 순간 폭이 변해 창이 흔들린다.</summary>
    private void ShowCopied()
    {
        CopiedText.Visibility = Visibility.Visible;
        // The previous timer is stopped first, so a repeat click restarts the full two seconds
        // instead of hiding early.
        _copiedTimer?.Stop();
        _copiedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _copiedTimer.Tick += (_, _) =>
        {
            // A one-shot timer: it stops and drops itself after hiding the notice.
            _copiedTimer?.Stop();
            _copiedTimer = null;
            CopiedText.Visibility = Visibility.Collapsed;
        };
        _copiedTimer.Start();
    }
}
