using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Search;
using MelraFen.Abstractions;
using MelraFen.UI.Themes;
using MelraFen.UI.Settings;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.SqlEditing;
using System.Windows.Threading;

namespace MelraFen.UI.Controls;

public partial class SqlEditor : UserControl
{
    /// <summary>
    /// 방금 삽입한 구간의 배경 강조 렌더러.
    /// 줄 안의 부분 범위(span)를 칠하기 위해 AvalonEdit
    /// <see cref="IBackgroundRenderer"/> 로 구현되어 있고,
    /// 문서가 바뀌면 변경 내용을 전달받는다.
    /// </summary>
    private InsertHighlightRenderer? _insertHighlight;

    /// <summary>
    /// The document whose Changed event is attached, kept so it can be detached when another
    /// document is swapped in.
    /// </summary>
    private ICSharpCode.AvalonEdit.Document.TextDocument? _watchedDocument;

    /// <summary>
    /// Reentrancy guard shared by Editor.TextChanged and OnTextChanged. Without it, copying editor
    /// text into the Text property would write the same text back into the editor.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// When true, a Text property change goes into the document through Document.Replace instead of
    /// the TextEditor.Text setter. In AvalonEdit that setter clears the undo stack, so Replace
    /// keeps the change undoable.
    /// </summary>
    private bool _preserveUndoOnTextChange;
    private CompletionWindow? _completionWindow;

    // Oracle SQL 전용 AvalonEdit 구문 강조.
    // Resources/Oracle-SQL.xshd 를 임베디드 리소스로 로드해 정적으로 캐시한다.
    // 로드 실패 시 AvalonEdit 의 기본 "SQL" 강조를 fallback 으로 쓴다.
    private static IHighlightingDefinition? _oracleSqlHighlighting;

    // 개념 힌트 배너 상태
    private bool _conceptDismissed;

    /// <summary>
    /// 편집기 삽입 체인 상태.
    /// 순수 체인 코어(<see cref="EditorInsertChain"/>)에 넘기는 상태이며,
    /// 채택된 삽입마다 갱신된다.
    /// </summary>
    private ChainState _lastChain;

    /// <summary>
    /// Last version object seen by DocVersion. A different instance means the document changed
    /// since the previous call.
    /// </summary>
    private ICSharpCode.AvalonEdit.Document.ITextSourceVersion? _knownVersion;

    /// <summary>
    /// Counter returned by DocVersion. It only grows, so a stored ChainState version matches only
    /// while no edit has happened in between.
    /// </summary>
    private int _docVersion;

