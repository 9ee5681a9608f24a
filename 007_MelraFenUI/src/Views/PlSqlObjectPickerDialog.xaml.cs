using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.UI.Controllers;
using MelraFen.UI.Themes;
namespace MelraFen.UI.Views;
/// <summary>
/// PL/SQL 튜닝 — 분석할 오브젝트를 고른다 (<b>단건·다건·스키마 전체</b>).
/// <para>
/// 왜 파일 열기 창이 아니라 이 창인가: PL/SQL 은 <b>파일이 없다</b>·코드는 오라클에 산다.
/// 그래서 스키마별 오브젝트 목록(Packages/Procedures/Functions/Triggers)을 보여 준다.
/// 단건은 목록에서 더블클릭, 다건은 체크해서 <c>분석</c>.
/// </para>
/// </summary>
public partial class PlSqlObjectPickerDialog : Window
{
    private readonly IObjectRepository _repo;
    private readonly ObservableCollection<PlSqlPickRow> _rows = new();
    private readonly List<PlSqlPickRow> _all = new();
    private bool _suppress;   // 초기화 중 이벤트 무시
    private bool _loading;    // 목록 로딩 중 재진입 방지
    private bool _reloadPending;   // 로딩 중에 들어온 변경 — 끝나면 다시 읽는다

    /// <summary>
    /// 스키마 전체 분석으로 시작할지.
    /// 켜진 채로 열리므로, 연 사람이 클릭 한 개도 안 해도 스키마 전체가 잡힌다.
    /// </summary>
    public bool PreselectWholeSchema { get; set; }

    /// <summary>
    /// 고른(또는 다건 체크한) 대상 — 호출 쪽이 이 목록으로 분석한다.
    /// 스키마 전체 모드면 "이 스키마의 전부" 가 여기 들어간다.
    /// </summary>
    public IReadOnlyList<PlSqlTuningTarget> SelectedTargets { get; private set; } = Array.Empty<PlSqlTuningTarget>();

    public PlSqlObjectPickerDialog(IObjectRepository repo, IEnumerable<string> schemas, string? initialSchema)
    {
        _repo = repo;
        InitializeComponent();
        ObjectGrid.ItemsSource = _rows;

        // Filling and selecting the combo raises SelectionChanged; the flag keeps that from
        // starting a load before the window has loaded.
        _suppress = true;
        foreach (var s in schemas) SchemaCombo.Items.Add(s);
        // The initial schema is used only if it is in the list, otherwise the first one; with no
        // schemas nothing is selected and the owner passed on is null.
        if (!string.IsNullOrWhiteSpace(initialSchema) && SchemaCombo.Items.Contains(initialSchema))
            SchemaCombo.SelectedItem = initialSchema;
        else if (SchemaCombo.Items.Count > 0) SchemaCombo.SelectedIndex = 0;
        _suppress = false;

        // Runs once before loading, so the button starts with its empty-state text and disabled
        // while _rows is still empty.
        UpdateFooter();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        // 스키마 전체 모드로 열렸으면 켠 채로 보여 준다 — 체크박스도 같은 모드를 보여야 화면이 솔직해진다.
        if (PreselectWholeSchema)
        {
            ChkWholeSchema.IsChecked = true;
            // The grid is made read-only here as well, so checks cannot be edited in whole-schema
            // mode.
            ObjectGrid.IsReadOnly = true;
        }
        await LoadAsync();
    }

    /// <summary>켜진 오브젝트 타입들.</summary>
    private IReadOnlyList<OracleObjectType> CheckedTypes()
    {
        var types = new List<OracleObjectType>();
        if (ChkProcedure.IsChecked == true)  types.Add(OracleObjectType.Procedure);
        if (ChkFunction.IsChecked == true)   types.Add(OracleObjectType.Function);
        if (ChkPackage.IsChecked == true)    types.Add(OracleObjectType.Package);
        if (ChkTrigger.IsChecked == true)    types.Add(OracleObjectType.Trigger);
        return types;
    }

