/*
 * Shows a fixed table of Oracle optimizer hints as a list of syntax strings in table order, so a
 * list index is also an index into the table. Selecting an entry fills the title, description,
 * example and insert-text fields from that table row. Insert returns whatever the insert-text box
 * holds through ResultHint and a true dialog result, while Cancel returns false and leaves
 * ResultHint null.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.UI;

namespace MelraFen.UI.Views
{
    /// <summary>
    /// 힌트 마법사 — Oracle 옵티마이저 힌트를 목록에서 선택하면 문법·예시를 보여주고
    /// 선택한 힌트 텍스트를 삽입용으로 돌려준다.
    /// </summary>
    public partial class HintWizardDialog : Window
    {
        /// <summary>
        /// One table row: Syntax is both the list label and the default insert text, and the other
        /// three fields feed only the detail display.
        /// </summary>
        private record HintInfo(string Syntax, string Title, string Description, string Example);

        /// <summary>
        /// Row order is significant, because the constructor adds list items in this order and the
        /// selection handler maps the list position straight back to this array.
        /// </summary>
        private static readonly HintInfo[] Hints =
        [
            new("/*+ INDEX(alias index_name) */", "INDEX", "특정 인덱스를 강제로 사용합니다. 인덱스가 있지만 CBO가 선택하지 않을 때 유효합니다.",
             "SELECT /*+ INDEX(e EMP_IDX) */ * FROM EMPLOYEES e WHERE DEPT_ID = 10"),

            new("/*+ NO_INDEX(alias) */", "NO_INDEX", "해당 테이블에 대한 인덱스 사용을 비활성화합니다.",
             "SELECT /*+ NO_INDEX(e) */ * FROM EMPLOYEES e"),

            new("/*+ FULL(alias) */", "FULL", "Full Table Scan을 강제합니다. 소량 조건이 없는 대용량 처리에 유리합니다.",
             "SELECT /*+ FULL(e) */ * FROM EMPLOYEES e"),

            new("/*+ USE_NL(alias) */", "USE_NL", "Nested Loop Join을 강제합니다. 소량 데이터 + 인덱스 있는 경우에 적합합니다.",
             "SELECT /*+ USE_NL(d) */ e.*, d.* FROM EMP e, DEPT d WHERE e.DEPT_ID = d.ID"),

            new("/*+ USE_HASH(alias) */", "USE_HASH", "Hash Join을 강제합니다. 대량 테이블 조인에 유리합니다.",
             "SELECT /*+ USE_HASH(d) */ e.*, d.* FROM EMP e, DEPT d WHERE e.DEPT_ID = d.ID"),

            new("/*+ USE_MERGE(alias) */", "USE_MERGE", "Sort Merge Join을 강제합니다. 정렬된 대용량 데이터 조인에 사용합니다.",
             "SELECT /*+ USE_MERGE(d) */ * FROM EMP e, DEPT d WHERE e.DEPT_ID = d.ID"),

            new("/*+ LEADING(alias1 alias2) */", "LEADING", "FROM절 테이블의 드라이빙 순서를 지정합니다. 조인 순서를 직접 제어할 때 사용합니다.",
             "SELECT /*+ LEADING(d e) */ * FROM EMP e, DEPT d WHERE e.DEPT_ID = d.ID"),

            new("/*+ PARALLEL(alias, 4) */", "PARALLEL", "병렬 실행을 활성화합니다. 대용량 Full Scan이나 집계 쿼리에 유리합니다.",
             "SELECT /*+ PARALLEL(e, 4) */ COUNT(*) FROM EMPLOYEES e"),

            new("/*+ NO_PARALLEL */", "NO_PARALLEL", "병렬 실행을 비활성화합니다. 테이블에 PARALLEL 속성이 설정된 경우 오버라이드합니다.",
             "SELECT /*+ NO_PARALLEL */ * FROM EMPLOYEES"),

            new("/*+ APPEND */", "APPEND", "Direct Path INSERT로 성능을 크게 향상시킵니다. 대량 INSERT에 사용합니다.",
             "INSERT /*+ APPEND */ INTO LOG_TBL SELECT * FROM SRC"),

            new("/*+ FIRST_ROWS(100) */", "FIRST_ROWS", "처음 n개 행을 빠르게 반환하도록 최적화합니다. 페이징 조회에 적합합니다.",
             "SELECT /*+ FIRST_ROWS(10) */ * FROM EMPLOYEES ORDER BY EMP_ID"),

            new("/*+ ALL_ROWS */", "ALL_ROWS", "전체 행 처리 최적화 — 기본 옵티마이저 목표입니다. 통계 쿼리에 명시적으로 사용합니다.",
             "SELECT /*+ ALL_ROWS */ COUNT(*) FROM EMPLOYEES"),

            new("/*+ ORDERED */", "ORDERED", "FROM절에 기술된 순서대로 조인을 수행합니다.",
             "SELECT /*+ ORDERED */ * FROM T1, T2, T3 WHERE T1.ID=T2.FK AND T2.ID=T3.FK"),

            new("/*+ CACHE(alias) */", "CACHE", "테이블 블록을 버퍼 캐시 LRU 끝에 유지해 반복 조회 성능을 높입니다.",
             "SELECT /*+ CACHE(e) */ * FROM EMPLOYEES e"),

            new("/*+ NO_MERGE(alias) */", "NO_MERGE", "인라인 뷰/서브쿼리의 병합을 방지합니다. 실행계획 제어에 사용합니다.",
             "SELECT /*+ NO_MERGE(v) */ * FROM (SELECT * FROM EMP) v"),

            new("/*+ PUSH_PRED(alias) */", "PUSH_PRED", "조인 조건을 뷰 안으로 밀어 넣어 조기 필터링을 유도합니다.",
             "SELECT /*+ PUSH_PRED(v) */ * FROM V_EMP v WHERE DEPT_ID = 10"),

            new("/*+ UNNEST */", "UNNEST", "서브쿼리를 조인 형태로 변환(풀기)합니다. 서브쿼리 필터의 성능 개선에 사용합니다.",
             "SELECT * FROM EMP WHERE DEPT_ID IN (SELECT /*+ UNNEST */ ID FROM DEPT)"),
        ];

        /// <summary>사용자가 최종 선택한 힌트 텍스트. 취소 시 null</summary>
        public string? ResultHint { get; private set; }

        public HintWizardDialog()
        {
            InitializeComponent();
            // Fits the window to the screen once it has loaded, rather than in the constructor.
            Loaded += (_, _) => MelraFen.UI.Helpers.WindowHelper.FitToScreen(this);

            // Adds items in array order, which keeps list position N pointing at Hints[N].
            foreach (var h in Hints)
                HintList.Items.Add(h.Syntax);

            // Starts with the first hint selected so the detail fields are not empty when the
            // dialog opens.
            HintList.SelectedIndex = 0;
        }

        private void HintList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var idx = HintList.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, and this guard keeps that case from
            // indexing the array; the fields then keep their previous text.
            if (idx < 0 || idx >= Hints.Length) return;
            var h = Hints[idx];
            HintTitle.Text       = h.Title;
            HintDesc.Text        = h.Description;
            HintExample.Text     = h.Example;
            HintInsertText.Text  = h.Syntax;
        }

        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            // Reads the result from the text box at click time, not from the Hints row.
            ResultHint = HintInsertText.Text;
            // ResultHint is already set at this point, so a caller that checks for a true
            // ShowDialog result can read it straight away.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // ResultHint is not touched here and stays null, which is how callers detect a cancel.
            DialogResult = false;
            Close();
        }
    }
}
