/*
 * Loads a table snapshot through the session, shows its columns as editable DesignerColumn rows,
 * and turns the edited grid into an ALTER or a CREATE script without running it. Window_Loaded
 * fills _snapshot and Columns. BuildEdit turns the grid and text boxes into a TableEdit.
 * BuildAlter_Click diffs that edit against _snapshot through TableDiff and
 * OracleAlterTableBuilder, while BuildCreate_Click formats the whole design. _scriptIsCreate
 * records which builder last wrote TxtScript, and Ok_Click hands the script and that flag to the
 * caller. ALTER needs a loaded snapshot; CREATE can also work from the constructor's owner and
 * name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;
using MelraFen.Core.Services;
using MelraFen.Core.SqlBuilder;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Views;

/// <summary>설계기 한 줄 — 서버에 있던 열이면 OriginalName 에 그 이름이 남는다(새 열은 null).</summary>
public sealed class DesignerColumn : ColumnDef
{
    /// <summary>
    /// BuildEdit passes this on as EditColumn.OriginalName and uses it to keep the server spelling
    /// and key order. BuildCreate_Click uses it to look up the server column.
    /// </summary>
    public string? OriginalName { get; init; }
}

/// <summary>
/// 테이블 설계 DLG (MODAL) — 현재 테이블을 읽어 표로 고치고, 차이로 ALTER 스크립트를 만들거나
/// 고친 설계 전체로 CREATE 스크립트를 만든다. 실행하지 않고 스크립트만 돌려준다.
/// </summary>
public partial class TableDesignerWindow : Window
{
    /// <summary>
    /// Names given by the caller. BuildEdit falls back on them only when no snapshot was loaded.
    /// </summary>
    private readonly string _tableName;
    private readonly string _owner;
    private readonly IOracleSession _session;
    private readonly ITableAlterService _svc = new TableAlterService();
    /// <summary>
    /// Null until Window_Loaded succeeds. BuildAlter_Click refuses to run without it, and BuildEdit
    /// reads the server owner, table name and key order from it.
    /// </summary>
    private TableSnapshot? _snapshot;
    /// <summary>
    /// Which builder last wrote TxtScript. Ok_Click copies it into ResultIsCreateScript.
    /// </summary>
    private bool _scriptIsCreate;

    /// <summary>
    /// Bound to ColGrid in the constructor, so the grid edits these objects in place. The order of
    /// this collection is the column order BuildEdit hands on and the order of the CREATE column
    /// list.
    /// </summary>
    public ObservableCollection<DesignerColumn> Columns { get; } = new();

    /// <summary>Set when the dialog closes with true: the script shown when the user confirmed.</summary>
    public string? ResultDdl { get; private set; }
    /// <summary>True when ResultDdl is a CREATE TABLE script, false for an ALTER script.</summary>
    public bool ResultIsCreateScript { get; private set; }

    public TableDesignerWindow(string tableName, string owner, IOracleSession session)
    {
        InitializeComponent();
        _tableName = tableName;
        _owner     = owner;
        _session   = session;
        ColGrid.ItemsSource = Columns;
        TxtTableName.Text   = tableName;
        // The owner is added only when it is not blank, e.g. "HR" and "EMPLOYEES" give "테이블 설계 —
        // HR.EMPLOYEES".
        Title = $"테이블 설계 — {(string.IsNullOrWhiteSpace(owner) ? tableName : owner + "." + tableName)}";
    }

    /// <summary>
    /// An async void handler has no caller awaiting it, so every failure is caught here and shown
    /// in StatusText.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        WindowHelper.FitToScreen(this);
        StatusText.Text = "테이블 정보 조회 중...";
        try
        {
            var snap = await _svc.LoadSnapshotAsync(_session, _owner, _tableName);
            _snapshot = snap;
            // The grid is cleared first so it holds only the server's columns.
            Columns.Clear();
            // A table without a primary key gives an empty list, so no row starts ticked.
            var pkCols = snap.PrimaryKey?.Columns ?? Array.Empty<string>();
            foreach (var c in snap.Columns)
            {
                // OriginalName and Name start equal, so an untouched row maps back to its own
                // server column.
                Columns.Add(new DesignerColumn
                {
                    OriginalName    = c.Name,
                    Name            = c.Name,
                    DataType        = c.DataType,
                    LengthPrecision = LengthText(c),
                    NotNull         = c.NotNull,
                    PrimaryKey      = pkCols.Contains(c.Name, StringComparer.OrdinalIgnoreCase),
                    DefaultValue    = c.DefaultExpr ?? "",
                    Comment         = c.Comment ?? "",
                });
            }
            TxtTableName.Text    = snap.TableName;
            TxtTableComment.Text = snap.TableComment ?? "";
            TxtPkName.Text       = snap.PrimaryKey?.ConstraintName ?? "";

            // The empty case is checked first (no columns, or no such table), then the
            // unsupported-column reasons one per line, and only then the plain count.
            StatusText.Text = snap.Columns.Count == 0
                ? "컬럼이 없거나 테이블을 찾을 수 없습니다."
                : snap.HasUnsupportedColumns
                    ? string.Join("\n", snap.UnsupportedColumnReasons)
                    : $"{snap.Columns.Count}개 컬럼 조회 완료";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    /// <summary>
    /// The length cell is filled from the same figures OracleTypeSpec.Format reads, so an untouched
    /// row renders to the same type text and counts as unchanged.
    /// </summary>
    private static string LengthText(SnapshotColumn c)
    {
        // The type is trimmed and upper-cased so that, e.g., "varchar2 " still matches.
        var type = c.DataType.Trim().ToUpperInvariant();
        // For example, precision 10 and scale 2 give "10,2", precision 10 alone gives "10", and no
        // precision gives an empty cell.
        if (type == "NUMBER")
            return c.Precision is null ? "" : c.Scale is null ? $"{c.Precision}" : $"{c.Precision},{c.Scale}";
        // Character length wins over byte length, e.g. CharLength 50 and DataLength 200 show "50".
        if (type is "VARCHAR2" or "NVARCHAR2" or "CHAR" or "NCHAR")
            return (c.CharLength ?? c.DataLength)?.ToString() ?? "";
        // Any other type shows its precision, or nothing when there is none.
        return c.Precision?.ToString() ?? "";
    }

    // ── 컬럼 편집 ─────────────────────────────────────────────────────────

    private void AddColumn_Click(object sender, RoutedEventArgs e)
    {
        // The default name counts from the current rows, e.g. three rows give "COL4".
        Columns.Add(new DesignerColumn { Name = $"COL{Columns.Count + 1}" });
        ColGrid.SelectedIndex = Columns.Count - 1;
        ColGrid.ScrollIntoView(Columns.Last());
    }

    private void RemoveColumn_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected. A removed server row is simply absent from
        // BuildEdit's list.
        if (ColGrid.SelectedItem is DesignerColumn c) Columns.Remove(c);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        int i = ColGrid.SelectedIndex;
        // The check i > 0 keeps the top row in place and also skips the -1 that means nothing is
        // selected.
        if (i > 0) { Columns.Move(i, i - 1); ColGrid.SelectedIndex = i - 1; }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        int i = ColGrid.SelectedIndex;
        // The upper bound Count - 1 keeps the last row in place.
        if (i >= 0 && i < Columns.Count - 1) { Columns.Move(i, i + 1); ColGrid.SelectedIndex = i + 1; }
    }

    // ── 희망 상태 ─────────────────────────────────────────────────────────

    /// <summary>
    /// New names are upper-cased like the create dialog does; a name that differs from its server
    /// name only in case keeps the server spelling, so a mixed-case column is not renamed.
    /// </summary>
    private static string EditName(string? typed, string? original)
    {
        // A null cell counts as an empty name.
        var name = (typed ?? "").Trim();
        // For example, original "MyCol" with "MYCOL" typed returns "MyCol", while "newcol" with no
        // original returns "NEWCOL".
        if (original != null && string.Equals(name, original, StringComparison.OrdinalIgnoreCase))
            return original;
        return name.ToUpperInvariant();
    }

    /// <summary>
    /// Both script builders call this after CommitEdit, so the text of a cell still being edited is
    /// included.
    /// </summary>
    private TableEdit BuildEdit()
    {
        // Unnamed rows are left out, as in the create dialog.
        var rows = Columns.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
        // The whole LengthPrecision text goes into Length and Scale stays null, so "10,2" travels
        // as one string.
        var edits = rows.Select(c => new EditColumn(
            OriginalName: c.OriginalName,
            Name:         EditName(c.Name, c.OriginalName),
            DataType:     (c.DataType ?? "").Trim().ToUpperInvariant(),
            Length:       string.IsNullOrWhiteSpace(c.LengthPrecision) ? null : c.LengthPrecision.Trim(),
            Scale:        null,
            NotNull:      c.NotNull,
            DefaultExpr:  string.IsNullOrWhiteSpace(c.DefaultValue) ? null : c.DefaultValue.Trim(),
            Comment:      c.Comment ?? "")).ToList();

        // Key columns that were already in the key keep their server order, so an untouched key
        // does not count as changed; newly ticked columns follow in grid order.
        var ticked = rows.Zip(edits).Where(p => p.First.PrimaryKey).ToList();
        // With no snapshot or no server key this list is empty, and every ticked column is treated
        // as new.
        var oldPk  = _snapshot?.PrimaryKey?.Columns ?? Array.Empty<string>();
        // For example, with server key (B, A) and rows ticked in grid order A, C, B where C is
        // new, the result is B, A, C. The entries are the edited names, so a renamed key column
        // appears under its new name.
        var pkCols = ticked.Where(p => p.First.OriginalName != null && oldPk.Contains(p.First.OriginalName, StringComparer.OrdinalIgnoreCase))
                           .OrderBy(p => oldPk.ToList().FindIndex(o => string.Equals(o, p.First.OriginalName, StringComparison.OrdinalIgnoreCase)))
                           .Select(p => p.Second.Name)
                           .Concat(ticked.Where(p => p.First.OriginalName == null || !oldPk.Contains(p.First.OriginalName, StringComparer.OrdinalIgnoreCase))
                                         .Select(p => p.Second.Name))
                           .ToList();

        var serverName = _snapshot?.TableName ?? _tableName;
        // Compared ordinally below, so a name left as it is on the server gives a null
        // NewTableName, meaning no rename.
        var newName    = EditName(TxtTableName.Text, serverName);
        // Upper-cased when given; an empty box becomes null.
        var pkName     = TxtPkName.Text.Trim();

        return new TableEdit(
            Owner:            _snapshot?.Owner ?? _owner,
            TableName:        serverName,
            NewTableName:     string.Equals(newName, serverName, StringComparison.Ordinal) ? null : newName,
            Columns:          edits,
            PkColumns:        pkCols,
            PkConstraintName: string.IsNullOrEmpty(pkName) ? null : pkName.ToUpperInvariant(),
            TableComment:     TxtTableComment.Text);
    }

    // ── 스크립트 ──────────────────────────────────────────────────────────

    private void BuildAlter_Click(object sender, RoutedEventArgs e)
    {
        // Commits the row being edited so BuildEdit reads its latest cell values.
        ColGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_snapshot is null) { StatusText.Text = "테이블 정보를 읽지 못해 ALTER 스크립트를 만들 수 없습니다."; return; }

        try
        {
            // Rejections are checked first, then a missing key name, order-only changes and no
            // change; only a diff that passes all of these reaches the builder.
            var diff = TableDiff.Compute(_snapshot, BuildEdit());
            if (diff.IsRejected)
            {
                // Clears the earlier script and statements so a rejected design leaves nothing to
                // confirm.
                StatementGrid.ItemsSource = null;
                TxtScript.Text  = "";
                StatusText.Text = string.Join("\n", diff.Rejections);
                return;
            }
            if (diff.PkNameRequired)
            {
                StatusText.Text = "새 기본키의 제약 이름을 「PK 제약명」에 입력하세요.";
                // Moves focus to the box the user must fill.
                TxtPkName.Focus();
                return;
            }
            if (diff.ColumnOrderChangedOnly)
            {
                StatusText.Text = "컬럼 순서만 바뀌었습니다. ALTER 로는 순서를 바꿀 수 없으니 CREATE 스크립트를 쓰세요.";
                return;
            }
            if (!diff.HasAnyChange)
            {
                StatusText.Text = "바뀐 것이 없습니다.";
                return;
            }

            var statements = OracleAlterTableBuilder.Build(diff);
            StatementGrid.ItemsSource = statements;

            // Oracle DDL commits on its own, so each risky statement carries its reason above it.
            var sb = new StringBuilder();
            // Safe statements get no comment line; each other statement gets one with its risk and
            // reason.
            foreach (var s in statements)
            {
                if (s.Risk != AlterRisk.Safe)
                    sb.AppendLine($"-- [{s.Risk}] {s.RiskReason}");
                sb.AppendLine(s.Sql + ";");
            }
            TxtScript.Text  = sb.ToString();
            _scriptIsCreate = false;
            // This count decides whether the status mentions statements that need care.
            var risky = statements.Count(s => s.Risk != AlterRisk.Safe);
            StatusText.Text = risky > 0
                ? $"ALTER {statements.Count}개 생성 — 주의가 필요한 문장 {risky}개"
                : $"ALTER {statements.Count}개 생성";
        }
        catch (ArgumentException ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void BuildCreate_Click(object sender, RoutedEventArgs e)
    {
        ColGrid.CommitEdit(DataGridEditingUnit.Row, true);
        try
        {
            var edit = BuildEdit();
            // Zero columns here also covers a grid whose rows are all unnamed, since BuildEdit
            // drops those.
            if (edit.Columns.Count == 0) { StatusText.Text = "컬럼을 추가하세요."; return; }

            var tableName = edit.NewTableName ?? edit.TableName;
            SqlIdentifierGuard.Validate(tableName, 128);
            foreach (var c in edit.Columns) SqlIdentifierGuard.Validate(c.Name, 128);
            var target = OracleIdentifierQuoter.QuoteQualified(edit.Owner, tableName);

            var cols = new List<string>();
            foreach (var c in edit.Columns)
            {
                // New rows pass null, so FormatForEdit works from the edit alone. Server rows also
                // give their snapshot column.
                var before  = c.OriginalName != null ? _snapshot?.FindColumn(c.OriginalName) : null;
                var type    = OracleTypeSpec.FormatForEdit(c, before);
                var def     = string.IsNullOrWhiteSpace(c.DefaultExpr) ? "" : " DEFAULT " + c.DefaultExpr;
                var notNull = c.NotNull ? " NOT NULL" : "";
                // The quoted name is padded to 28 characters, left-aligned, so the types line up.
                cols.Add($"  {OracleIdentifierQuoter.Quote(c.Name),-28} {type}{def}{notNull}");
            }
            if (edit.PkColumns.Count > 0)
            {
                // The name comes from the box first, then the server constraint, and otherwise is
                // built from the table, e.g. "PK_EMPLOYEES".
                var pkName = edit.PkConstraintName ?? _snapshot?.PrimaryKey?.ConstraintName ?? $"PK_{tableName}";
                cols.Add($"  CONSTRAINT {OracleIdentifierQuoter.Quote(pkName)} PRIMARY KEY ({string.Join(", ", edit.PkColumns.Select(OracleIdentifierQuoter.Quote))})");
            }

            var sb = new StringBuilder();
            sb.AppendLine($"CREATE TABLE {target}");
            sb.AppendLine("(");
            // Joining with a comma and newline leaves no comma after the last column or constraint
            // line.
            sb.AppendLine(string.Join("," + Environment.NewLine, cols));
            sb.AppendLine(");");
            if (!string.IsNullOrWhiteSpace(edit.TableComment))
                sb.AppendLine($"COMMENT ON TABLE {target} IS {SqlLiteral.QuoteComment(edit.TableComment)};");
            // Only columns with a non-blank comment get a COMMENT ON COLUMN line.
            foreach (var c in edit.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Comment)))
                sb.AppendLine($"COMMENT ON COLUMN {target}.{OracleIdentifierQuoter.Quote(c.Name)} IS {SqlLiteral.QuoteComment(c.Comment)};");

            // A CREATE script has no per-statement list, so the earlier ALTER rows are removed.
            StatementGrid.ItemsSource = null;
            TxtScript.Text  = sb.ToString();
            // Ok_Click reports this script as CREATE.
            _scriptIsCreate = true;
            StatusText.Text = $"CREATE 스크립트 생성 — 컬럼 {edit.Columns.Count}개";
        }
        catch (ArgumentException ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    // ── 닫기 ─────────────────────────────────────────────────────────────

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Checks that a script exists, either built or typed.
        if (string.IsNullOrWhiteSpace(TxtScript.Text))
        {
            StatusText.Text = "먼저 ALTER 또는 CREATE 스크립트를 만드세요.";
            return;
        }
        // The caller reads both results only after a true result; setting DialogResult closes the
        // modal window.
        ResultDdl            = TxtScript.Text;
        ResultIsCreateScript = _scriptIsCreate;
        DialogResult         = true;
    }

    /// <summary>
    /// A false result leaves ResultDdl null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