    // 공백 설정 폴백 경고는 한 번만 보고한다.
    private bool _spacingFallbackReported;
    private ISelectionSourceHost? _selectionHost;
    private DispatcherTimer? _selectionNotifyTimer;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public System.Windows.Input.ICommand? ExecuteCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(ExecuteCommandProperty);
        set => SetValue(ExecuteCommandProperty, value);
    }

    public System.Windows.Input.ICommand? ExplainCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(ExplainCommandProperty);
        set => SetValue(ExplainCommandProperty, value);
    }

    /// <summary>
    /// Oracle SQL 전용 구문 강조 정의를 로드(정적 캐시).
    /// 임베디드 .xshd 가 없거나 파싱 실패 시 AvalonEdit 기본 "SQL"로 폴백한다.
    /// </summary>
    private static IHighlightingDefinition LoadOracleSqlHighlighting()
    {
        // The definition is cached once per process and shared by all editors, including the
        // fallback definition.
        if (_oracleSqlHighlighting != null)
            return _oracleSqlHighlighting;

        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        const string resourceName = "MelraFen.UI.Resources.Oracle-SQL.xshd";
        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            _oracleSqlHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
            return _oracleSqlHighlighting;
        }

        try
        {
            using var reader = new System.Xml.XmlTextReader(stream);
            _oracleSqlHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        }
        catch
        {
            _oracleSqlHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
        }
        return _oracleSqlHighlighting;
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(SqlEditor),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    public static readonly DependencyProperty ExecuteCommandProperty =
        DependencyProperty.Register(nameof(ExecuteCommand), typeof(System.Windows.Input.ICommand), typeof(SqlEditor));

    public static readonly DependencyProperty ExplainCommandProperty =
        DependencyProperty.Register(nameof(ExplainCommand), typeof(System.Windows.Input.ICommand), typeof(SqlEditor));

    /// <summary>
    /// 삽입 강조 구간. 강조 렌더러가 아직 만들어지지 않았으면
    /// 빈 구간과 보이지 않는 상태를 돌려준다.
    /// </summary>
    public HighlightSpan InsertHighlightSpan =>
        _insertHighlight?.Span ?? default(HighlightSpan);

    public bool InsertHighlightVisible => _insertHighlight?.IsShowing ?? false;

    public double InsertHighlightOpacity =>
        _insertHighlight?.CurrentOpacity ?? 0.0;

    public void ShowInsertHighlight(int offset, int length)
    {
        // A zero or negative length shows nothing. This also covers an empty InsertText.
        if (length <= 0)
            return;
        EnsureInsertHighlight();
        _insertHighlight?.Show(offset, length);
    }

    private void EnsureInsertHighlight()
    {
        var view = Editor?.TextArea?.TextView;
        if (view == null)
            return;
        // The renderer and the DocumentChanged subscription are created once per editor. Later
        // calls only re-check which document is watched.
        if (_insertHighlight == null)
        {
            _insertHighlight = new InsertHighlightRenderer(view);
            view.BackgroundRenderers.Add(_insertHighlight);
            view.DocumentChanged += (_, _) => WatchDocument();
        }
        WatchDocument();
    }

    private void WatchDocument()
    {
        var doc = Editor?.Document;
        // Returning for an already watched document keeps the Changed handler from being attached
        // twice.
        if (ReferenceEquals(doc, _watchedDocument))
            return;
        if (_watchedDocument != null)
            _watchedDocument.Changed -= Document_ChangedForHighlight;
        _watchedDocument = doc;
        if (_watchedDocument != null)
            _watchedDocument.Changed += Document_ChangedForHighlight;
        // Offsets in the old span belong to the previous document, so the highlight is dropped on
        // any swap.
        _insertHighlight?.Clear();
    }

    private void Document_ChangedForHighlight(object? sender, DocumentChangeEventArgs e)
    {
        _insertHighlight?.OnDocumentChanged(e);
    }

    private readonly AutoCompleteProvider _autoComplete = new();
    private string _lastConceptKw = "";

    public SqlEditor()
    {
        InitializeComponent();
        SearchPanel.Install(Editor);

        // SQL 구문 강조 (Oracle SQL 전용. 리소스 실패 시 기본 SQL 폴백)
        Editor.SyntaxHighlighting = LoadOracleSqlHighlighting();

        // 현재 줄 강조 (#4EC9B0 teal)
        Editor.Options.HighlightCurrentLine = true;
        Editor.TextArea.TextView.CurrentLineBackground =
            new SolidColorBrush(Color.FromArgb(40, 78, 201, 176)); // #284EC9B0 — teal 약한 강조
        Editor.TextArea.TextView.CurrentLineBorder =
            new Pen(new SolidColorBrush(Color.FromArgb(85, 78, 201, 176)), 1); // #554EC9B0 1px 테두리

        // Editor edits flow out into the Text property. The guard stops OnTextChanged from pushing
        // them back in.
        Editor.TextChanged += (_, _) =>
        {
            if (_updating)
                return;

            _updating = true;
            Text = Editor.Text;
            _updating = false;
            UpdatePlaceholderVisibility();
        };

        Editor.PreviewKeyDown += Editor_PreviewKeyDown;
        Editor.TextArea.TextEntered += TextArea_TextEntered;
        Editor.TextArea.TextEntering += TextArea_TextEntering;

        // 드래그 앤 드롭으로 텍스트 삽입
        Editor.Drop += Editor_Drop;

        // 캐럿 위치 변경 시 문법 개념 힌트
        Editor.TextArea.Caret.PositionChanged += (_, _) => UpdateConceptHint();

        // 우클릭 시 캐럿을 클릭 위치로 이동한 뒤 컨텍스트 메뉴를 연다.
        Editor.PreviewMouseRightButtonDown += Editor_PreviewMouseRightButtonDown;

        // DataContext 가 셀렉션 호스트면 선택 텍스트 제공자를 연결하고,
        // 이전 호스트에서는 연결을 끊는다.
        DataContextChanged += (_, e) =>
        {
            // The old host loses its provider, so it cannot read this editor's selection after the
            // switch.
            if (e.OldValue is ISelectionSourceHost oldHost)
            {
                oldHost.SelectedTextProvider = null;
                if (ReferenceEquals(_selectionHost, oldHost))
                    _selectionHost = null;
            }
            if (e.NewValue is ISelectionSourceHost newHost)
            {
                newHost.SelectedTextProvider = () => CurrentSelectionOrNull();
                _selectionHost = newHost;
                // Notify at once so the new host picks up the current selection without waiting
                // for a change.
                newHost.OnSelectionChanged();
            }
        };
        Editor.TextArea.SelectionChanged += (_, _) => NotifySelectionChangedDebounced();
        Editor.TextChanged += (_, _) => NotifySelectionChangedDebounced();

        // 폰트 매니저 변경 시 편집기 다시그리기
        Themes.FontManager.FontsChanged += OnFontsChanged;
        // FontsChanged is a static event. Detaching on Unloaded stops it from holding this
        // control.
        Unloaded += (_, _) => Themes.FontManager.FontsChanged -= OnFontsChanged;
    }

    private void OnFontsChanged(object? sender, EventArgs e)
    {
        Editor.TextArea.TextView.Redraw();
    }

    /// <summary>캐럿 위치 기반 문법 개념 힌트 업데이트.</summary>
    private void UpdateConceptHint()
    {
        var sql = Editor.Document.Text;
        // An empty document also forgets the last keyword, so the same keyword shows its hint
        // again once text returns.
        if (string.IsNullOrEmpty(sql))
        {
            ConceptHintBorder.Visibility = System.Windows.Visibility.Collapsed;
            _lastConceptKw = "";
            return;
        }

        var caret = Editor.CaretOffset;
        var hint  = SqlConceptHints.Find(sql, caret);
        var kw    = hint?.Keyword ?? "";

        // 같은 키워드면 그대로 두고, 키워드가 바뀌면 dismiss 리셋
        if (kw == _lastConceptKw)
            return;
        _conceptDismissed = false;
        _lastConceptKw    = kw;

        if (hint == null || _conceptDismissed)
        {
            ConceptHintBorder.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        ConceptIcon.Text    = hint.Icon;
        ConceptKeyword.Text = hint.Keyword;
        ConceptKeyword.Foreground = ParseColor(hint.ColorHex);
        // 개념 설명을 언어 테이블에서 찾는다.
        ConceptDesc.Text    = L.T(hint.ResourceKey, hint.FallbackDescription);
        ConceptHintBorder.Visibility = System.Windows.Visibility.Visible;
    }

    private static SolidColorBrush ParseColor(string hex)
    {
        // An unparsable colour string yields gray instead of throwing.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return System.Windows.Media.Brushes.Gray; }
    }

    private void ConceptDismiss_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _conceptDismissed = true;
        ConceptHintBorder.Visibility = System.Windows.Visibility.Collapsed;
    }
    public void SetCompletionTables(IEnumerable<string> tables, bool resetColumnCache = false)
    {
        if (resetColumnCache)
            _autoComplete.ClearColumns();
        _autoComplete.ReplaceTables(tables);
    }

    /// <summary>
    /// 호스트 결과 창의 방언을 자동완성에 반영한다.
    /// </summary>
    public void SetCompletionDialect(ISqlDialect dialect)
        => _autoComplete.SetDialect(dialect);

    /// <summary>편집기 삽입 상태 보고 — 호스트가 상태바에 연결한다.</summary>
    public Action<string>? StatusReporter { get; set; }

    /// <summary>
    /// 본문 삽입 공백 설정 — null 이면 전역 설정값
    /// (AppSettings.EditorInsertSpacing)을 삽입 시점에 읽는다.
    /// </summary>
    public string? SpacingSetting { get; set; }

    /// <summary>
    /// 체인 쉼표 설정 —
    /// null 이면 전역 설정값(AppSettings.EditorAutoComma)을 삽입
    /// 시점에 읽는다.
    /// </summary>
    public bool? AutoCommaSetting { get; set; }

    /// <summary>캐럿 위치에 텍스트 삽입.</summary>
    public void InsertAtCaret(string text)
        => InsertAtCaret(text, InsertKind.Chunk);

    /// <summary>삽입 종류를 함께 넘기는 캐럿 삽입 — 체인 이어쓰기에 참여한다.</summary>
    public void InsertAtCaret(string text, InsertKind kind)
    {
        if (string.IsNullOrEmpty(text))
            return;
        Insert(text, Editor.CaretOffset, kind, chainAllowed: true);
        Editor.Focus();
    }

    /// <summary>드롭 위치로 삽입(오프셋 명시).</summary>
    public void InsertAtOffset(string text, int offset)
    {
        if (string.IsNullOrEmpty(text))
            return;
        Insert(text, offset, InsertKind.Chunk, chainAllowed: false);
    }

    /// <summary>
    /// 편집기 삽입의 단일 창구 — 체인 프리픽스와
    /// 병합 경계(앞·뒤가 식별자 문자) 공백 보강을 적용한 뒤 삽입한다.
    /// </summary>
    private void Insert(string text, int offset, InsertKind kind, bool chainAllowed)
    {
        var doc = Editor.Document;
        // An out-of-range offset falls back to the caret instead of throwing.
        if (offset < 0 || offset > doc.TextLength)
            offset = Editor.CaretOffset;

        // 병합 판정: 삽입 지점의 좌/우 이웃 문자.
        var before = offset > 0 ? doc.GetCharAt(offset - 1) : (char?)null;
        var after = offset < doc.TextLength ? doc.GetCharAt(offset) : (char?)null;
        // 체인이 허용된 삽입에만 프리픽스를 붙인다.
        var prefix = chainAllowed
            ? EditorInsertChain.Prefix(
                _lastChain, offset, DocVersion(), kind, before, AutoComma)
            : "";
        // The pads depend on both neighbours and on the prefix. The spacing mode is read fresh for
        // every insert.
        var (lead, trail) = EditorInsertPayload.Pads(
            before, text, after, prefix, SpacingMode);
        // A single Insert call, so prefix, pads and text enter the document as one change.
        doc.Insert(offset, prefix + lead + text + trail);
        // The caret lands after the text but before the trailing pad. With prefix 2, lead 1, text
        // 3 and trail 1 characters, the caret ends at offset + 6 and the highlight below covers 7
        // characters.
        Editor.CaretOffset = offset + prefix.Length + lead.Length + text.Length;

        // 채택된 삽입마다 체인 상태 갱신(캐럿 끝 + 문서 버전)
        _lastChain = new ChainState(
            Editor.CaretOffset, DocVersion(), kind, true);

        // 방금 넣은 구간만 잠깐 강조 표시한다.
        ShowInsertHighlight(offset, prefix.Length + lead.Length + text.Length + trail.Length);
        StatusReporter?.Invoke(L.F("Status_InsertedToEditor", "편집기에 넣었어요 — {0}", Shorten(text)));
    }

    /// <summary>편집기 문서 버전(체인 무효화용).
    /// AvalonEdit 가 버전 객체를 안 주는 경우 호출마다 새 버전을 낸다.</summary>
    private int DocVersion()
    {
        var v = Editor.Document?.Version;
        // Without a version object every call yields a new number, so a stored chain state can
        // never match.
        if (v == null)
            return ++_docVersion;
        if (!ReferenceEquals(v, _knownVersion))
        {
            _knownVersion = v;
            _docVersion++;
        }
        return _docVersion;
    }

    /// <summary> 상태 표시줄 안내용 — 삽입 텍스트를 한 줄짜리 짧은 표시로
    /// 줄인다(표시 전용, 실제 삽입에는 무영향).</summary>
    private static string Shorten(string text)
    {
        var firstLine = text.IndexOfAny(new[] { '\r', '\n' });
        var line = firstLine >= 0 ? text.Substring(0, firstLine) : text;
        // Only the first line is shown, cut to 24 characters. A 30-character line shows its first
        // 24 characters followed by "…".
        return line.Length <= 24 ? line : line[..24] + "…";
    }

    /// <summary>체인 쉼표 삽입 여부: 인스턴스값(호스트 지정)
    /// 우선, 없으면 전역 설정값.</summary>
    private bool AutoComma => AutoCommaSetting
        ?? AppSettings.Instance.EditorAutoComma;

    private EditorSpacingMode SpacingMode
    {
        get
        {
            var raw = SpacingSetting ?? AppSettings.Instance.EditorInsertSpacing;
            var mode = EditorInsertPayload.ParseMode(raw, out var recognized);
            // The warning is raised at most once per editor, but an unrecognised value falls back
            // to the parsed default on every read.
            if (!recognized && !_spacingFallbackReported)
            {
                _spacingFallbackReported = true;
                StatusReporter?.Invoke(L.F(
                    "Status_InsertSpacingFallback",
                    "⚠ 공백 설정 값 '{0}' 을 몰라서 기본값(MergeGuard)으로 되돌렸어요.",
                    raw ?? ""));
            }
            return mode;
        }
    }

    private void Editor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // 실행 단축키: F5 / Ctrl+Enter
        if (e.Key == Key.F5 || (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control))
        {
            if (ExecuteCommand?.CanExecute(null) == true)
                ExecuteCommand.Execute(null);
            // Marked handled even when no command runs, so Ctrl+Enter never inserts a newline.
            e.Handled = true;
            return;
        }

        // 실행 계획 단축키: F6
        if (e.Key == Key.F6)
        {
            if (ExplainCommand?.CanExecute(null) == true)
                ExplainCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+Space: 자동완성
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ShowCompletion(forceAll: true);
            e.Handled = true;
        }
    }

    // ── 컬럼 자동완성 계층 ───────────────────────────────────────────

    /// <summary>컬럼 목록이 캐시에 없을 때 채울 확인 함수.
    /// 예외가 나면 목록을 띄우지 않고 이유를 상태로 보고한다.</summary>
    public Func<string, System.Threading.Tasks.Task<IReadOnlyList<string>>>? ColumnResolver { get; set; }

    private void TextArea_TextEntered(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // 점(.) 입력 시 컬럼 자동완성 트리거
        if (e.Text == ".")
        {
            ShowColumnCompletion();
            return;
        }

        // 일반 입력마다 자동완성
        if (e.Text.Length == 1 && (char.IsLetterOrDigit(e.Text[0]) || e.Text[0] == '_'))
        {
            ShowCompletion(false);
        }
    }

    /// <summary>
    /// 식별자 문자가 아닌 입력이 오면 열린 자동완성 창의 선택을 먼저 확정한다.
    /// </summary>
    private void TextArea_TextEntering(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // A character outside letters, digits and '_' (a space, comma or parenthesis) first
        // commits the selected completion, then is entered after it.
        if (_completionWindow != null && e.Text.Length > 0 && !char.IsLetterOrDigit(e.Text[0]) && e.Text[0] != '_')
        {
            _completionWindow.CompletionList.RequestInsertion(e);
        }
    }

    /// <summary>현재 커서 직전 qualifier 기준으로 컬럼 자동완성 창 표시.</summary>
    private async void ShowColumnCompletion()
    {
        // 점 바로 앞 단어 추출
        var dotOffset = Editor.CaretOffset - 1; // 점 위치
        // The dot was just typed, so it sits one before the caret, and the qualifier is read from
        // the text in front of it.
        var word = SqlAliasResolver.ExtractQualifier(Editor.Text, dotOffset);
        if (string.IsNullOrEmpty(word)) return;

        var sql = Editor.Text;
        var cols = _autoComplete.GetColumnCompletions(word, sql);

        // 캐시에 없으면 확인 함수로 채운 뒤 한 번 더 본다.
        if (cols.Count == 0 && ColumnResolver != null)
        {
            // An alias is mapped to its table. If it cannot be resolved, the qualifier itself is
            // used as the table name.
            var table = SqlAliasResolver.Resolve(word, sql) ?? word;
            try
            {
                var fetched = await ColumnResolver(table);
                if (fetched.Count > 0)
                {
                    // Columns are cached under the resolved table name. A later dot on the same
                    // alias or table finds them without calling the resolver again.
                    _autoComplete.SetColumns(table, fetched);
                    cols = _autoComplete.GetColumnCompletions(word, sql);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is silent: no list and no status message.
                return;
            }
            catch (Exception ex)
            {
                // 예외를 빈 목록으로 접지 않고 이유별 문구로 안내.
                var (resourceKey, fallback, arguments) = ColumnLookupFailure.Describe(table, ex);
                StatusReporter?.Invoke(L.F(
                    resourceKey,
                    fallback,
                    arguments));
                return;
            }

            // 조회하는 동안 캐럿이 옮겨졌으면 창을 만들지 않는다.
            if (Editor.CaretOffset != dotOffset + 1) return;
        }

        if (cols.Count == 0) return;

        _completionWindow?.Close();
        _completionWindow = new CompletionWindow(Editor.TextArea);
        foreach (var item in cols)
            _completionWindow.CompletionList.CompletionData.Add(item);
        // Clearing the field on close lets TextEntering and the next completion request see that
        // no list is open.
        _completionWindow.Closed += (_, _) => _completionWindow = null;
        _completionWindow.Show();
    }

    private void ShowCompletion(bool forceAll)
    {
        // 점(.)을 입력한 직후라면 컬럼 자동완성
        if (Editor.CaretOffset > 0 && Editor.Document.GetCharAt(Editor.CaretOffset - 1) == '.')
        {
            ShowColumnCompletion();
            return;
        }

        var word = GetCurrentWord();
        // Typing needs at least two characters before a list appears. Ctrl+Space shows one for any
        // word, even an empty one.
        if (!forceAll && word.Length < 2) return;

        var allItems = _autoComplete.GetCompletions(word).ToList();
        if (!allItems.Any()) return;

        if (_completionWindow != null)
        {
            _completionWindow.Close();
            _completionWindow = null;
        }

        _completionWindow = new CompletionWindow(Editor.TextArea);

        var data = _completionWindow.CompletionList.CompletionData;
        foreach (var item in allItems) data.Add(item);

        _completionWindow.Closed += (_, _) => _completionWindow = null;
        _completionWindow.Show();
    }

    private string GetCurrentWord()
    {
        var offset = Editor.CaretOffset;
        var doc = Editor.Document;
        if (offset == 0) return string.Empty;

        int start = offset - 1;
        // The character right before the caret is always taken. Scanning then extends left only
        // over letters, digits and '_'. With "SELECT em" and the caret at the end, the word is
        // "em".
        while (start > 0 && (char.IsLetterOrDigit(doc.GetCharAt(start - 1)) || doc.GetCharAt(start - 1) == '_'))
            start--;

        return doc.GetText(start, offset - start);
    }

    /// <summary>코드 블록 내용을 편집기에 현재 커서 위치에 삽입한다.</summary>
    public void InsertText(string text)
    {
        // This path skips spacing and chaining: the text goes in exactly as given and the chain
        // state is left untouched.
        var caret = Editor.CaretOffset;
        Editor.Document.Insert(Editor.CaretOffset, text);
        Editor.CaretOffset = caret + text.Length;
        ShowInsertHighlight(caret, text.Length);
        Editor.Focus();
    }

    /// <summary>
    /// 함수 카탈로그의 코드 템플릿(<c>SELECT f(인수) FROM dual;</c> 등)을
    /// 편집기에 넣는다:
    /// 템플릿을 본문에 삽입하고 첫 괄호 안(인수 자리)을 선택해 바로 인수를 칠 수 있게 한다.
    /// 괄호가 없는 템플릿은 캐럿을 끝에 두고 삽입 구간을 강조한다.
    /// </summary>
    public void InsertFunctionTemplate(string syntax)
    {
        if (string.IsNullOrEmpty(syntax))
            return;

        var caret = Editor.CaretOffset;
        Editor.Document.Insert(caret, syntax);

        // Inserting "SELECT f(x) FROM dual;" at 10 gives open 8 and close 10, so the selection
        // spans 19 to 20 and covers "x". For "f()" the range is empty and the caret goes between
        // the parentheses. With '(' but no ')' the selection runs to the end of the template.
        var open = syntax.IndexOf('(');
        if (open >= 0)
        {
            var close = syntax.IndexOf(')', open + 1);
            var selStart = caret + open + 1;
            var selEnd = close > open ? caret + close : caret + syntax.Length;
            if (selEnd > selStart)
            {
                Editor.CaretOffset = selEnd;
                Editor.Select(selStart, selEnd - selStart);
            }
            else
            {
                Editor.CaretOffset = selStart;
                ShowInsertHighlight(caret, syntax.Length);
            }
        }
        else
        {
            Editor.CaretOffset = caret + syntax.Length;
            ShowInsertHighlight(caret, syntax.Length);
        }

        Editor.Focus();
    }

    // 드래그 앤 드롭으로 텍스트 삽입
    private void Editor_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.Text))
            return;

        var dropped = e.Data.GetData(System.Windows.DataFormats.Text) as string ?? "";
        if (string.IsNullOrEmpty(dropped))
            return;

        var point = e.GetPosition(Editor);
        var pos = Editor.GetPositionFromPoint(point);
        // A drop that maps to no text position goes to the caret.
        var offset = pos.HasValue
            ? Editor.Document.GetOffset(pos.Value.Line, pos.Value.Column)
            : Editor.CaretOffset;

        // Drops get merge-boundary spacing but never continue an insert chain.
        InsertAtOffset(dropped, offset);
        e.Handled = true;
    }

    private void EditorUndo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Editor.Undo();
        Editor.Focus();
    }

    private void EditorRedo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Editor.Redo();
        Editor.Focus();
    }

    private void EditorCut_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Editor.Cut();
        Editor.Focus();
    }

    private void EditorCopy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Editor.Copy();
        Editor.Focus();
    }

    private void EditorPaste_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Editor.Focus();
        Editor.Paste();
    }

    private void EditorSelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Editor.SelectAll();
        Editor.Focus();
    }

    // SQL 정리 — MainWindow.FormatSqlFromEditor 로 위임.
    // 우클릭 메뉴 "SQL 정리" 클릭 시: 캐럿 위치 보존 + 리포매팅 → 캐럿 복원.
    // 캐럿 인덱스는 텍스트 길이 넘지 않도록 cap 처리.
    private void EditorFormatSql_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var caret = Editor.CaretOffset;
        // Inside the scope the formatted text arrives through Document.Replace, so formatting can
        // be undone. The flag is restored when the scope ends.
        using (PreserveUndoScope())
        {
            if (Window.GetWindow(this) is MainWindow main)
                main.FormatSqlFromEditor();
        }
        // Formatting may shorten the text. Clamping keeps the restored caret inside the document.
        Editor.CaretOffset = Math.Min(caret, Editor.Document.TextLength);
        Editor.ScrollToLine(Editor.TextArea.Caret.Line);
    }

    internal IDisposable PreserveUndoScope()
    {
        return new UndoScope(this);
    }

    /// <summary>
    /// Saves the previous flag value and restores it on Dispose, so a nested scope leaves the outer
    /// scope's setting intact.
    /// </summary>
    private sealed class UndoScope : IDisposable
    {
        private readonly SqlEditor _owner;
        private readonly bool _previous;

        public UndoScope(SqlEditor owner)
        {
            _owner = owner;
            _previous = owner._preserveUndoOnTextChange;
            owner._preserveUndoOnTextChange = true;
        }

        public void Dispose()
        {
            _owner._preserveUndoOnTextChange = _previous;
        }
    }

    public static bool CanPaste(bool isReadOnly, Func<bool> clipboardHasText)
    {
        if (isReadOnly)
            return false;
        try
        {
            return clipboardHasText();
        }
        catch
        {
            // If asking the clipboard throws, Paste stays enabled instead of being greyed out.
            return true;
        }
    }

    // 컨텍스트 메뉴가 열릴 때마다 각 항목 IsEnabled 갱신
    private void EditorContextMenu_Opening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        UpdateEditorContextMenuState();
    }

    internal void UpdateEditorContextMenuState()
    {
        var hasSel = Editor.SelectionLength > 0;
        var isReadOnly = Editor.IsReadOnly;

        MiEditUndo.IsEnabled = Editor.CanUndo;
        MiEditRedo.IsEnabled = Editor.CanRedo;
        MiEditCut.IsEnabled = hasSel && !isReadOnly;
        MiEditCopy.IsEnabled = hasSel;
        // The delegate runs only after the read-only check, so a read-only editor never queries
        // the clipboard.
        MiEditPaste.IsEnabled = CanPaste(isReadOnly, System.Windows.Clipboard.ContainsText);
        MiEditSelectAll.IsEnabled = Editor.Document.TextLength > 0;
        MiEditFormat.IsEnabled = Editor.Document.TextLength > 0;
    }

    private void Editor_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        MoveCaretForRightClick(e.GetPosition(Editor));
    }

    internal void MoveCaretForRightClick(Point pointInEditor)
    {
        var pos = Editor.GetPositionFromPoint(pointInEditor);
        int offsetAtClick;
        if (pos.HasValue)
        {
            offsetAtClick = Editor.Document.GetOffset(pos.Value.Location);
        }
        else
        {
            // 문서 밖(마지막 줄 아래 등)을 눌러도 가장 가까운 위치나 끝으로 이동.
            offsetAtClick = Editor.Document.TextLength;
            // The click is converted to text view coordinates including scroll, and the nearest
            // position at or before it is taken. If that fails, the offset stays at the document
            // end.
            try
            {
                var textView = Editor.TextArea.TextView;
                var posT = Editor.TranslatePoint(pointInEditor, textView) + textView.ScrollOffset;
                var near = textView.GetPositionFloor(posT);
                if (near.HasValue)
                    offsetAtClick = Editor.Document.GetOffset(near.Value.Location);
            }
            catch (InvalidOperationException) { }
        }

        var selectionStart = Editor.SelectionStart;
        var selectionLength = Editor.SelectionLength;
        // A right-click inside the current selection keeps it, so Cut and Copy from the menu act
        // on that selection.
        if (selectionLength > 0 &&
            offsetAtClick >= selectionStart &&
            offsetAtClick < selectionStart + selectionLength)
            return;

        Editor.TextArea.ClearSelection();
        Editor.CaretOffset = offsetAtClick;
    }

    private void OpenCodeGen_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // 사용자가 이미 입력한 SQL 또는 선택 영역의 SQL 을 컨텍스트로 함께 전달.
        var ctx = !string.IsNullOrEmpty(Editor.SelectedText) ? Editor.SelectedText : Editor.Text;
        if (Window.GetWindow(this) is MainWindow main)
            main.OpenCodeGenFromEditor(ctx);
    }

    private void HintWizard_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var dialog = new Views.HintWizardDialog
        {
            Owner = owner,
        };
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.ResultHint))
        {
            InsertHintAtCaret(dialog.ResultHint);
        }
    }

    /// <summary>빠른 힌트 삽입.</summary>
    private void QuickHint_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.MenuItem mi
            && mi.Tag is string hint)
        {
            InsertHintAtCaret("/*+ " + hint + " */");
        }
    }

    /// <summary>
    /// SELECT 키워드 바로 다음에 힌트 주석을 삽입한다.
    /// SELECT 가 없으면 현재 캐럿에 삽입.
    /// </summary>
    private void InsertHintAtCaret(string hint)
    {
        var lineInfo = Editor.Document.GetLineByOffset(Editor.CaretOffset);
        var lineText = Editor.Document.GetText(lineInfo.Offset, lineInfo.Length);

        var selectIdx = lineText.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
        if (selectIdx >= 0)
        {
            var insertPos = lineInfo.Offset + selectIdx + 6; // "SELECT" 길이
            Editor.Document.Insert(insertPos, " " + hint);
            Editor.CaretOffset = insertPos + 1 + hint.Length;
        }
        else
        {
            // With no SELECT on the line, the hint goes at the caret followed by one space, and
            // the caret moves past that space.
            var caret = Editor.CaretOffset;
            Editor.Document.Insert(caret, hint + " ");
            Editor.CaretOffset = caret + hint.Length + 1;
        }
        Editor.Focus();
    }

    /// <summary>현재 선택된 텍스트.</summary>
    public string SelectedText => Editor.SelectedText;

    /// <summary>
    /// 셀렉션 제공자 본체 — DataContext 호스트가
    /// SelectedTextProvider 로 호출한다. 선택이 없으면 null.
    /// </summary>
    internal string? CurrentSelectionOrNull()
        => Editor.SelectionLength > 0 ? Editor.SelectedText : null;

    /// <summary>셀렉션 변경 통지를 300ms 디바운스한다(마지막 통지 1회만 발송).</summary>
    private void NotifySelectionChangedDebounced()
    {
        // Without a host, no timer is created at all.
        if (_selectionHost == null)
            return;
        // Each call discards the pending timer and starts a new one. The host hears once, 300 ms
        // after the last selection or text change.
        _selectionNotifyTimer?.Stop();
        _selectionNotifyTimer = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _selectionNotifyTimer = null;
            _selectionHost?.OnSelectionChanged();
        };
        _selectionNotifyTimer = timer;
        timer.Start();
    }
    public void Focus() => Editor.Focus();
    public ICSharpCode.AvalonEdit.Editing.TextArea TextArea => Editor.TextArea;
    public ICSharpCode.AvalonEdit.Document.TextDocument Document => Editor.Document;

    public void GoToLine(int line)
    {
        // Line numbers are 1-based. Out-of-range values do nothing.
        if (line <= 0 || line > Editor.Document.LineCount)
            return;

        var docLine = Editor.Document.GetLineByNumber(line);
        Editor.ScrollToLine(line);
        Editor.Select(docLine.Offset, docLine.Length);
        Editor.CaretOffset = docLine.Offset;
        Editor.Focus();
    }

    private void UpdatePlaceholderVisibility()
    {
        if (EditorPlaceholder == null)
            return;

        EditorPlaceholder.Visibility = string.IsNullOrEmpty(Editor.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static void OnTextChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        var editor = (SqlEditor)d;
        if (editor._updating)
            return;

        editor._updating = true;
        var newText = (string)e.NewValue;
        // Identical text is skipped, so a round trip through the two-way binding never rewrites
        // the document, moves the caret or touches undo history.
        if (editor.Editor.Text != newText)
        {
            if (editor._preserveUndoOnTextChange)
            {
                editor.Editor.Document.Replace(0, editor.Editor.Document.TextLength, newText);
            }
            else
            {
                editor.Editor.Text = newText;
            }
        }
        editor._updating = false;
        editor.UpdatePlaceholderVisibility();
    }
}
