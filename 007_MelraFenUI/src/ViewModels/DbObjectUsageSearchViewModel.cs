using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// ObjectUsageHit의 UI 행 — 매치 한 건당 한 행, 매치 0건 오브젝트는 매치 빈 행 한 개.
/// </summary>
public sealed record ObjectUsageResultRow(
    string Schema,
    string ObjectName,
    DbObjectType Type,
    int Line,
    string MatchedTerm,
    string SqlSnippet,
    DbObjectSearchStatus Status,
    string SkipReason);

public static class ObjectUsageSearchLogic
{
    /// <summary>콤마·줄바꿈 구분 · 트림 · 비우기제외 · 대소문자무시 중복제거.</summary>
    public static IReadOnlyList<string> ParseTerms(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        return raw.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// ObjectUsageHit 목록을 UI 행으로 평탄화한다 — Matches가 2건이면 행 2개, 0건이면 매치 빈 행 1개(Matches 순서 보존).
    /// </summary>
    public static IReadOnlyList<ObjectUsageResultRow> Flatten(IEnumerable<ObjectUsageHit> hits)
    {
        ArgumentNullException.ThrowIfNull(hits);
        var rows = new List<ObjectUsageResultRow>();
        foreach (var hit in hits)
        {
            var schema = hit.Object.Schema ?? string.Empty;
            var name = hit.Object.Name;
            if (hit.Matches.Count == 0)
            {
                rows.Add(new ObjectUsageResultRow(schema, name, hit.Type, 0, string.Empty, string.Empty, hit.Status, hit.SkipReason));
                continue;
            }
            foreach (var m in hit.Matches)
                rows.Add(new ObjectUsageResultRow(schema, name, hit.Type, m.Line, m.MatchedTerm, m.LineText, hit.Status, hit.SkipReason));
        }
        return rows;
    }

    /// <summary>
    /// 사용자가 타입을 좁혀 선택한 경우(선택≠전체)에만 그 선택을 반환한다
    /// (아무 타입도 선택 안 됐거나 전체가 선택된 경우 null → 전체 타입 요청).
    /// </summary>
    public static IReadOnlyCollection<T>? NarrowOrAll<T>(IReadOnlyCollection<T> selected, IReadOnlyCollection<T> all)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(all);
        return selected.Count == 0 || selected.Count == all.Count ? null : selected;
    }
}

/// <summary>타입 필터의 한 항목 — 표시 라벨(로컬라이즈) + 서버 DbObjectType + 체크 상태.</summary>
public sealed class ObjectTypeFilterItem : ObservableObject
{
    private bool _isChecked = true;
    public ObjectTypeFilterItem(DbObjectType type, string label) { Type = type; Label = label; }
    public DbObjectType Type { get; }
    public string Label { get; }
    public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }
}

/// <summary>
/// 「객체별 사용처 찾기」 윈도우의 화면 상태·명령 — 서비스(IObjectUsageSearchService)와 UI 행(ObjectUsageSearchLogic)을
/// 조립한다. 스캔 중에는 Results를 채우지 않고 종료 시점에 한꺼번에 표시한다.
/// </summary>
public sealed class ObjectUsageSearchViewModel : ObservableObject
{
    private readonly IObjectUsageSearchService _searchService;
    private readonly IDbSession _session;

    public ObjectUsageSearchViewModel(IObjectUsageSearchService searchService, IObjectCatalogReader catalogReader, IDbSession session)
    {
        _searchService = searchService ?? throw new ArgumentNullException(nameof(searchService));
        ArgumentNullException.ThrowIfNull(catalogReader);
        _session = session ?? throw new ArgumentNullException(nameof(session));
        Types = new ObservableCollection<ObjectTypeFilterItem>
        {
            new(DbObjectType.View, L.T("Win_ObjSearch_Type_View", "뷰")),
            new(DbObjectType.Table, L.T("Win_ObjSearch_Type_Table", "테이블")),
            new(DbObjectType.Procedure, L.T("Win_ObjSearch_Type_Procedure", "프로시저")),
            new(DbObjectType.Function, L.T("Win_ObjSearch_Type_Function", "함수")),
            new(DbObjectType.Package, L.T("Win_ObjSearch_Type_Package", "패키지")),
            new(DbObjectType.PackageBody, L.T("Win_ObjSearch_Type_PackageBody", "패키지 본문")),
            new(DbObjectType.Trigger, L.T("Win_ObjSearch_Type_Trigger", "트리거")),
        };
    }

