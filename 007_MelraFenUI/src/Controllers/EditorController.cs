using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Folding;
using MelraFen.Abstractions;
using MelraFen.Core.SqlBuilder;
using MelraFen.Core.SqlEditing;
using MelraFen.UI.Controls;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;
using MelraFen.UI.ViewModels;

namespace MelraFen.UI.Controllers;

/// <summary>
/// 쿼리 탭 편집기의 단일 창구예요 — 탭 만들기·SQL 넣기·줄 이동·삽입, 자동완성 결선,
/// 코드 접기와 멀티 펜 켜고 끄기. 편집기(<see cref="SqlEditor"/>)는 선택된 쿼리 탭의 템플릿 안에만
/// 있어서, 탭이 막 바뀌었거나 막 만들어졌으면 배치가 끝난 뒤(Loaded 우선순위)에 손대요.
/// </summary>
public sealed class EditorController
{
    private readonly TabControl _tabs;
    private readonly MainViewModel _vm;
    private readonly Dispatcher _dispatcher;
    private readonly Func<ISqlDialect?> _dialect;
    private readonly MenuItem _multiPenItem;
    private readonly MenuItem _foldingItem;
    private readonly OracleFoldingStrategy _foldingStrategy = new();

    // 편집기별 접기 관리자 — 탭을 닫아 편집기가 사라지면 관리자도 함께 회수돼요.
    private readonly ConditionalWeakTable<SqlEditor, FoldingManager> _foldings = new();
    // 멀티 펜 입력 처리기를 건 편집기(두 번 걸지 않게).
    private readonly ConditionalWeakTable<SqlEditor, object> _multiPenHooked = new();
    private readonly DispatcherTimer _foldingTimer;
    private bool _foldingOn;
    private bool _multiPenOn;

    public EditorController(TabControl tabs, MainViewModel vm, Dispatcher dispatcher,
        Func<ISqlDialect?> dialect, MenuItem multiPenItem, MenuItem foldingItem)
    {
        _tabs = tabs ?? throw new ArgumentNullException(nameof(tabs));
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _dialect = dialect ?? throw new ArgumentNullException(nameof(dialect));
        _multiPenItem = multiPenItem ?? throw new ArgumentNullException(nameof(multiPenItem));
        _foldingItem = foldingItem ?? throw new ArgumentNullException(nameof(foldingItem));
        _multiPenItem.IsCheckable = false;
        _foldingItem.IsCheckable = false;
        _multiPenItem.IsChecked = false;
        _foldingItem.IsChecked = false;

        // 글을 고칠 때마다 접기 영역을 다시 계산하면 타자마다 전체를 훑으므로, 멈춘 뒤 한 번만 계산해요.
        _foldingTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        _foldingTimer.Tick += (_, _) =>
        {
            _foldingTimer.Stop();
            if (_foldingOn && CurrentEditor() is { } ed)
                UpdateFoldings(ed);
        };
    }

    // ───────────── 탭 ─────────────

