using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MelraFen.UI.ViewModels;

// F5 다중 SQL 실행 결과 – 문장 하나의 실행 결과 (SELECT / SELECT STUDIO / DML / DDL / PL-SQL)
public partial class MultiSqlResult : ObservableObject
{
    public int Index { get; set; }
    /// <summary>
    /// Plain property: CanExplain is derived from it with no notification, so set it before
    /// binding. Blank or whitespace SQL makes CanExplain false.
    /// </summary>
    public string Sql { get; set; } = string.Empty;
    [ObservableProperty] private string _status = string.Empty;

    [ObservableProperty] private DataTable? _data;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private string _errorText = string.Empty;
    [ObservableProperty] private MultiResultKind _kind;
    [ObservableProperty] private bool _hasGrid;
    /// <summary>
    /// TruncationNotice reads this only while IsTruncated is true. It is compared with
    /// TotalRowCount: 500 shown of a known 12,000 gives "500행만 보여줍니다 (전체 12,000행)". With the total
    /// unknown (0), the notice falls back to AppliedRowLimit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TruncationNotice))] private int _rowCount;
    [ObservableProperty] private int _affectedRows;
    [ObservableProperty] private long _elapsedMs;

    // DB 행상한 — 시맨틱 2026-10-15 정정: RowCount 는 화면에 그린 DataTable 의 실제 행
    // 수이고, Truncation 은 상한에 도달했다는 것일 뿐 유실량 증명이 아니다.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TruncationNotice))] private bool _isTruncated;
    /// <summary>전체 행 수 — 알려진 경우에만 채워지고, 평소 0.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TruncationNotice))] private int _totalRowCount;
    /// <summary>적용된 행상한(RowLimit) — 잘림 배지 고지용</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TruncationNotice))] private int _appliedRowLimit;

    /// <summary>EXPLAIN PLAN 가능 — 익명(PL/SQL) 블록은 EXPLAIN 대상이 아니다(플래그 44 ②).</summary>
    public bool CanExplain => !string.IsNullOrWhiteSpace(Sql) && !QueryTabViewModel.StartsProceduralBlock(Sql);

    /// <summary>상한 고지(플래그 44 ①): 도달 사실 + 상한 + 창을 숨기는 경로 — 지어내는
    /// 건수·비율·원인("대부분은…")을 박지 않는다. ko/en = L.T.</summary>
    public string TruncationNotice => IsTruncated
        ? TotalRowCount > RowCount
            ? Themes.L.F("Multi_Card_Truncated", "{0}행만 보여줍니다 (전체 {1}행)", RowCount.ToString("N0"), TotalRowCount.ToString("N0"))
            : Themes.L.F("Res_RowLimit_Truncated", "상한 {0:N0}행까지만 가져왔어요 — 더 있을 수 있어요", AppliedRowLimit)
        : string.Empty;

    // 개별 카드 접기/펼치기 — 기본 펼침, 토글
    [ObservableProperty] private bool _isExpanded = true;

    // 개별 결과 영역 높이 사용자 조절
    [ObservableProperty] private double _gridMaxHeight = 160;
}
