using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.Core.Text;
using MelraFen.Core.Tuning;
using MelraFen.UI.Themes;
using System.Text.RegularExpressions;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// SqlTournamentWindow 의 BATTLEFIELD(중앙 카드 갤러리) 에 표시되는 후보 SQL 카드.
///
/// 자동 후보(IsAuto=true) 와 수동 후보(IsAuto=false) 를 모두 표현.
/// </summary>
public sealed class CandidateCardViewModel : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();

    public CandidateCardViewModel(SqlCandidate candidate, bool isAuto, string? manualDisplayLabel = null)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        IsAuto = isAuto;
        ManualDisplayLabel = manualDisplayLabel;
        _sql = candidate.Sql;
        // Only auto candidates start included, and only when their SQL already passes the
        // SELECT/WITH check; manual cards start excluded.
        _isIncluded = isAuto && IsCompleteSelectOrWith(_sql);
    }

    public SqlCandidate Candidate { get; }

    public bool IsAuto { get; }

    public string? ManualDisplayLabel { get; }

    private string _sql;
    public string Sql
    {
        get => _sql;
        set
        {
            // A SQL edit can change readiness, so dependent properties are raised and an included
            // card that no longer passes is dropped.
            if (SetProperty(ref _sql, value))
            {
                OnPropertyChanged(nameof(IsReadyToInclude));
                OnPropertyChanged(nameof(StatusBadgeText));
                if (!IsReadyToInclude && IsIncluded)
                    IsIncluded = false;
            }
        }
    }

    private bool _isIncluded;
    public bool IsIncluded
    {
        // Both getter and setter require readiness, so a card whose SQL fails the check never
        // reports itself as included.
        get => _isIncluded && IsReadyToInclude;
        set => SetProperty(ref _isIncluded, value && IsReadyToInclude);
    }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsReadyToInclude => IsCompleteSelectOrWith(_sql);

    public string SourceBadgeText => IsAuto
        ? L.T("Win_SqlTournament_SourceAuto", "자동")
        : L.T("Win_SqlTournament_SourceManual", "직접");

    public string StatusBadgeText => IsReadyToInclude
        ? L.T("Win_SqlTournament_StatusReady", "준비됨")
        : L.T("Win_SqlTournament_StatusNeedsEdit", "편집 필요");

    /// <summary>
    /// UI label. 자동 후보는 LabelKey (있으면) → Localization.T 로 즉시 업데이트 가능.
    /// 매니퓨얼 카드는 사용자 지정 DisplayLabel.
    /// LabelKey 가 비어 있으면 Core 가 채운 Label 문자열(예: "Index 고려(...)") 을 사용.
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            // Manual cards fall back to the rule id when no label was given.
            if (!IsAuto)
                return ManualDisplayLabel ?? Candidate.RuleId;
            if (string.IsNullOrEmpty(Candidate.LabelKey))
                return string.IsNullOrEmpty(Candidate.Label) ? Candidate.RuleId : Candidate.Label!;
            string fallback = string.IsNullOrEmpty(Candidate.Label) ? Candidate.RuleId : Candidate.Label!;
            // Format arguments use L.F only when present; otherwise the plain lookup avoids
            // formatting braces in the fallback text.
            return Candidate.LabelArgs is { Length: > 0 }
                ? L.F(Candidate.LabelKey, fallback, Candidate.LabelArgs)
                : L.T(Candidate.LabelKey, fallback);
        }
    }

    public string RationaleText
    {
        get
        {
            // Manual cards never show a rationale, even if the candidate carries one.
            if (!IsAuto || string.IsNullOrEmpty(Candidate.Rationale))
                return string.Empty;
            if (string.IsNullOrEmpty(Candidate.RationaleKey))
                return Candidate.Rationale!;
            return Candidate.RationaleArgs is { Length: > 0 }
                ? L.F(Candidate.RationaleKey, Candidate.Rationale!, Candidate.RationaleArgs)
                : L.T(Candidate.RationaleKey, Candidate.Rationale!);
        }
    }

    public bool HasRationale => !string.IsNullOrEmpty(RationaleText);

    /// <summary>
    /// 종료 시 RunAsync 에 넘길 최종 후보 — 편집된 SQL 이 이 인스턴스에 반영됨.
    /// 화면 인덱스 동기화에 의존하지 않고 카드 자신이 후보를 들고 있어 결정적.
    /// </summary>
    public SqlCandidate ToRunCandidate() => Candidate with { Sql = Sql };

    /// <summary>
    /// Comments are stripped first so a leading comment does not hide the keyword; \b rejects words
    /// like SELECTED.
    /// </summary>
    private static bool IsCompleteSelectOrWith(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return false;
        var stripped = SqlScrub.StripComments(sql).TrimStart();
        return Regex.IsMatch(stripped, @"^(SELECT|WITH)\b", RegexOptions.IgnoreCase);
    }
}