    public ObservableCollection<ObjectTypeFilterItem> Types { get; }
    public ObservableCollection<ObjectUsageResultRow> Results { get; } = new();

    /// <summary>검색어 입력창의 원문(콤마·줄바꿈 구분) — ParseTerms가 파싱한다.</summary>
    public string TermsText { get => _termsText; set => SetProperty(ref _termsText, value); }
    private string _termsText = string.Empty;
    /// <summary>단어 전체 일치 / 단어 부분 일치.</summary>
    public SearchTermMode Mode { get => _mode; set => SetProperty(ref _mode, value); }
    private SearchTermMode _mode;
    public bool IncludeSystemSchemas { get => _includeSystemSchemas; set => SetProperty(ref _includeSystemSchemas, value); }
    private bool _includeSystemSchemas;
    /// <summary>스캔 대상에 스케줄 잡 포함.</summary>
    public bool IncludeScheduledJobs { get => _includeScheduledJobs; set => SetProperty(ref _includeScheduledJobs, value); }
    private bool _includeScheduledJobs = true;
    /// <summary>대소문자 구분(CaseSensitive) — 기본 false.</summary>
    public bool CaseSensitive { get => _caseSensitive; set => SetProperty(ref _caseSensitive, value); }
    private bool _caseSensitive;
    /// <summary>검색 진행 중 여부.</summary>
    public bool IsSearching { get => _isSearching; private set => SetProperty(ref _isSearching, value); }
    private bool _isSearching;
    /// <summary>진행률(검사 완료 수).</summary>
    public int ProgressDone { get => _progressDone; private set => SetProperty(ref _progressDone, value); }
    private int _progressDone;
    public int ProgressTotal { get => _progressTotal; private set => SetProperty(ref _progressTotal, value); }
    private int _progressTotal;
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    private string _progressText = string.Empty;
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    private string _statusText = string.Empty;
    /// <summary>검색 결과 0건 배너 표시.</summary>
    public bool ShowEmptyBanner { get => _showEmptyBanner; private set => SetProperty(ref _showEmptyBanner, value); }
    private bool _showEmptyBanner;
    /// <summary>배너 문구의 L10n 키.</summary>
    public string? EmptyBannerKey { get => _emptyBannerKey; private set => SetProperty(ref _emptyBannerKey, value); }
    private string? _emptyBannerKey;
    /// <summary>배너 문구 — 접근 실패 카운트가 있으면 권한부족 안내가 덧붙는다.</summary>
    public string EmptyBannerText { get => _emptyBannerText; private set => SetProperty(ref _emptyBannerText, value); }
    private string _emptyBannerText = string.Empty;
    /// <summary>종료 시 받은 종합 카운트.</summary>
    public ObjectUsageSearchSummary? LastSummary { get => _lastSummary; private set => SetProperty(ref _lastSummary, value); }
    private ObjectUsageSearchSummary? _lastSummary;
    /// <summary>검출 안 됨(NotFound) 행은 표에 넣지 않고 숨겨 따로 카운트한다.</summary>
    public int HiddenNotFoundCount { get => _hiddenNotFoundCount; private set => SetProperty(ref _hiddenNotFoundCount, value); }
    private int _hiddenNotFoundCount;

