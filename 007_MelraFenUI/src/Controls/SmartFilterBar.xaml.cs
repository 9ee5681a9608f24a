/*
 * Binds a DataTable to the bar, fills the column pickers, and on each filter or sort change
 * rewrites the RowFilter and Sort expressions of the table's DefaultView, then raises
 * FilterChanged with that view. Bind must run first, because the handlers return early while no
 * table is bound.
 */
using System.Windows.Controls;
using System.Windows;
using System.Data;
using System;
using System.Linq;
using System.Text;

namespace MelraFen.UI.Controls
{
    public partial class SmartFilterBar : UserControl
    {
        public event Action<DataView>? FilterChanged;
        private DataTable? _source;
        private DataView? _view;

        public SmartFilterBar()
        {
            InitializeComponent();
            SortDirCombo.SelectedIndex = 0;
        }

        public void Bind(DataTable? table)
        {
            _source = table;
            // DefaultView is the table's own shared view, so the filter and sort also apply to
            // anything else bound to that view.
            _view = table?.DefaultView;
            ColumnCombo.Items.Clear();
            SortColumnCombo.Items.Clear();
            // A null table collapses the bar and leaves the fields null, so later filter changes
            // do nothing.
            if (table == null) { Visibility = Visibility.Collapsed; return; }

            // Index 0 stands for "all columns", which is why ApplyFilter treats only an index
            // above 0 as a single column.
            ColumnCombo.Items.Add("(전체 컬럼)");
            foreach (DataColumn c in table.Columns)
            {
                ColumnCombo.Items.Add(c.ColumnName);
                SortColumnCombo.Items.Add(c.ColumnName);
            }
            ColumnCombo.SelectedIndex = 0;
            Visibility = Visibility.Visible;
        }

        private void Filter_Changed(object sender, EventArgs e)
        {
            if (_view == null || _source == null) return;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (_view == null || _source == null) return;
            try
            {
                var colFilter = ColumnCombo.SelectedIndex > 0 ? ColumnCombo.SelectedItem?.ToString() : null;
                var text = FilterText.Text.Trim();
                var sortCol = SortColumnCombo.SelectedItem?.ToString();
                // Sort order index 1 means DESC; any other index means ASC.
                var sortDir = SortDirCombo.SelectedIndex == 1 ? "DESC" : "ASC";

                if (!string.IsNullOrEmpty(text))
                {
                    var pattern = EscapeLikeValue(text);
                    if (colFilter != null)
                        _view.RowFilter = $"CONVERT([{EscapeColumnName(colFilter)}], System.String) LIKE '%{pattern}%'";
                    else
                    {
                        // With no column chosen, one LIKE term per column is joined with OR. For
                        // example, columns A and B with text "x" give CONVERT([A], System.String)
                        // LIKE '%x%' OR CONVERT([B], System.String) LIKE '%x%'.
                        var parts = _source.Columns.Cast<DataColumn>()
                            .Select(c => $"CONVERT([{EscapeColumnName(c.ColumnName)}], System.String) LIKE '%{pattern}%'");
                        _view.RowFilter = string.Join(" OR ", parts);
                    }
                }
                else _view.RowFilter = string.Empty;

                if (!string.IsNullOrEmpty(sortCol))
                    _view.Sort = $"[{EscapeColumnName(sortCol)}] {sortDir}";
                else _view.Sort = string.Empty;

                // If building or applying an expression throws, the catch swallows it and this
                // event is not raised.
                FilterChanged?.Invoke(_view);
            }
            catch { }
        }

        // 필터 식의 LIKE 값: 따옴표는 두 번, 와일드카드·대괄호는 대괄호로 감싼다.
        private static string EscapeLikeValue(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '[':
                    case ']':
                    case '%':
                    case '*':
                        // Brackets make the character literal; for example, "50%" becomes "50[%]".
                        sb.Append('[').Append(ch).Append(']');
                        break;
                    case '\'':
                        // A quote is doubled so it stays inside the string literal; for example,
                        // "it's" becomes "it''s".
                        sb.Append("''");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        // 대괄호로 감싼 컬럼명 안의 '\'와 ']'를 이스케이프한다.
        private static string EscapeColumnName(string name) =>
            name.Replace("\\", "\\\\").Replace("]", "\\]");

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            FilterText.Text = string.Empty;
            ColumnCombo.SelectedIndex = 0;
            SortColumnCombo.SelectedIndex = -1;
            SortDirCombo.SelectedIndex = 0;
            if (_view != null) { _view.RowFilter = string.Empty; _view.Sort = string.Empty; }
            // This is raised even when no table is bound, in which case the view passed is null.
            FilterChanged?.Invoke(_view);
        }
    }
}