    /// <summary>
    /// 새 쿼리 탭을 열고 SQL·제목·문서함 작업 id 를 넣어요. 연결이 없어 탭을 못 만들면 상태줄에 알리고 null.
    /// 문서함 작업에서 연 탭은 저장된 글 그대로라 변경 표시 없이 시작해요.
    /// </summary>
    public QueryTabViewModel? NewTab(string sql = "", string? header = null, string? workId = null)
    {
        int before = _vm.QueryTabs.Count;
        if (_vm.AddQueryTabCommand.CanExecute(null))
            _vm.AddQueryTabCommand.Execute(null);
        if (_vm.QueryTabs.Count == before || _vm.SelectedSqlTab is not { } tab)
        {
            _vm.StatusBar = L.T("Editor_NeedConnection", "먼저 데이터베이스에 연결해 주세요 — 쿼리 탭은 연결 위에서 열려요.");
            return null;
        }

        tab.SqlText = sql ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(header))
            tab.Title = header;
        tab.WorkspaceWorkId = workId;
        if (workId is not null)
            tab.MarkSaved();
        return tab;
    }

    /// <summary>
    /// SQL 을 편집기에 띄워요 — 지금 쿼리 탭이 비어 있으면 그 탭에, 글이 있으면 새 탭에 넣어
    /// 쓰던 글을 덮지 않아요. 넣은 탭(없으면 null)을 돌려줘요.
    /// </summary>
    public QueryTabViewModel? SetSql(string sql, string? title = null)
    {
        if (_vm.SelectedSqlTab is { } current && string.IsNullOrWhiteSpace(current.SqlText))
        {
            current.SqlText = sql ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(title))
                current.Title = title;
            return current;
        }
        return NewTab(sql, title);
    }

    // ───────────── 줄 이동 · 삽입 ─────────────

    /// <summary>지금 편집기에서 그 줄(1부터)로 가서 줄을 선택해요.</summary>
    public void GoToLine(int line) => WithEditor(ed => ed.GoToLine(line));

    /// <summary>그 줄(1부터)을 잠깐 강조해 눈에 띄게 해요.</summary>
    public void HighlightLine(int line) => WithEditor(ed =>
    {
        var doc = ed.Document;
        if (line <= 0 || line > doc.LineCount)
            return;
        var docLine = doc.GetLineByNumber(line);
        ed.ShowInsertHighlight(docLine.Offset, docLine.Length);
    });

    /// <summary>캐럿 위치에 글을 넣어요(삽입 종류에 따라 이어쓰기 쉼표가 붙어요).</summary>
    public void InsertAtCaret(string text, InsertKind kind)
    {
        if (CurrentEditor() is not { } ed)
        {
            ReportNoEditor();
            return;
        }
        ed.InsertAtCaret(text, kind);
    }

    /// <summary>함수 구문을 넣고 첫 인수 자리를 골라 둬요. 편집기가 없으면 false.</summary>
    public bool InsertFunctionSyntax(string syntax)
    {
        if (CurrentEditor() is not { } ed)
        {
            ReportNoEditor();
            return false;
        }
        ed.InsertFunctionTemplate(syntax);
        return true;
    }

    /// <summary>
    /// 도구 창이 편집기에 글을 넣을 때 쓰는 통로예요 — 넣는 순간의 쿼리 탭 편집기를 찾아요.
    /// 쿼리 탭이 하나도 없으면 null(도구 창은 넣기 단추를 감춰요).
    /// </summary>
    public Action<string>? TryGetInsertTextAction()
    {
        if (!_vm.QueryTabs.OfType<QueryTabViewModel>().Any())
            return null;
        return text => InsertAtCaret(text, InsertKind.Chunk);
    }

    /// <summary>
    /// 지금 편집기 글을 바꿔요 — 선택이 있으면 선택 부분만, 없으면 전체를 <paramref name="transform"/> 로.
    /// 문서에 한 번에 바꿔 넣어 되돌리기 한 번으로 돌아가요. 편집기가 없으면 false.
    /// </summary>
    public bool TransformText(Func<string, string> transform)
    {
        if (CurrentEditor() is not { } ed)
        {
            ReportNoEditor();
            return false;
        }
        var editor = ed.Editor;
        var doc = editor.Document;
        if (editor.SelectionLength > 0)
        {
            int start = editor.SelectionStart;
            var replaced = transform(editor.SelectedText);
            doc.Replace(start, editor.SelectionLength, replaced);
            editor.Select(start, replaced.Length);
        }
        else
        {
            int caret = editor.CaretOffset;
            doc.Replace(0, doc.TextLength, transform(doc.Text));
            editor.CaretOffset = Math.Min(caret, doc.TextLength);
        }
        return true;
    }

    /// <summary>
    /// 편집기 글을 바인딩으로 통째로 바꾸는 동작을 되돌리기 가능한 범위 안에서 돌려요
    /// (편집기가 없으면 그대로 돌려요).
    /// </summary>
    public void RunUndoable(Action action)
    {
        if (CurrentEditor() is { } ed)
        {
            using (ed.PreserveUndoScope())
                action();
            return;
        }
        action();
    }

    // ───────────── 자동완성 결선 ─────────────

    /// <summary>지금 쿼리 탭 편집기에 자동완성(테이블 목록·방언·컬럼 조회·상태 보고)을 걸어요.</summary>
    public void WireCompletion() => AfterLayout(ed => Wire(ed, resetColumns: false));

    /// <summary>연결 직후 — 새 연결의 목록으로 다시 걸어요.</summary>
    public void EnsureCompletionWired() => AfterLayout(ed => Wire(ed, resetColumns: true));

    /// <summary>활성 연결이 바뀌면 앞 연결의 컬럼 캐시를 버리고 다시 걸어요.</summary>
    public void RewireForActiveConnection() => AfterLayout(ed => Wire(ed, resetColumns: true));

    /// <summary>탭이 바뀌면 새 편집기에 코드 접기·멀티 펜 상태를 맞춰요.</summary>
    public void OnQueryTabChanged() => AfterLayout(ApplyModes);

    private void Wire(SqlEditor ed, bool resetColumns)
    {
        ed.SetCompletionTables(_vm.GetTableNames(), resetColumns);
        if (_dialect() is { } dialect)
            ed.SetCompletionDialect(dialect);
        ed.StatusReporter = text => _vm.StatusBar = text;
        ed.ColumnResolver = ResolveColumnsAsync;
    }

    /// <summary>"소유자.테이블" 또는 "테이블" 의 컬럼 이름을 지금 연결의 카탈로그에서 읽어요.</summary>
    private async Task<IReadOnlyList<string>> ResolveColumnsAsync(string table)
    {
        if (_vm.ObjectRepo is not { } repo)
            return Array.Empty<string>();
        var name = QualifiedName.Split(table);
        var columns = await repo.GetColumnsAsync(name.Name.ToUpperInvariant(), name.Owner?.ToUpperInvariant());
        return columns.Select(c => c.ColumnName).ToList();
    }

    // ───────────── 코드 접기 · 멀티 펜 ─────────────

    /// <summary>코드 접기(PROCEDURE·FUNCTION·BEGIN…END 블록) 켜고 끄기.</summary>
    public void ToggleFolding()
    {
        _foldingOn = !_foldingOn;
        _foldingItem.IsChecked = _foldingOn;
        if (CurrentEditor() is { } ed)
            ApplyModes(ed);
        _vm.StatusBar = _foldingOn
            ? L.T("Editor_Folding_On", "코드 접기를 켰어요.")
            : L.T("Editor_Folding_Off", "코드 접기를 껐어요.");
    }

    /// <summary>
    /// 멀티 펜 켜고 끄기 — 켜 두면 여러 줄을 고른 채 타자하면 고른 줄마다 같은 칸에 함께 써져요.
    /// </summary>
    public void ToggleMultiPen()
    {
        _multiPenOn = !_multiPenOn;
        _multiPenItem.IsChecked = _multiPenOn;
        if (CurrentEditor() is { } ed)
            ApplyModes(ed);
        _vm.StatusBar = _multiPenOn
            ? L.T("Editor_MultiPen_On", "멀티 펜을 켰어요 — 여러 줄을 고른 채 쓰면 줄마다 같은 칸에 써져요.")
            : L.T("Editor_MultiPen_Off", "멀티 펜을 껐어요.");
    }

    private void ApplyModes(SqlEditor ed)
    {
        if (_foldingOn)
        {
            UpdateFoldings(ed);
            ed.Document.TextChanged -= Document_TextChangedForFolding;
            ed.Document.TextChanged += Document_TextChangedForFolding;
        }
        else if (_foldings.TryGetValue(ed, out var manager))
        {
            ed.Document.TextChanged -= Document_TextChangedForFolding;
            FoldingManager.Uninstall(manager);
            _foldings.Remove(ed);
        }

        // 입력 처리기는 한 번만 걸고, 켜짐 여부는 처리기가 입력 때마다 봐요.
        if (_multiPenOn && !_multiPenHooked.TryGetValue(ed, out _))
        {
            ed.TextArea.TextEntering += MultiPen_TextEntering;
            _multiPenHooked.Add(ed, new object());
        }
    }

    private void UpdateFoldings(SqlEditor ed)
    {
        if (!_foldings.TryGetValue(ed, out var manager))
        {
            manager = FoldingManager.Install(ed.TextArea);
            _foldings.Add(ed, manager);
        }
        manager.UpdateFoldings(_foldingStrategy.CreateNewFoldings(ed.Document), -1);
    }

    private void Document_TextChangedForFolding(object? sender, EventArgs e)
    {
        _foldingTimer.Stop();
        _foldingTimer.Start();
    }

    private void MultiPen_TextEntering(object sender, TextCompositionEventArgs e)
    {
        if (!_multiPenOn || string.IsNullOrEmpty(e.Text) || e.Text == "\r" || e.Text == "\n")
            return;
        if (CurrentEditor() is not { } ed || !ReferenceEquals(ed.TextArea, sender))
            return;
        var editor = ed.Editor;
        if (editor.SelectionLength == 0)
            return;
        var doc = editor.Document;
        var first = doc.GetLineByOffset(editor.SelectionStart);
        var last = doc.GetLineByOffset(editor.SelectionStart + editor.SelectionLength);
        if (first.LineNumber == last.LineNumber)
            return;

        // 고른 첫 줄의 칸 위치에, 고른 줄마다 같은 글을 넣어요. 짧은 줄은 줄 끝에 넣어요.
        int column = editor.SelectionStart - first.Offset;
        var lines = new List<string>();
        for (int n = first.LineNumber; n <= last.LineNumber; n++)
        {
            var line = doc.GetLineByNumber(n);
            var text = doc.GetText(line.Offset, line.Length);
            int at = Math.Min(column, text.Length);
            lines.Add(text.Insert(at, e.Text));
        }
        var block = string.Join("\n", lines);
        // 줄 끝 표시는 문서의 것(첫 줄의 줄바꿈)을 따라요.
        var newline = first.DelimiterLength == 2 ? "\r\n" : "\n";
        if (newline != "\n")
            block = block.Replace("\n", newline);
        doc.Replace(first.Offset, last.EndOffset - first.Offset, block);
        // 다음 글자도 같은 줄들에 이어 쓰도록, 넣은 자리 뒤부터 같은 줄들을 다시 골라 둬요.
        var newFirst = doc.GetLineByNumber(first.LineNumber);
        var newLast = doc.GetLineByNumber(last.LineNumber);
        int selStart = newFirst.Offset + Math.Min(column + e.Text.Length, newFirst.Length);
        int selEnd = newLast.Offset + Math.Min(column + e.Text.Length, newLast.Length);
        editor.Select(selStart, Math.Max(0, selEnd - selStart));
        e.Handled = true;
    }

    // ───────────── 편집기 찾기 ─────────────

    /// <summary>선택된 쿼리 탭의 편집기예요(탭 내용이 아직 그려지지 않았으면 null).</summary>
    private SqlEditor? CurrentEditor()
    {
        if (_vm.SelectedSqlTab is not { } tab)
            return null;
        return FindEditor(_tabs, tab);
    }

    private static SqlEditor? FindEditor(DependencyObject root, QueryTabViewModel tab)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is SqlEditor ed && ReferenceEquals(ed.DataContext, tab))
                return ed;
            if (FindEditor(child, tab) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>편집기가 있으면 바로, 없으면(탭이 막 만들어짐) 배치가 끝난 뒤 한 번 더 찾아 돌려요.</summary>
    private void WithEditor(Action<SqlEditor> action)
    {
        if (CurrentEditor() is { } ed)
        {
            action(ed);
            return;
        }
        AfterLayout(action);
    }

    private void AfterLayout(Action<SqlEditor> action)
    {
        _dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (CurrentEditor() is { } ed)
                action(ed);
        }));
    }

    private void ReportNoEditor()
        => _vm.StatusBar = L.T("Editor_NoQueryTab", "열린 쿼리 탭이 없어요 — 먼저 쿼리 탭을 여세요.");
}
