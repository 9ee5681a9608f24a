/*
 * Collects every feature this account cannot use into one list window and builds a single combined
 * GRANT plan from those features' requirements. The constructor builds the plan first, then fills
 * the list and the script boxes from it. Statements are shown with the account name masked but
 * copied to the clipboard unmasked. A short timer shows the "copied" label after each successful
 * copy.
 */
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

/// <summary>
/// 이 계정으로 쓸 수 없는 기능들을 한 창에 모아 보여준다.
/// 이 창은 FeatureBlock 목록과 요구조건 소스만 받는다.
/// </summary>
public partial class CapabilityRollupWindow : Window
{
    // GRANT 스크립트는 로그인 계정명을 쓰니까 화면에는 이 값으로 가린다.
    private const string UserPlaceholder = "<USER>";

    private readonly string _grantee;
    private readonly OracleGrantPlan _plan;
    private DispatcherTimer? _copiedTimer;

    /// <param name="grantee">GRANT 의 "TO 누구에게" 에 들어갈 계정. 비우면 "TO &lt;USER&gt;;" 로 나온다.</param>
    public CapabilityRollupWindow(
        IReadOnlyList<FeatureBlock> blocks,
        IFeatureRequirementSource requirements,
        string? grantee)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(requirements);

        // A null grantee becomes an empty string, which BuildPlan treats as having no account, so
        // the plan comes back empty.
        _grantee = (grantee ?? string.Empty).ToUpperInvariant();
        // Must run before Fill, which reads _plan to fill the script boxes and to decide whether
        // the GRANT panel is shown.
        _plan = BuildPlan(blocks, requirements, _grantee);

        InitializeComponent();

        Loaded += (_, _) => Helpers.WindowHelper.FitToScreen(this);
        CopyAllButton.Click += (_, _) => Copy(_plan.Minimal);
        CopyWideButton.Click += (_, _) => Copy(_plan.Wide);
        CloseButton.Click += (_, _) => Close();

        Fill(blocks, requirements);
    }

    /// <summary>뷰에서 차단된 기능을 모두 모아 창을 만든다.</summary>
    public static CapabilityRollupWindow For(
        ICapabilityView view,
        IFeatureRequirementSource requirements,
        string? grantee)
    {
        ArgumentNullException.ThrowIfNull(view);
        var blocks = new List<FeatureBlock>();
        // Walks every AppFeature value except None and keeps only features whose TryGetBlock
        // succeeds with a non-null block, in enum order.
        foreach (var feature in Enum.GetValues<AppFeature>())
        {
            if (feature != AppFeature.None && view.TryGetBlock(feature, out var block) && block != null)
            {
                blocks.Add(block);
            }
        }
        return new CapabilityRollupWindow(blocks, requirements, grantee);
    }

    private void Fill(IReadOnlyList<FeatureBlock> blocks, IFeatureRequirementSource requirements)
    {
        Title = L.F("Cap_Rollup_Title", "이 계정으로 쓸 수 없는 기능 ({0})", blocks.Count);
        HeadingText.Text = Title;

        // Each row pairs a block with the first requirement for its feature, or with null when the
        // source has none.
        BlockedList.ItemsSource = blocks
            .Select(b => new RollupRow(b, Find(requirements, b.Feature)))
            .ToList();

        MinimalBox.Text = Mask(_plan.Minimal);
        if (_plan.Wide.Count > 0)
        {
            WidePanel.Visibility = Visibility.Visible;
            WideBox.Text = Mask(_plan.Wide);
        }

        // An empty plan hides the whole GRANT area, including the minimal box.
        if (_plan.IsEmpty)
        {
            GrantPanel.Visibility = Visibility.Collapsed;
        }
    }

    private static CapabilityRequirement? Find(IFeatureRequirementSource source, AppFeature feature)
    {
        // Only the first match is used; later requirements for the same feature are ignored.
        return source.Requirements.FirstOrDefault(r => r.Feature == feature);
    }

    private static OracleGrantPlan BuildPlan(IReadOnlyList<FeatureBlock> blocks, IFeatureRequirementSource requirements, string grantee)
    {
        if (blocks.Count == 0 || string.IsNullOrWhiteSpace(grantee))
        {
            return OracleGrantPlan.Empty;
        }

        // Example: blocks for A and B with requirements for A and C gives pairs [A]. Requirement
        // order is kept, and duplicate requirements for a blocked feature are all passed on.
        var blocked = blocks.Select(b => b.Feature).ToHashSet();
        var pairs = requirements.Requirements.Where(r => blocked.Contains(r.Feature)).ToList();
        if (pairs.Count == 0)
        {
            return OracleGrantPlan.Empty;
        }

        try
        {
            // Only ArgumentException is turned into an empty plan here; any other exception
            // reaches the constructor's caller.
            return OracleGrantScript.ForAll(pairs, grantee);
        }
        catch (ArgumentException ex)
        {
            Log.Warning(ex, "롤업 GRANT 문을 만들지 못했어요. 계정 {Grantee}", grantee);
            return OracleGrantPlan.Empty;
        }
    }

    private string Mask(IReadOnlyList<string> statements)
    {
        // Example: with grantee APP, "GRANT SELECT ON X TO APP;" becomes "GRANT SELECT ON X TO
        // <USER>;". The match is ordinal and case-sensitive and needs the exact " TO name;"
        // ending, so statements in any other form are shown unchanged.
        return string.Join(Environment.NewLine,
            statements.Select(s => s.Replace(" TO " + _grantee + ";", " TO " + UserPlaceholder + ";", StringComparison.Ordinal)));
    }

    private void Copy(IReadOnlyList<string> statements)
    {
        // With an empty list the clipboard is left untouched and no "copied" label appears.
        if (statements.Count == 0)
        {
            return;
        }
        try
        {
            // Copies the unmasked statements. A clipboard failure is logged instead of thrown, and
            // the label is then not shown.
            Clipboard.SetText(string.Join(Environment.NewLine, statements));
            ShowCopied();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "롤업 GRANT 문 복사에 실패했어요");
        }
    }

    private void ShowCopied()
    {
        CopiedText.Visibility = Visibility.Visible;
        // Stopping the old timer means repeated clicks restart the two-second countdown rather
        // than letting an earlier tick hide the label early.
        _copiedTimer?.Stop();
        _copiedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer?.Stop();
            _copiedTimer = null;
            CopiedText.Visibility = Visibility.Collapsed;
        };
        _copiedTimer.Start();
    }

    /// <summary>목록의 한 줄 — 기능 이름, 원인, 조건부 메모.</summary>
    private sealed class RollupRow
    {
        public RollupRow(FeatureBlock block, CapabilityRequirement? requirement)
        {
            Title = FeatureGuard.TitleOf(block.Feature);
            var missing = block.MissingObjects.Count > 0
                ? string.Join(", ", block.MissingObjects)
                : "-";
            Cause = L.F("Cap_Rollup_Cause", "공통 원인: {0}", missing);
            // Only CapabilityScope.OwnerScoped counts as conditional. A missing requirement counts as
            // not conditional.
            var conditional = requirement?.Scope == MelraFen.Core.Capabilities.CapabilityScope.OwnerScoped;
            Note = conditional ? L.T("Cap_Rollup_Conditional", "조건부 — 자기 스키마는 사용 가능") : string.Empty;
            NoteVisibility = conditional ? Visibility.Visible : Visibility.Collapsed;
        }

        public string Title { get; }

        public string Cause { get; }

        public string Note { get; }

        public Visibility NoteVisibility { get; }
    }
}
