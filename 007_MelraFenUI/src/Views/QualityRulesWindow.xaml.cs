/*
 * Edits, stores and runs data-quality rules through IQualityRulesService. Selecting a grid row
 * copies that rule into the edit boxes. Save builds a QualityRule from those boxes, and both Save
 * and Delete reload the grid afterwards. Validation runs one rule or all rules against the
 * IOracleSession passed to the constructor and shows the outcome in ResultGrid. Service errors are
 * caught and shown in StatusText.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views
{
    public partial class QualityRulesWindow : Window
    {
        private readonly IQualityRulesService _svc;
        private readonly IOracleSession _session;

        public QualityRulesWindow(IQualityRulesService svc, IOracleSession session)
        {
            InitializeComponent();
            _svc = svc;
            _session = session;
            // The rule list is loaded once the window's Loaded event fires, not inside the
            // constructor.
            Loaded += async (_, _) => await RefreshRulesAsync();
        }

        private async Task RefreshRulesAsync()
        {
            try
            {
                var rules = await _svc.ListRulesAsync();
                RuleGrid.ItemsSource = rules;
                StatusText.Text = $"규칙 {rules.Count}개";
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "오류: " + ex.Message;
            }
        }

        private void RuleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no rule selected, the edit boxes are left unchanged.
            if (RuleGrid.SelectedItem is not QualityRule rule) return;
            NameBox.Text = rule.Name;
            OwnerBox.Text = rule.Owner;
            TableBox.Text = rule.TableName;
            ColumnBox.Text = rule.ColumnName;
            ParamBox.Text = rule.Parameter;
            // The kind is matched by comparing each item's text to the enum name; if none matches,
            // the previous kind stays selected.
            foreach (ComboBoxItem item in KindBox.Items)
            {
                if (item.Content?.ToString() == rule.Kind.ToString())
                {
                    KindBox.SelectedItem = item;
                    break;
                }
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameBox.Text.Trim();
            if (string.IsNullOrEmpty(name)) { StatusText.Text = "이름을 입력하세요."; return; }
            // The chosen item's text must parse as a RuleKind name, so KindBox item contents have
            // to match the enum.
            if (KindBox.SelectedItem is not ComboBoxItem kindItem ||
                !System.Enum.TryParse<RuleKind>(kindItem.Content?.ToString() ?? "", out var kind))
            {
                StatusText.Text = "종류를 선택하세요."; return;
            }

            var existing = RuleGrid.SelectedItem as QualityRule;
            // Example: with rule "NullCheck" (Id A) selected, saving under the name "NullCheck"
            // reuses A. Saving as "NullCheck2", or saving with nothing selected, creates a new
            // 32-character hex Guid, so a rename reaches the service under a different Id.
            var id = (existing?.Name == name ? existing?.Id : null) ?? System.Guid.NewGuid().ToString("N");

            // Owner, table and column are trimmed and upper-cased, so " scott " becomes "SCOTT";
            // name and parameter are only trimmed.
            var rule = new QualityRule(
                Id: id,
                Name: name,
                Owner: OwnerBox.Text.Trim().ToUpperInvariant(),
                TableName: TableBox.Text.Trim().ToUpper(),
                ColumnName: ColumnBox.Text.Trim().ToUpper(),
                Kind: kind,
                Parameter: ParamBox.Text.Trim());

            try
            {
                await _svc.SaveRuleAsync(rule);
                // The refresh writes a rule count to StatusText, so the success message is set
                // after it to stay visible.
                await RefreshRulesAsync();
                StatusText.Text = "저장되었습니다.";
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "저장 오류: " + ex.Message;
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (RuleGrid.SelectedItem is not QualityRule rule)
            {
                StatusText.Text = "삭제할 규칙을 선택하세요.";
                return;
            }
            if (MessageBox.Show(this, Themes.L.F("Common_DeleteConfirm", "'{0}'을 삭제하시겠습니까?", rule.Name),
                Themes.L.T("Common_DeleteConfirmTitle", "삭제 확인"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // The rule is removed by its Id, not by its name.
                await _svc.DeleteRuleAsync(rule.Id);
                await RefreshRulesAsync();
                StatusText.Text = "삭제되었습니다.";
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "삭제 오류: " + ex.Message;
            }
        }

        private async void ValidateOne_Click(object sender, RoutedEventArgs e)
        {
            if (RuleGrid.SelectedItem is not QualityRule rule)
            {
                StatusText.Text = "검증할 규칙을 선택하세요.";
                return;
            }
            // This warning has to be accepted before each single-rule validation; declining leaves
            // the previous results in place.
            if (MessageBox.Show(this, Themes.L.T("Win_QualityRules_CustomWarning_Message", "⚠ Custom SQL 규칙은 검증되지 않은 경우 오탐 또는 성능 문제를 유발할 수 있습니다.\n\n운영 적용 전 스테이징 환경에서 충분히 검증하세요.\n계속하시겠습니까?"),
                Themes.L.T("Win_QualityRules_CustomWarning_Title", "Custom 규칙 경고"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            StatusText.Text = "검증 중...";
            try
            {
                var result = await _svc.ValidateAsync(rule, _session);
                // The single result is wrapped in an array so ResultGrid gets a list, as it does
                // from ValidateAll.
                ResultGrid.ItemsSource = new[] { result };
                StatusText.Text = result.Passed ? "검증 통과" : $"위반 {result.ViolationCount}건";
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "검증 오류: " + ex.Message;
            }
        }

        private async void ValidateAll_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "전체 검증 중...";
            try
            {
                var results = await _svc.ValidateAllAsync(_session);
                ResultGrid.ItemsSource = results;
                // With no rules, the failed count is zero, so the message reports that all 0 rules
                // passed.
                int failed = results.Count(r => !r.Passed);
                StatusText.Text = failed == 0
                    ? $"전체 {results.Count}개 규칙 통과"
                    : $"{failed}개 규칙 위반 (총 {results.Count}개)";
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "검증 오류: " + ex.Message;
            }
        }
    }
}