    private async Task LoadAsync()
    {
        // A call made while a load is running returns at once and marks a reload, so a schema or
        // type change made during that load is queried as soon as that load finishes.
        if (_loading) { _reloadPending = true; return; }
        var owner = SchemaCombo.SelectedItem as string;
        var types = CheckedTypes();
        _loading = true;
        LoadingBar.Visibility = Visibility.Visible;
        // Both lists are emptied before querying, so rows from the previous schema or type set
        // never mix with the new ones.
        _all.Clear();
        _rows.Clear();
        UpdateFooter();

        // 한 타입이 실패해도 나머지는 보여 주고 실패한 타입을 알린다 — "못 읽음"은 "없음"이 아니다.
        var failures = new List<string>();
        var okTypes = 0;
        try
        {
            foreach (var t in types)
            {
                try
                {
                    var objects = await _repo.GetObjectsAsync(t, owner);
                    // Counted on success even when the type returns no objects, so "every query
                    // failed" stays distinct from an empty schema.
                    okTypes++;
                    foreach (var o in objects)
                    {
                        var row = new PlSqlPickRow(o);
                        // Any row property change refreshes the footer, so the counts and button
                        // text follow checkbox clicks.
                        row.PropertyChanged += (_, _) => UpdateFooter();
                        _all.Add(row);
                    }
                }
                catch (Exception ex)
                {
                    // 한 타입 실패로 나머지 타입까지 비우지 않는다.
                    failures.Add(t.ToString().ToUpperInvariant() + ": " + ex.Message);
                }
            }
        }
        finally
        {
            // Reset in finally so that an exception escaping the loop cannot leave every later
            // load blocked.
            _loading = false;
            LoadingBar.Visibility = Visibility.Collapsed;
        }

        if (_reloadPending)
        {
            _reloadPending = false;
            await LoadAsync();
            return;
        }

        // Sorted once after all types are gathered, so rows of different types interleave by name,
        // ignoring case.
        _all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        if (failures.Count > 0)
        {
            NoticeText.Text = L.F("Tuning_Pick_LoadFailed", "일부 목록을 못 읽었습니다 — {0}", string.Join(" · ", failures));
            NoticeText.Visibility = Visibility.Visible;
        }
        else
            NoticeText.Visibility = Visibility.Collapsed;

        // The empty-list message picks the first reason that holds: no type checked, then every
        // query failed, then no search match, then nothing visible.
        ApplyFilter(noTypeChecked: types.Count == 0, allQueriesFailed: failures.Count > 0 && okTypes == 0);
    }

    private void ApplyFilter(bool noTypeChecked = false, bool allQueriesFailed = false)
    {
        var text = SearchBox.Text?.Trim() ?? string.Empty;
        _rows.Clear();
        foreach (var r in _all)
        {
            if (text.Length > 0 && r.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
            _rows.Add(r);
        }
        if (_rows.Count == 0)
        {
            // [빈 화면 고지 정책] 빈 이유를 다른 이유와 섞지 않는다 — "타입을 안 켜서"를 "권한 없음"이라고 말하면 거짓이 된다.
            EmptyText.Text = noTypeChecked
                ? L.T("Tuning_Pick_NoType", "타입을 하나 이상 켜세요 (프로시저·함수·패키지·트리거).")
                : allQueriesFailed
                    ? L.T("Tuning_Pick_AllFailed", "⛔ 목록을 못 읽었습니다. 아래 사유를 보세요 — \"없음\"이 아니라 \"못 봄\"입니다.")
                    : text.Length > 0
                        ? L.F("Tuning_Pick_NoMatch", "검색어 \"{0}\" 에 맞는 오브젝트가 없습니다.", text)
                        : L.T("Tuning_Pick_NoObjects", "이 스키마에는 볼 수 있는 PL/SQL 오브젝트가 없습니다 (권한이 있는 것만 보입니다).");
            EmptyPanel.Visibility = Visibility.Visible;
        }
        else EmptyPanel.Visibility = Visibility.Collapsed;
        UpdateFooter();
    }

    private void UpdateFooter()
    {
        var whole = ChkWholeSchema.IsChecked == true;
        // Counted over _all, so checked rows hidden by the search still count: 5 visible rows plus
        // 2 checked hidden ones shows "5개 중 2개 선택".
        var checkedCount = _all.Count(r => r.IsChecked);
        CountText.Text = whole ? L.F("Tuning_Pick_CountWhole", "이 스키마 {0}개", _all.Count)
                               : L.F("Tuning_Pick_Count", "{0}개 중 {1}개 선택", _rows.Count, checkedCount);
        // 스키마 전체 모드는 "고른 것" 이 아니라 "스키마 안의 전부" 다 — 버튼·확인 문구가 이걸 말해 줘야 한다.
        if (whole)
        {
            BtnAnalyze.Content = L.F("Tuning_Pick_AnalyzeWholeN", "스키마 전체 {0}개 분석", _all.Count);
            BtnAnalyze.IsEnabled = _all.Count > 0;
        }
        else if (checkedCount > 0)
        {
            BtnAnalyze.Content = L.F("Tuning_Pick_AnalyzeN", "선택한 {0}개 분석", checkedCount);
            BtnAnalyze.IsEnabled = true;
        }
        else
        {
            BtnAnalyze.Content = L.T("Tuning_Pick_AnalyzeNone", "고른 것 분석");
            // With nothing checked, the button stays enabled while rows are visible, so
            // Analyze_Click can fall back to the grid's selected rows.
            BtnAnalyze.IsEnabled = _rows.Count > 0;
        }
        if (_loading) BtnAnalyze.IsEnabled = false;
    }

    private async void SchemaCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        await LoadAsync();
    }