    public async Task RunSearchAsync(CancellationToken ct)
    {
        var terms = ObjectUsageSearchLogic.ParseTerms(TermsText);
        if (terms.Count == 0)
        {
            StatusText = L.T("Status_ObjSearch_NoTermsWarning", "검색어를 입력하세요.");
            return;
        }
        // 아무 타입도 선택 안 됐으면 경고 후 종료.
        var checkedTypes = Types.Where(t => t.IsChecked).Select(t => t.Type).ToList();
        if (checkedTypes.Count == 0)
        {
            StatusText = L.T("Status_ObjSearch_NoTypesWarning", "타입을 하나 이상 선택하세요.");
            return;
        }
        // 사용자가 타입을 좁혀 선택한 경우에만 그 선택을 넘기고, 전체가 선택됐으면 null로 전체 타입을 요청한다.
        var allTypeKeys = Types.Select(t => t.Type).ToList();
        var typeFilter = ObjectUsageSearchLogic.NarrowOrAll(checkedTypes, allTypeKeys);
        var req = new ObjectUsageSearchRequest(terms, Mode, typeFilter, null, IncludeSystemSchemas, IncludeScheduledJobs, CaseSensitive);

        Results.Clear();
        ShowEmptyBanner = false;
        EmptyBannerKey = null;
        HiddenNotFoundCount = 0;
        IsSearching = true;
        ProgressDone = 0;
        ProgressTotal = 0;
        ProgressText = string.Empty;
        StatusText = L.T("Status_ObjSearch_Scanning", "검색 중...");

        // 진행률은 UI 스레드에서 받아 바인딩 속성에 반영 — Results는 종료 후 한꺼번에 채운다.
        var progress = new Progress<ObjectUsageSearchProgress>(p =>
        {
            ProgressDone = p.Done;
            ProgressTotal = p.Total;
            ProgressText = L.F("Status_ObjSearch_Progress", "({0}/{1}) {2}.{3} 검색 중...", p.Done, p.Total, p.CurrentSchema, p.CurrentObject);
        });
        try
        {
            var summary = await _searchService.SearchAsync(_session, req, progress, ct).ConfigureAwait(true);
            LastSummary = summary;
            // 검출 안 됨(NotFound) 행은 표에 넣지 않고 숨겨 따로 카운트(HiddenNotFoundCount).
            var rows = ObjectUsageSearchLogic.Flatten(summary.Hits);
            int hiddenNotFound = 0;
            foreach (var row in rows)
            {
                if (row.Status == DbObjectSearchStatus.NotFound) hiddenNotFound++;
                else Results.Add(row);
            }
            HiddenNotFoundCount = hiddenNotFound;
            int noAccess = summary.SchemasSkipped + summary.ObjectsSkippedNoAccess;
            // 표에 보이는 결과가 없으면 배너 표시 — 접근 실패가 있으면 권한부족 안내를 덧붙인다.
            if (Results.Count == 0) { ShowEmptyBanner = true; if (noAccess > 0) { EmptyBannerKey = "Win_ObjSearch_Banner_NotFound"; EmptyBannerText = L.T(EmptyBannerKey, "") + " " + L.F("Status_ObjSearch_NoAccessCount", "(권한 부족으로 {0}건을 읽지 못했습니다 — 이 결과에 빠져 있을 수 있습니다)", noAccess); } else { EmptyBannerKey = "Win_ObjSearch_Banner_NotFoundClean"; EmptyBannerText = L.T(EmptyBannerKey, ""); } }
            var done = L.F("Status_ObjSearch_Done", "완료 — 스키마 {0}개·오브젝트 {1}개 스캔, 매치 {2}건, 권한부족 {3}건", summary.SchemasScanned, summary.ObjectsScanned, Results.Count, noAccess);
            StatusText = HiddenNotFoundCount > 0 ? done + ", " + L.F("Status_ObjSearch_HiddenNotFoundCount", "검출 안 됨 {0}건(숨김)", HiddenNotFoundCount) : done;
        }
        catch (OperationCanceledException)
        {
            StatusText = L.T("Status_ObjSearch_Canceled", "취소됨");
        }
        catch (Exception ex)
        {
            // 사용자에게는 고정 문구 + 예외 메시지만(스택트레이스 없음).
            StatusText = L.F("Status_ObjSearch_Error", "검색 오류: {0}", ex.Message);
        }
        finally
        {
            IsSearching = false;
        }
    }
}
