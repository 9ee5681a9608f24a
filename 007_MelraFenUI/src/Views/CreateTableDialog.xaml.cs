/*
 * Backs a dialog that builds a CREATE TABLE script from a table name, an optional tablespace and
 * an editable grid of column definitions, and shows the script as a live preview. Almost every
 * input or grid change calls RefreshPreview, which rebuilds GeneratedDdl with BuildDdl and copies
 * it into the preview box. Entering a logical (Korean) name for the table or a column triggers
 * Suggest, which fills in a physical name from a plugin user dictionary, a built-in term table and
 * a suffix table. Execute commits pending grid edits, refreshes the script and closes with a true
 * result only when a table name is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views
{
    public partial class CreateTableDialog : Window
    {
        /// <summary>
        /// The grid rows; BuildDdl reads them in this order, so moving rows changes column order in
        /// the script.
        /// </summary>
        public ObservableCollection<ColumnDef> Columns { get; }
        /// <summary>
        /// Type names for the grid; BuildDdl appends a length only to types outside DATE, CLOB,
        /// BLOB, INTEGER and FLOAT.
        /// </summary>
        public List<string> DataTypes { get; } = new()
        {
            "VARCHAR2","CHAR","NUMBER","DATE","TIMESTAMP","CLOB","BLOB","INTEGER","FLOAT","RAW"
        };
        /// <summary>
        /// Rebuilt on every RefreshPreview, so after the dialog closes it holds the script built
        /// from the final inputs.
        /// </summary>
        public string GeneratedDdl { get; private set; } = "";
        /// <summary>
        /// Yields an empty string while TxtTableName is still null instead of throwing.
        /// </summary>
        public string TableNameText => TxtTableName?.Text.Trim().ToUpper() ?? "";

        /// <summary>
        /// True while a deferred column-name suggestion runs, so grid edit events raised by setting
        /// the name are ignored instead of re-entering.
        /// </summary>
        private bool _suggestingName = false;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.FitToScreen(this);
            // Builds the preview once so it shows the placeholder script before anything is typed.
            RefreshPreview();
            TxtLogicalTable.Focus();
        }

        private void Input_Changed(object sender, TextChangedEventArgs e) => RefreshPreview();

        private void TxtLogicalTable_TextChanged(object sender, TextChangedEventArgs e)
        {
            var logical = TxtLogicalTable.Text.Trim();
            // Suggests a table name only while the physical name is blank, so once it is filled or
            // typed, later logical-name edits never overwrite it.
            if (!string.IsNullOrEmpty(logical) && string.IsNullOrWhiteSpace(TxtTableName.Text))
                TxtTableName.Text = Suggest(logical);
            RefreshPreview();
        }

        private void AddColumn_Click(object sender, RoutedEventArgs e)
        {
            // Default names follow the row count, e.g. a third row becomes COL3; the suggestion
            // logic treats names of this shape as replaceable.
            Columns.Add(new ColumnDef { Name = $"COL{Columns.Count + 1}" });
            // Selects and scrolls to the new row so the user can edit it at once.
            ColGrid.SelectedIndex = Columns.Count - 1;
            ColGrid.ScrollIntoView(Columns.Last());
            RefreshPreview();
        }

        private void RemoveColumn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row is selected or the selection is not a ColumnDef.
            if (ColGrid.SelectedItem is ColumnDef c) { Columns.Remove(c); RefreshPreview(); }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            int i = ColGrid.SelectedIndex;
            // i > 0 rules out both the top row and -1 (no selection).
            if (i > 0) { Columns.Move(i, i - 1); ColGrid.SelectedIndex = i - 1; RefreshPreview(); }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            int i = ColGrid.SelectedIndex;
            // Stops at the last row; -1 (no selection) is also excluded.
            if (i >= 0 && i < Columns.Count - 1) { Columns.Move(i, i + 1); ColGrid.SelectedIndex = i + 1; RefreshPreview(); }
        }

        // ── 로직: 컬럼 선택 변경 시 미리보기 갱신 ─────────────────
        private void ColGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            // 현재 셀(커밋된 것) 기준으로 미리보기 갱신
            Dispatcher.BeginInvoke(new Action(RefreshPreview),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        // ── 로직: 컬럼 논리명 입력 완료 시 영문명 자동 제안 ───────
        private void ColGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // 자동 제안 중 재진입 방지
            if (_suggestingName) return;
            // TextBox 편집이 "확정"되는 시점(Enter / 포커스 이탈)만 반응
            if (e.EditAction != DataGridEditAction.Commit) return;
            // 편집된 열이 "논리명" 컬럼일 때만 (영문명 열에서는 발동하지 않음)
            if (e.Column.Header?.ToString() != "논리명(KR)") return;

            // The placeholder new-item row is not a ColumnDef, so edits there are ignored.
            var row = e.Row.Item;
            if (!(row is ColumnDef col)) return;
            if (!(e.EditingElement is TextBox tb)) return;
            var logical = tb.Text.Trim();
            if (string.IsNullOrEmpty(logical)) return;

            // Deferred to the dispatcher so the name change runs after this edit-ending handler
            // has returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _suggestingName = true;
                try
                {
                    // 영문명이 비어있거나, 자동으로 넣어둔 "COL1" 같은 기본값일 때만 덮어쓰기
                    if (string.IsNullOrWhiteSpace(col.Name) ||
                        Regex.IsMatch(col.Name, @"^COL\d+$"))
                    {
                        // Only a blank name or a default such as COL3 is replaced; COL3A or a
                        // typed name is kept.
                        col.Name = Suggest(logical);
                    }
                    RefreshPreview();
                }
                catch
                {
                    // If suggestion or preview throws, falls back to the upper-cased logical name
                    // under the same overwrite rule.
                    if (string.IsNullOrWhiteSpace(col.Name) ||
                        Regex.IsMatch(col.Name, @"^COL\d+$"))
                    {
                        col.Name = logical.ToUpperInvariant();
                    }
                    RefreshPreview();
                }
                finally { _suggestingName = false; }
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        // ── 로직: 클립보드 복사(호출할 때만 DDL 본문을 생성) ─────
        private void CopyDdl_Click(object sender, RoutedEventArgs e)
        {
            // Refreshing first makes the copied text match the current inputs, not the last
            // preview.
            RefreshPreview(); // 미리보기 텍스트 박스 갱신도 겸함
            // GeneratedDdl stays empty only if RefreshPreview returned early, so there is nothing
            // to copy.
            if (string.IsNullOrWhiteSpace(GeneratedDdl)) return;
            try
            {
                Clipboard.SetText(GeneratedDdl);
            }
            catch (Exception ex)
            {
                // A clipboard failure is reported as a warning; the dialog stays open.
                MessageBox.Show(this,L.F("Win_CreateTable_ClipboardCopyFailed_Message", "클립보드에 복사하지 못했습니다: {0}", ex.Message),L.T("Win_CreateTable_Title", "테이블 만들기"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Execute_Click(object sender, RoutedEventArgs e)
        {
            // Commits any cell still being edited so its value reaches Columns before the final
            // script is built.
            ColGrid.CommitEdit(DataGridEditingUnit.Row, true);
            RefreshPreview();
            // Only the table name is required; a grid with no named columns still closes with the
            // placeholder script.
            if (string.IsNullOrWhiteSpace(TxtTableName.Text.Trim()))
            {
                MessageBox.Show(this, L.T("Win_CreateTable_NameRequired_Message", "테이블명을 입력하세요."), L.T("Win_CreateTable_Title", "테이블 만들기"),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtTableName.Focus();
                return;
            }
            DialogResult = true;
            Close();
        }

       

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        // ══════ DDL 생성 ══════
        private void RefreshPreview()
        {
            // Text-changed handlers can run during initialization, before these controls exist, so
            // nothing is built until both are set.
            if (TxtPreview == null || TxtTableName == null) return;
            GeneratedDdl = BuildDdl();
            TxtPreview.Text = GeneratedDdl;
        }

        private string BuildDdl()
        {
            string tbl = TxtTableName.Text.Trim().ToUpper();
            // A blank table name produces a preview under MY_TABLE; Execute still refuses to close
            // with it.
            if (string.IsNullOrWhiteSpace(tbl)) tbl = "MY_TABLE";
            string ts = TxtTablespace?.Text.Trim();
            if (string.IsNullOrWhiteSpace(ts)) ts = "USERS";

            var sb = new StringBuilder();
            var cols = new List<string>();
            var pkCols = new List<string>();
            // Counts rows with blank names, which are left out of the script and reported in a
            // leading warning comment.
            int skipped = 0;

            foreach (var col in Columns)
            {
                if (string.IsNullOrWhiteSpace(col.Name)) { skipped++; continue; }
                string name = col.Name.Trim().ToUpper();
                // A row with no type chosen is treated as VARCHAR2.
                string type = col.DataType ?? "VARCHAR2";
                string len = col.LengthPrecision?.Trim() ?? "";
                string ty;
                switch (type)
                {
                    case "DATE": case "CLOB": case "BLOB": case "INTEGER": case "FLOAT": ty = type; break;
                    // For example, NUMBER with length 10,2 gives NUMBER(10,2), and VARCHAR2 with
                    // no length stays bare.
                    default: ty = string.IsNullOrEmpty(len) ? type : $"{type}({len})"; break;
                }
                // The default text is inserted as typed (only trimmed), so string defaults must
                // include their own quotes.
                string def = string.IsNullOrWhiteSpace(col.DefaultValue) ? "" : " DEFAULT " + col.DefaultValue.Trim();
                // A primary-key column is always emitted as NOT NULL, even when its NotNull box is
                // unchecked.
                string nn = col.NotNull || col.PrimaryKey ? " NOT NULL" : "";
                // Pads the name left-aligned to 28 characters so the type column lines up in the
                // preview.
                cols.Add($"  {name,-28} {ty}{def}{nn}");
                if (col.PrimaryKey) pkCols.Add(name);
            }

            // With no named columns, returns a one-line SQL comment instead of a CREATE statement.
            if (cols.Count == 0) return "-- 컬럼을 추가하세요";
            // All key columns form one composite constraint named PK_ plus the table name, e.g.
            // PK_ORDERS.
            if (pkCols.Count > 0) cols.Add($"  CONSTRAINT PK_{tbl} PRIMARY KEY ({string.Join(", ", pkCols)})");

            if (skipped > 0) sb.AppendLine($"-- ⚠ 이름 없는 컬럼 {skipped}개가 빠졌습니다");
            sb.AppendLine($"CREATE TABLE {tbl}");
            sb.AppendLine("(");
            // Joining puts a comma after every column line but the last, with the constraint line
            // last.
            sb.AppendLine(string.Join(",\n", cols));
            sb.AppendLine(")");
            sb.AppendLine($"TABLESPACE {ts};");
            sb.AppendLine();

            string logical = TxtLogicalTable?.Text.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(logical))
                sb.AppendLine($"COMMENT ON TABLE {tbl} IS '{logical.Replace("'", "''")}';");

            // Uses the same blank-name filter as the first pass, so comments only target columns
            // that were created.
            foreach (var col in Columns.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
            {
                bool hasName = !string.IsNullOrWhiteSpace(col.LogicalName);
                bool hasCmt = !string.IsNullOrWhiteSpace(col.Comment);
                if (!hasName && !hasCmt) continue;
                string cname = col.Name.Trim().ToUpper();
                // Logical name 고객명 with comment 'VIP' gives '[고객명] VIP'; either one alone is used
                // as is.
                string text = hasName && hasCmt ? $"[{col.LogicalName}] {col.Comment}"
                            : hasName ? col.LogicalName
                            : col.Comment;
                sb.AppendLine($"COMMENT ON COLUMN {tbl}.{cname} IS '{text.Replace("'", "''")}';");
            }

            return sb.ToString();
        }

        // ══════ 영문명 제안 ══════
        private static readonly Dictionary<string, string> _termDict = new(StringComparer.OrdinalIgnoreCase)
        {
            ["번호"] = "NO", ["아이디"] = "ID", ["코드"] = "CD", ["명"] = "NM",
            ["명칭"] = "NM", ["이름"] = "NM", ["날짜"] = "DT", ["일자"] = "DT", ["일시"] = "DTM",
            ["시간"] = "TM", ["시각"] = "TM", ["년도"] = "YYYY", ["수량"] = "QTY",
            ["수"] = "CNT", ["건수"] = "CNT", ["금액"] = "AMT", ["가격"] = "PRC",
            ["요금"] = "FEE", ["합계"] = "TOT", ["총계"] = "TOT", ["합"] = "TOT",
            ["여부"] = "YN", ["상태"] = "STS", ["구분"] = "GBN", ["유형"] = "TP",
            ["종류"] = "TP", ["분류"] = "CAT", ["순서"] = "ORD", ["순번"] = "SEQ",
            ["차수"] = "NO", ["설명"] = "DESC", ["내용"] = "CONT", ["비고"] = "RMRK",
            ["주소"] = "ADDR", ["전화"] = "TEL", ["이메일"] = "EMAIL", ["등록"] = "REG",
            ["수정"] = "UPD", ["삭제"] = "DEL", ["시작"] = "START", ["종료"] = "END",
            ["완료"] = "COMP", ["등록일시"] = "REG_DTM", ["수정일시"] = "UPD_DTM",
            ["생성일시"] = "CRT_DTM", ["등록일"] = "REG_DT", ["수정일"] = "UPD_DT",
            ["생성일"] = "CRT_DT", ["등록자"] = "REG_ID", ["수정자"] = "UPD_ID",
            ["생성자"] = "CRT_ID", ["승인"] = "APPR", ["거부"] = "DENY", ["취소"] = "CNCL",
            ["확인"] = "CHK", ["검사"] = "INSP", ["검증"] = "VALID", ["결과"] = "RSLT",
            ["메시지"] = "MSG", ["오류"] = "ERR", ["버전"] = "VER", ["레벨"] = "LVL",
            ["단계"] = "STEP", ["위치"] = "LOC", ["경로"] = "PATH", ["파일"] = "FILE",
            ["이미지"] = "IMG", ["사진"] = "IMG", ["영상"] = "VDO", ["크기"] = "SIZE",
            ["무게"] = "WGT", ["길이"] = "LEN", ["시작일"] = "START_DT", ["종료일"] = "END_DT",
            ["만료일"] = "EXP_DT", ["최대"] = "MAX", ["최소"] = "MIN", ["평균"] = "AVG",
            ["고객"] = "CUST", ["회원"] = "MBR", ["사용자"] = "USR", ["직원"] = "EMP",
            ["관리자"] = "ADMIN", ["담당자"] = "PIC", ["부서"] = "DEPT", ["팀"] = "TEAM",
            ["조직"] = "ORG", ["상품"] = "PROD", ["제품"] = "PROD", ["품목"] = "ITEM",
            ["주문"] = "ORD", ["계약"] = "CNT", ["거래"] = "TXN", ["결제"] = "PAY",
            ["입금"] = "DEP", ["출금"] = "WTD", ["재고"] = "STK", ["창고"] = "WH",
            ["물류"] = "LOG", ["카테고리"] = "CAT", ["그룹"] = "GRP", ["클래스"] = "CLS",
            ["프로젝트"] = "PROJ", ["작업"] = "TASK", ["업무"] = "BIZ", ["권한"] = "AUTH",
            ["역할"] = "ROLE", ["메뉴"] = "MENU", ["공지"] = "NOTI", ["알림"] = "NOTI",
            ["메모"] = "MEMO", ["첨부"] = "ATTCH", ["배송"] = "DLVR", ["반품"] = "RTN",
            ["포인트"] = "PNT", ["쿠폰"] = "CPNN", ["할인"] = "DCNT", ["세금"] = "TAX",
            ["부가세"] = "VAT", ["은행"] = "BANK", ["계좌"] = "ACNT", ["카드"] = "CARD",
            ["국가"] = "CNTRY", ["도시"] = "CITY", ["지역"] = "AREA", ["구역"] = "ZONE",
            ["언어"] = "LANG", ["통화"] = "CURR",
            ["고객번호"] = "CUST_NO", ["고객아이디"] = "CUST_ID", ["고객명"] = "CUST_NM",
            ["회원번호"] = "MBR_NO", ["회원아이디"] = "MBR_ID", ["회원명"] = "MBR_NM",
            ["상품번호"] = "PROD_NO", ["상품코드"] = "PROD_CD", ["상품명"] = "PROD_NM",
            ["주문번호"] = "ORD_NO", ["주문일자"] = "ORD_DT", ["주문금액"] = "ORD_AMT",
            ["직원번호"] = "EMP_NO", ["직원아이디"] = "EMP_ID", ["직원명"] = "EMP_NM",
            ["부서코드"] = "DEPT_CD", ["부서명"] = "DEPT_NM", ["권한코드"] = "AUTH_CD",
            ["역할코드"] = "ROLE_CD",
            ["파일명"] = "FILE_NM", ["파일크기"] = "FILE_SIZE", ["파일경로"] = "FILE_PATH",
            ["상태코드"] = "STS_CD", ["구분코드"] = "GBN_CD",
        };

        /// <summary>
        /// Scanned in array order and the first matching suffix wins, so order decides which suffix
        /// applies.
        /// </summary>
        private static readonly (string suffix, string sub)[] _suffixMap =
        {
            ("번호","NO"), ("아이디","ID"), ("코드","CD"), ("명칭","NM"), ("이름","NM"),
            ("날짜","DT"), ("일자","DT"), ("일시","DTM"), ("시간","TM"),
            ("수량","QTY"), ("금액","AMT"), ("금","AMT"), ("여부","YN"), ("상태","STS"),
            ("유형","TP"), ("구분","GBN"), ("설명","DESC"), ("내용","CONT"), ("주소","ADDR"),
            ("순번","SEQ"), ("순서","ORD"), ("수","CNT"), ("건수","CNT"), ("자","ID"), ("명","NM"),
        };

        /// <summary>
        /// Returns "" for blank input; otherwise tries the user dictionary, then the built-in table
        /// on the whole text, then splits on spaces, brackets, underscores, hyphens, slashes and
        /// middle dots.
        /// </summary>
        private static string Suggest(string logical)
        {
            if (string.IsNullOrWhiteSpace(logical)) return "";
            logical = logical.Trim();

            // ─── 0) plugin 사용자 사전이 우선 ───
            var pluginHit = Settings.TermDictionaryService.Instance.Lookup(logical);
            // A user-dictionary hit wins over everything and is upper-cased.
            if (pluginHit != null) return pluginHit.ToUpper();

            // 1) 통째 매핑이 사전에 있으면
            if (_termDict.TryGetValue(logical, out var whole)) return whole;

            // 2) 조합형: 공백/구두점/괄호를 기준으로 토큰 나눠 각각 매핑
            //    예) "고객 명" → "CUST" + "NM" = CUST_NM
            var tokens = System.Text.RegularExpressions.Regex.Split(logical, @"[\s\(\)\[\]_\-/·]+")
                .Where(t => !string.IsNullOrEmpty(t)).ToList();
            // For example, 배송 상태 splits into 배송 and 상태, mapping to DLVR and STS, joined as
            // DLVR_STS.
            if (tokens.Count > 1)
            {
                // 토큰별로 사전 매핑 우선, 없으면 단일 토큰 규칙 적용
                var parts = tokens.Select(t =>
                {
                    // For each token the built-in table is checked before SuggestSingle, so here
                    // it takes precedence over the user dictionary.
                    if (_termDict.TryGetValue(t, out var hit)) return hit;
                    return SuggestSingle(t);
                }).ToList();
                return string.Join("_", parts);
            }

            // 3) 단일 토큰
            return SuggestSingle(logical);
        }

        /// <summary>
        /// Maps one token: user dictionary, then the built-in table, then the first matching suffix
        /// with its head mapped separately.
        /// </summary>
        private static string SuggestSingle(string token)
        {
            // 사용자 사전 먼저
            var pluginHit = Settings.TermDictionaryService.Instance.Lookup(token);
            if (pluginHit != null) return pluginHit.ToUpper();

            if (_termDict.TryGetValue(token, out var whole)) return whole;
            foreach (var (suf, sub) in _suffixMap)
            {
                // The length check keeps the head non-empty, so a token equal to a suffix is not
                // split.
                if (token.EndsWith(suf) && token.Length != suf.Length)
                {
                    var head = token[..^suf.Length];
                    // With no dictionary hits, 배송상태 splits into 배송 + 상태 and gives DLVR_STS; an
                    // unknown head is only upper-cased and stays Korean.
                    var headEn = _termDict.TryGetValue(head, out var h) ? h : head.ToUpper();
                    return $"{headEn}_{sub}";
                }
            }
            // The range covers the precomposed Hangul syllable block; a token with none, such as
            // abc, becomes ABC, and Hangul tokens are returned unchanged.
            if (!token.Any(c => c >= '가' && c <= '힣')) return token.ToUpper();
            return token;
        }
    }
}
