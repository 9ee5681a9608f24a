/*
 * Collects a value and a kind for each named SQL bind variable in a grid before the statement
 * runs. Each BindVar row asks BindValueLiteral.Render for a dialect-specific literal whenever its
 * Value or Kind changes. It then republishes the preview, the resolved kind label, the warnings
 * and any invalid reason as bindable properties. The dialog listens for each row's IsInvalid and
 * InvalidReason changes, disables OK and builds one summary naming every blocked variable. OK
 * commits the pending grid edit before it checks that state, so the last typed value counts.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Abstractions;
using MelraFen.Core.SqlAnalysis;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views
{
    /// <summary>
    /// 바인드변수 입력 한 줄. 문법을 머리에 넣지 않은 사람도 알맞은 형을 고를 수 있도록,
    /// Kind를 바꾸거나 값을 고칠 때마다 미리보기(Preview)와 경고(WarningText)를 다시 계산해 보여준다.
    /// 실행 유무의 판정은 언제나 BindValueLiteral 이 한다 — 여기서는 표시만 다룬다(검증 단일 진실원천).
    /// </summary>
    public sealed class BindVar : INotifyPropertyChanged
    {
        /// <summary>
        /// Passed to every Render call and fixed at construction, so a row never changes dialect.
        /// </summary>
        private readonly ISqlDialect _dialect;
        private BindValueKind _kind;
        private bool _isInvalid;
        private bool _canUnquote;
        private string _value = "";
        private string _preview = "";
        private string _resolvedKindLabel = "";
        private string _warningText = "";
        private string _invalidReason = "";
        /// <summary>
        /// Starts true, but the constructor's Recompute overwrites it straight away.
        /// </summary>
        private bool _isAutoKind = true;

        public BindVar(string name, ISqlDialect dialect)
        {
            Name = name;
            _dialect = dialect;
            // Runs once here so a new row already shows its preview or invalid state for the empty
            // value before any edit.
            Recompute();
        }

        public string Name { get; }

        public string Value
        {
            get => _value;
            set
            {
                // The equality check keeps a same-text write-back from the grid from raising
                // PropertyChanged and re-rendering.
                if (_value == value) return;
                _value = value;
                OnPropertyChanged();
                // Value's own notification goes out before the derived properties are updated.
                Recompute();
            }
        }

        public BindValueKind Kind
        {
            get => _kind;
            set
            {
                if (_kind == value) return;
                _kind = value;
                OnPropertyChanged();
                Recompute();
            }
        }

        /// <summary>
        /// Only Recompute writes these. Each setter raises PropertyChanged only on a real change,
        /// so the dialog's listener sees actual transitions only.
        /// </summary>
        public string Preview { get => _preview; private set { if (_preview == value) return; _preview = value; OnPropertyChanged(); } }
        public string ResolvedKindLabel { get => _resolvedKindLabel; private set { if (_resolvedKindLabel == value) return; _resolvedKindLabel = value; OnPropertyChanged(); } }
        public bool IsAutoKind { get => _isAutoKind; private set { if (_isAutoKind == value) return; _isAutoKind = value; OnPropertyChanged(); } }
        public string WarningText { get => _warningText; private set { if (_warningText == value) return; _warningText = value; OnPropertyChanged(); } }
        public bool IsInvalid { get => _isInvalid; private set { if (_isInvalid == value) return; _isInvalid = value; OnPropertyChanged(); } }
        public string InvalidReason { get => _invalidReason; private set { if (_invalidReason == value) return; _invalidReason = value; OnPropertyChanged(); } }
        public bool CanUnquote { get => _canUnquote; private set { if (_canUnquote == value) return; _canUnquote = value; OnPropertyChanged(); } }

        /// <summary>값을 앞뒤로 감싼 홑따옴표 하나를 걷어낸다. 표시만 고친 것 — 바인드테이블에는 걷어낸 값이 들어간다.</summary>
        public void Unquote()
        {
            // The length check stops a lone "'" (which both starts and ends with a quote) from
            // reaching Substring(1, -1), which would throw. Only one pair is stripped: "'abc'"
            // becomes "abc", and "''x''" becomes "'x'". Assigning Value re-renders the row, which
            // can clear the LooksPreQuoted warning.
            if (Value.Length >= 2 && Value.StartsWith('\'') && Value.EndsWith('\''))
                Value = Value.Substring(1, Value.Length - 2);
        }

        private void Recompute()
        {
            var render = BindValueLiteral.Render(_dialect, Kind, Value);
            // Set before the branch. The failure branch later forces it to false, so a failing
            // Auto row does not show as auto.
            IsAutoKind = Kind == BindValueKind.Auto;

            if (render.Status == BindRenderStatus.Ok)
            {
                // A null literal is shown as an empty string.
                Preview = render.Literal ?? "";
                IsInvalid = false;
                InvalidReason = "";
                // Auto shows both the chosen and the resolved kind, for example Auto resolved to
                // Number gives "자동 → 숫자". An explicit kind shows only its own label.
                ResolvedKindLabel = Kind == BindValueKind.Auto
                    ? L.T("Bind_Kind_Auto", "자동") + " → " + KindLabel(render.ResolvedKind)
                    : KindLabel(render.ResolvedKind);
                // Warnings are joined with two spaces into one line. No warnings gives "".
                WarningText = string.Join("  ", render.Warnings.Select(w => WarningLabel(w.Code)));
                // The unquote action is offered only when the render reported LooksPreQuoted.
                CanUnquote = render.Warnings.Any(w => w.Code == BindWarningCode.LooksPreQuoted);
            }
            else
            {
                Preview = "";
                IsInvalid = true;
                // The coded reason gives localized text. The raw Reason is used only when there is
                // no code, and falls back to "".
                InvalidReason = render.ReasonCode is null ? (render.Reason ?? "") : InvalidReasonLabel(render.ReasonCode);
                // Nothing resolved, so the label shows the kind the user picked.
                ResolvedKindLabel = KindLabel(Kind);
                IsAutoKind = false;
                WarningText = "";
                CanUnquote = false;
            }
        }

        /// <summary>
        /// An unlisted code throws instead of returning an empty label. Only NumberInvalid puts
        /// reason.Arg into its text.
        /// </summary>
        internal static string InvalidReasonLabel(BindInvalidReason reason) => reason.Code switch
        {
            BindInvalidReasonCode.DialectUnknown => L.T("Bind_Invalid_DialectUnknown", "접속한 DB의 종류를 확인하지 못했어요"),
            BindInvalidReasonCode.NumberInvalid => L.F("Bind_Invalid_NumberInvalid", "숫자가 아니에요: {0}", reason.Arg),
            BindInvalidReasonCode.DateInvalid => L.T("Bind_Invalid_DateInvalid", "날짜로 읽을 수 없어요. YYYY-MM-DD 또는 YYYY-MM-DD HH24:MI:SS"),
            BindInvalidReasonCode.UnterminatedQuote => L.T("Bind_Invalid_UnterminatedQuote", "SQL 안에 닫히지 않은 홑따옴표(')가 있어요. 먼저 고쳐 주세요."),
            BindInvalidReasonCode.UnterminatedQuotedIdentifier => L.T("Bind_Invalid_UnterminatedQuotedIdentifier", "SQL 안에 닫히지 않은 큰따옴표(\")가 있어요. 먼저 고쳐 주세요."),
            BindInvalidReasonCode.UnterminatedBlockComment => L.T("Bind_Invalid_UnterminatedBlockComment", "SQL 안에 /* 로 열고 */ 로 닫지 않은 주석이 있어요. 먼저 고쳐 주세요."),
            BindInvalidReasonCode.UnterminatedBacktickIdentifier => L.T("Bind_Invalid_UnterminatedBacktickIdentifier", "SQL 안에 닫히지 않은 백틱(`)이 있어요. 먼저 고쳐 주세요."),
            BindInvalidReasonCode.ValueMissing => L.T("Bind_Invalid_ValueMissing", "값이 채워지지 않았어요"),
            _ => throw new System.ArgumentOutOfRangeException(nameof(reason), reason.Code,
                "새 사유 코드를 여기에 안 적었어요 — 화면에 빈칸이 뜨지 않게 문구를 더해 주세요.")
        };

        /// <summary>
        /// The dialog also uses this for KindOptions, so the combo-box labels match the row labels.
        /// An unknown kind falls back to the enum name.
        /// </summary>
        internal static string KindLabel(BindValueKind kind) => kind switch
        {
            BindValueKind.Auto => L.T("Bind_Kind_Auto", "자동"),
            BindValueKind.Text => L.T("Bind_Kind_Text", "문자"),
            BindValueKind.Number => L.T("Bind_Kind_Number", "숫자"),
            BindValueKind.Date => L.T("Bind_Kind_Date", "날짜"),
            BindValueKind.Null => L.T("Bind_Kind_Null", "NULL"),
            BindValueKind.Raw => L.T("Bind_Kind_Raw", "원문"),
            _ => kind.ToString()
        };

        /// <summary>
        /// An unknown code yields "", which still adds an empty segment to the joined warning line.
        /// </summary>
        private static string WarningLabel(BindWarningCode code) => code switch
        {
            BindWarningCode.EmptyBecomesNull => L.T("Bind_Warn_EmptyBecomesNull", "빈 값은 SQL NULL이 됩니다. '= NULL'은 아무 행도 못 맞힙니다 — IS NULL을 쓰세요."),
            BindWarningCode.TextLooksLikeNull => L.T("Bind_Warn_TextLooksLikeNull", "문자 'NULL'로 나갑니다. SQL NULL을 원하면 칸을 비우거나 형을 NULL로 바꾸세요."),
            BindWarningCode.LooksPreQuoted => L.T("Bind_Warn_LooksPreQuoted", "따옴표는 이제 자동입니다. 지금 값은 따옴표까지 포함한 글자를 찾습니다."),
            BindWarningCode.SurroundingWhitespace => L.T("Bind_Warn_SurroundingWhitespace", "앞뒤 공백이 값에 포함됩니다."),
            BindWarningCode.NumberPrecision => L.T("Bind_Warn_NumberPrecision", "유효숫자 38자리를 넘었습니다. 벤더에 따라 정밀도가 잘릴 수 있습니다."),
            BindWarningCode.LooksLikeDateButInvalid => L.T("Bind_Warn_LooksLikeDateButInvalid", "날짜 모양이지만 실재하지 않는 날짜라 문자로 처리했습니다."),
            BindWarningCode.RawIsUnchecked => L.T("Bind_Warn_RawIsUnchecked", "값이 그대로 SQL이 됩니다. 주입을 막지 않습니다."),
            _ => ""
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class BindVariableDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One row per name, in the order given. Duplicate names produce separate rows.
        /// </summary>
        public List<BindVar> Variables { get; }
        public List<BindVariableKindOption> KindOptions { get; }

        private bool _hasInvalid;
        /// <summary>하나라도 막는 입력이 있으면 실행 단추를 막는다. Ok_Click의 가드와 독립적으로 같은 상태가 화면에도 보이게 한다.</summary>
        public bool HasInvalid { get => _hasInvalid; private set { if (_hasInvalid == value) return; _hasInvalid = value; OnPropertyChanged(); } }

        private string _blockingReasonText = "";
        /// <summary>어떤 칸이 왜 막느냐 — 문구 하나로만 실행이 막히면 사용자는 무엇을 고쳐야 할지 모른다(접근성).</summary>
        public string BlockingReasonText { get => _blockingReasonText; private set { if (_blockingReasonText == value) return; _blockingReasonText = value; OnPropertyChanged(); } }

        public BindVariableDialog(IReadOnlyList<string> names, ISqlDialect dialect)
        {
            // Labels come from the same KindLabel the rows use.
            KindOptions = new()
            {
                new(BindValueKind.Auto, BindVar.KindLabel(BindValueKind.Auto)),
                new(BindValueKind.Text, BindVar.KindLabel(BindValueKind.Text)),
                new(BindValueKind.Number, BindVar.KindLabel(BindValueKind.Number)),
                new(BindValueKind.Date, BindVar.KindLabel(BindValueKind.Date)),
                new(BindValueKind.Null, BindVar.KindLabel(BindValueKind.Null)),
                new(BindValueKind.Raw, BindVar.KindLabel(BindValueKind.Raw))
            };
            // ToList builds the rows once, so the handlers attach to the same instances the grid
            // shows.
            Variables = names.Select(n => new BindVar(n, dialect)).ToList();
            foreach (var v in Variables)
                v.PropertyChanged += Variable_PropertyChanged;

            // The grid sources are assigned after InitializeComponent because VarGrid and
            // KindColumn exist only from then on.
            InitializeComponent();
            DataContext = this;
            VarGrid.ItemsSource = Variables;
            KindColumn.ItemsSource = KindOptions;
            // Rows computed their first state in their constructors, before the handler was
            // attached, so no events fired for rows that start invalid. This call picks them up.
            RecomputeCanExecute();
        }

        private void Variable_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these two properties affect the blocking state. Other row changes are ignored.
            if (e.PropertyName is nameof(BindVar.IsInvalid) or nameof(BindVar.InvalidReason))
                RecomputeCanExecute();
        }

        private void RecomputeCanExecute()
        {
            // Keeps the Variables order. Rows a and b, invalid with reasons R1 and R2, produce the
            // summary text "a(R1), b(R2)".
            var invalid = Variables.Where(v => v.IsInvalid).ToList();
            HasInvalid = invalid.Count > 0;
            BlockingReasonText = invalid.Count == 0
                ? ""
                : L.F("Bind_InvalidSummary", "실행할 수 없습니다: {0}", string.Join(", ", invalid.Select(v => v.Name + "(" + v.InvalidReason + ")")));
            // The button is disabled directly here as well as through the HasInvalid property.
            if (OkButton != null) OkButton.IsEnabled = !HasInvalid;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes the window to the screen, then puts the first row's third column into edit
            // mode so typing can start at once. An empty list skips the selection.
            WindowHelper.FitToScreen(this);
            VarGrid.Focus();
            if (VarGrid.Items.Count > 0)
            {
                VarGrid.SelectedIndex = 0;
                VarGrid.CurrentCell = new DataGridCellInfo(VarGrid.Items[0], VarGrid.Columns[2]);
                VarGrid.BeginEdit();
            }
        }

        // Enter로 OK 실행시키지 않는다 — 일괄 편집을 지나다 실수로 잘못된 바인드테이블로 실행되지 않게.
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Pushes the cell still being edited into Value, so Recompute updates HasInvalid
            // before the check below.
            VarGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // 방어용 가드 — 텍스트 칸 한 글자마다 바뀌는 상태일 뿐이라 이중으로 막아 둔다. 실제 차단은 BindValueLiteral 이 한다.
            if (HasInvalid) return;
            // Setting DialogResult to true closes the dialog with a positive result. The caller
            // reads the values from Variables.
            DialogResult = true;
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>따옴표 걷어내기 — 값에 들어온 홑따옴표 하나를 걷어낸다(사용자를 막지 않고 고칠 길만 열어 준다).</summary>
        private void Unquote_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the row it belongs to. A sender that is not
            // bound to a BindVar is ignored.
            if (sender is FrameworkElement fe && fe.DataContext is BindVar v)
                v.Unquote();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