    private async void TypeFilter_Changed(object sender, RoutedEventArgs e)
    {
        // The type checkboxes start checked in XAML, so Checked fires inside InitializeComponent;
        // the IsLoaded test keeps that from starting loads before Window_Loaded runs the first
        // one.
        if (_suppress || !IsLoaded) return;
        await LoadAsync();
    }

    private async void Reload_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private void WholeSchema_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // 스키마 전체 모드면 체크가 의미가 없다 — 범위는 "이 스키마의 전부" 로 고정.
        ObjectGrid.IsReadOnly = ChkWholeSchema.IsChecked == true;
        UpdateFooter();
    }

    private void ObjectGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ObjectGrid.SelectedItem is not PlSqlPickRow row) return;
        // Takes only this row, ignoring checkboxes and whole-schema mode.
        SelectedTargets = new[] { row.ToTarget() };   // 더블클릭은 "이것 하나"
        DialogResult = true;
    }

    private void Analyze_Click(object sender, RoutedEventArgs e)
    {
        // 스키마 전체: 목록 전부(검색 필터와 무관). 아니면 체크한 것들.
        List<PlSqlPickRow> chosen;
        if (ChkWholeSchema.IsChecked == true)
        {
            chosen = _all.ToList();
        }
        else
        {
            // Checked rows come from _all, so rows hidden by the current search are analyzed too.
            chosen = _all.Where(r => r.IsChecked).ToList();

            // 체크 없이 줄만 골라 눌러도 분석되게 — 체크가 없으면 선택된 줄을 대상으로 삼는다.
            if (chosen.Count == 0)
                chosen = ObjectGrid.SelectedItems.OfType<PlSqlPickRow>().ToList();
        }
        // The dialog stays open and SelectedTargets keeps its previous value.
        if (chosen.Count == 0)
        {
            NoticeText.Text = L.T("Tuning_Pick_PickSomething", "분석할 오브젝트를 하나 이상 고르세요 (왼쪽 체크 또는 줄 더블클릭).");
            NoticeText.Visibility = Visibility.Visible;
            return;
        }

        SelectedTargets = chosen.Select(r => r.ToTarget()).ToList();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>
/// 스키마 전체/다건 튜닝에서 한 오브젝트가 어떻게 끝났는지 담는 행.
/// <para>
/// <see cref="Analyzed"/> 와 <see cref="Unreadable"/>(읽기 실패) 가 갈라지는 이유가 이 화면의 존재 이유다:
/// 한 줄로 합치면 "심각도 0건"이 "진짜 깨끗함"과 "못 읽어서 판정을 안 한 것"을 구분하지 못해,
/// 스키마 전체 결과가 통째로 거짓말이 된다.
/// </para>
/// </summary>
public sealed class PlSqlTuningBatchRow
{
    /// <summary>어느 오브젝트였는지.</summary>
    public required PlSqlTuningTarget Target { get; init; }

    /// <summary>분석에 성공했는지.</summary>
    public bool Analyzed { get; init; }

    /// <summary>소스 읽기에 실패했는지 (분석하지 않았고 — <see cref="Unsupported"/> 가 아니라 진짜 읽기 실패).</summary>
    public bool Unreadable { get; init; }

    /// <summary>PL/SQL 타입이 아니라 제외됐는지(테이블 등).
    /// <para>
    /// "못 읽음"(<see cref="Unreadable"/>)과 의미가 다르다: 여기는 "볼 수 없음"이 아니라
    /// "애초에 대상이 아닌 타입" — "미지원"으로 보여 준다.
    /// </para>
    /// </summary>
    public bool Unsupported { get; init; }

    // ── 심각도 집계 결과(Analyzed=true 일 때만 의미가 있다; 안 했으면 숫자 칸은 "—"로 "안 함"을 표시한다) ──

    /// <summary>전체 권고 건수.</summary>
    public int Total { get; init; }

    /// <summary>🔴 높음.</summary>
    public int High { get; init; }

    /// <summary>🟠 중간.</summary>
    public int Mid { get; init; }

    /// <summary>🟡 낮음.</summary>
    public int Low { get; init; }

    /// <summary>컴파일 오류가 났는지 (튜닝 분석은 됐어도 비고에 알린다).</summary>
    public bool HasCompileError { get; init; }

    /// <summary>권고 건수가 표시 상한에 닿아 잘렸는지.
    /// <para>
    /// 심각도 칸의 값은 <b>그 상한 안에서만</b> 세었다는 뜻이다 — 전건 합으로 읽히지 않도록
    /// 그 단서를 화면에 말한다.
    /// </para>
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>안 했으면 왜(읽기 실패·미지원일 때).</summary>
    public string? Reason { get; init; }

    /// <summary>오브젝트 이름.</summary>
    public string Name => Target.Name;

    /// <summary>오브젝트 타입.</summary>
    public string TypeText => Target.Type.ToString().ToUpperInvariant();

    /// <summary>전체 건수 셀 — 안 했으면 "—"("못 읽음·미지원"은 0건이 아니라 '안 함'이다).</summary>
    public string TotalText => Analyzed ? Total.ToString() : "—";

    /// <summary>🔴 높음 셀 — 0이면 "-", 안 했으면 "—".</summary>
    public string HighText => !Analyzed ? "—" : High > 0 ? High.ToString() : "-";

    /// <summary>🟠 중간 셀 — 0이면 "-".</summary>
    public string MidText => !Analyzed ? "—" : Mid > 0 ? Mid.ToString() : "-";

    /// <summary>🟡 낮음 셀 — 0이면 "-".</summary>
    public string LowText => !Analyzed ? "—" : Low > 0 ? Low.ToString() : "-";

    /// <summary>비고 — "왜 건수가 이 답인가"를 숨기지 않는다(깨끗함 / 안 함(분류) / 못 읽음(사유)).</summary>
    public string NoteText
    {
        get
        {
            // Unsupported is checked before Unreadable, so it wins if both are set.
            if (Unsupported)
                return L.T("Tuning_Unsupported", "— 미지원 (테이블·뷰는 대상이 아닙니다)");
            if (Unreadable)
                return L.T("Tuning_Unreadable", "⛔ 소스를 못 읽었습니다") + (string.IsNullOrWhiteSpace(Reason) ? string.Empty : " — " + Reason);
            if (!Analyzed)
                return Reason ?? L.T("Tuning_Batch_NotRun", "분석하지 않았습니다");

            // "Clean" appears only for an analyzed row with zero recommendations; later notes are
            // joined with " · ", e.g. Total 3, truncated, compile error gives the truncation note,
            // then the compile-error note.
            var note = Total == 0 ? L.T("Tuning_Batch_Clean", "깨끗함") : string.Empty;
            if (Truncated) note = (note.Length > 0 ? note + " · " : string.Empty) + L.T("Tuning_Batch_Truncated", "심각도 칸은 표시 상한 안에서만 셌습니다");
            if (HasCompileError) note = (note.Length > 0 ? note + " · " : string.Empty) + L.T("Tuning_Batch_CompileError", "⚠ 컴파일 오류");
            return note;
        }
    }
}

/// <summary>
/// 오브젝트 선택 목록의 한 줄 — 다건 선택은 <see cref="IsChecked"/>(체크박스) 로 한다.
/// </summary>
public sealed class PlSqlPickRow : INotifyPropertyChanged
{
    private readonly OracleObject _obj;
    private bool _isChecked;

    public PlSqlPickRow(OracleObject obj) => _obj = obj;

    /// <summary>다건 분석 대상의 체크박스.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        set { if (_isChecked == value) return; _isChecked = value; OnPropertyChanged(); }
    }

    public string Name => _obj.Name;
    public string Owner => _obj.Owner;
    public string TypeText => _obj.Type.ToString().ToUpperInvariant();

    /// <summary>INVALID 면 ⚠ 로 눈에 띄게.</summary>
    public string StatusText => string.Equals(_obj.Status, "INVALID", StringComparison.OrdinalIgnoreCase)
        ? "⚠ " + _obj.Status
        : _obj.Status;

    public string ChangedText => _obj.LastModified?.ToString("yyyy-MM-dd") ?? "—";

    public PlSqlTuningTarget ToTarget() => new(_obj.Owner ?? string.Empty, _obj.Name, _obj.Type);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
