using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

public partial class CellLensWindow : Window
{
    /// <summary>
    /// Null for NULL and text cells; when set, the hex view reformats from these bytes instead of
    /// from _rawContent, which for a blob already holds hex text.
    /// </summary>
    private byte[]? _originalBytes;

    // 셀더블클릭(20.c GA) ④: 큰 BLOB/CLOB 처리 경계
    private const int AutoDetectLimit = 1_000_000;               // UTF-8 바이트 수가 이 값을 넘으면 JSON/XML 자동 파싱을 건너뜀(UI 보호)
    private const int HexPreviewLimit = 64 * 1024;               // 16진수 미리보기로 표시하는 최대 바이트 수
    private const long LongTruncationHeuristicBytes = 32767L;    // 기본 LONG 조회문이 잘리는 길이 — 이 바이트 수면 유실 의심을 알림

    /// <summary>
    /// Source for the auto, json, xml and raw views when the mode changes. For a blob this is the
    /// hex text, so those modes operate on hex, not on the original bytes.
    /// </summary>
    private string _rawContent = string.Empty;                    // 현재 표시 모드로 변환된 원본 원시 내용 (복사·ComboBox 변경의 원천)

    // 찾기(텍스트 검색)용 상태
    private readonly List<int> _searchMatches = [];               // ContentBox.Text 안에서 찾은 일치 시작 인덱스들
    /// <summary>
    /// -1 means no current match; otherwise it is a valid index into _searchMatches.
    /// </summary>
    private int _searchMatchIndex = -1;                           // 현재 선택된 일치의 인덱스

    public CellLensWindow()
    {
        InitializeComponent();
    }

    public void LoadCell(string columnName, object? value, int? rowNumber = null)
    {
        ColumnNameText.Text = columnName;
        // Reset per call so the hex view never reformats bytes left over from a previously loaded
        // cell.
        _originalBytes = null;
        HideTruncationBanner();
        // Clears stale match offsets, which would point into the previous cell's text.
        CloseSearch();

        // 행 번호 표시(있을 때만)
        if (rowNumber.HasValue)
        {
            RowNumberText.Text = L.F("CellLens_RowNumber", "{0}행", rowNumber.Value);
            RowNumberText.Visibility = Visibility.Visible;
        }
        else
        {
            RowNumberText.Visibility = Visibility.Collapsed;
        }

        // Both a CLR null and a database NULL display the localized NULL text and skip formatting.
        if (value is null || value == DBNull.Value)
        {
            _rawContent = L.T("CellLens_Null", "NULL");
            ContentBox.Text = _rawContent;
            StatusText.Text = _rawContent;
            SizeText.Text = string.Empty;
            return;
        }

        if (value is byte[] blob)
        {
            // 원본 바이트 보관 — 표시 모드를 바꿀 때 이 바이트로부터 다시 포맷한다
            _originalBytes = blob;
            SizeText.Text = L.F("CellLens_Blob", "{0}바이트", blob.Length.ToString("N0"));
            StatusText.Text = SizeText.Text;

            // A 100,000-byte blob shows only the first 65,536 bytes, and the flag raises the
            // banner.
            var (text, truncated) = FormatBytesAsHex(blob);
            _rawContent = text;

            if (truncated)
                ShowTruncationBanner(L.F("CellLens_HexLimited", "처음 {0:N0}바이트만 16진수로 보여요 (전체 {1:N0}바이트)", HexPreviewLimit, blob.Length));

            ContentBox.Text = _rawContent;

            // 이미지 감지는 아직 표시 공간/파일 로더로 연결되지 않았다 — StatusText에 이미지 데이터임을 알릴 뿐.
            if (blob.Length > 4 && ((blob[0] == 0xFF && blob[1] == 0xD8) ||
                                    (blob[0] == 0x89 && blob[1] == 0x50)))
            {
                StatusText.Text = L.T("CellLens_ImagePreviewPending", "이미지 데이터예요 — 미리보기는 준비 중이에요");
            }
        }
        else
        {
            _rawContent = value.ToString() ?? string.Empty;
            SizeText.Text = L.F("CellLens_TextChars", "텍스트 — {0}자", _rawContent.Length.ToString("N0"));

            // LONG 잘림 의심 — 기본 conn.sql 조회문이 LONG을 32767바이트로 잘라서 읽으므로,
            // 값이 정확히 그 길이에 멈춰 있으면 원본이 더 길 수 있음을 알린다.
            if (System.Text.Encoding.UTF8.GetByteCount(_rawContent) == LongTruncationHeuristicBytes)
                ShowTruncationBanner(L.T("CellLens_LongMaybeTruncated", "이 값은 32,767바이트에서 끝나 있어요. LONG 타입이면 원본이 더 길 수도 있어요."));

            AutoDetectAndDisplay(_rawContent);
        }
    }

    /// <summary>
    /// 표시할 텍스트가 JSON이면 들여쓰기 JSON, XML 문서면 들여쓰기 XML로
    /// 자동 포맷한 뒤 표시한다. 둘 다 아니면 원본 텍스트를 그대로 둔다.
    /// </summary>
    private void AutoDetectAndDisplay(string content)
    {
        // JSON/XML 파싱은 문자열 전체를 새로 만들므로 큰 값에서는 UI 스레드(LoadCell 경유)가 그 시간만큼 멈춘다 —
        // 자동 감지는 문자 수가 아니라 바이트 기준 상한을 두고,
        // 넘으면 원본 텍스트만 표시한다(복사는 항상 원본 그대로).
        if (System.Text.Encoding.UTF8.GetByteCount(content) > AutoDetectLimit)
        {
            ContentBox.Text = content;
            StatusText.Text = L.F("CellLens_TextChars", "텍스트 — {0}자", content.Length.ToString("N0"))
                              + " · " + L.T("CellLens_AutoDetectSkipped", "값이 너무 커서 자동 서식은 생략했어요");
            return;
        }

        // JSON 감지 — 전체가 JSON이면 포맷
        var trimmed = content.TrimStart();
        // A cheap first-character check avoids throwing parser exceptions for ordinary text.
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            // The original content, not the trimmed text, is parsed; JsonDocument accepts leading
            // whitespace.
            if (TryFormatJson(content, out var formatted))
            {
                ContentBox.Text = formatted;
                StatusText.Text = L.T("CellLens_DetectedJson", "JSON (자동감지)");
                return;
            }
        }

        // XML 감지 — 전체가 XML 문서면 포맷
        if (trimmed.StartsWith('<') && TryFormatXml(content, out var xmlFormatted))
        {
            ContentBox.Text = xmlFormatted;
            StatusText.Text = L.T("CellLens_DetectedXml", "XML (자동감지)");
            return;
        }

        // 일반 텍스트
        ContentBox.Text = content;
        StatusText.Text = L.F("CellLens_TextChars", "텍스트 — {0}자", content.Length.ToString("N0"));
    }

    /// <summary>
    /// Any parse failure returns false with the input unchanged; callers fall back to displaying it
    /// as-is.
    /// </summary>
    private static bool TryFormatJson(string s, out string result)
    {
        try
        {
            using var doc = JsonDocument.Parse(s);
            // Re-serializing the parsed document produces indented output from the parse tree.
            result = JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            return true;
        }
        catch
        {
            result = s;
            return false;
        }
    }

    /// <summary>
    /// 셀 값이 XML 문서면 들여쓰기 XML로 포맷.
    /// System.Xml.Linq로 파싱 — 유효하지 않으면 원본 반환.
    /// CLOB/XMLTYPE이 XML 내용을 가지고 있을 때 사용.
    /// </summary>
    private static bool TryFormatXml(string s, out string result)
    {
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(s);
            // XDocument.ToString indents by default; it does not output an XML declaration.
            result = doc.ToString();
            return true;
        }
        catch
        {
            result = s;
            return false;
        }
    }

    private void ViewMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent for the IsSelected item, before
        // ContentBox exists.
        if (ContentBox is null) return;
        var mode = (ViewModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";

        // 이전 표시 모드의 안내(예: "전체 N바이트 중 64KB만 표시")가 남지 않도록 새 모드로 표시하기 전에 숨긴다
        HideTruncationBanner();
        // Match offsets point into the previous mode's text; the next search runs on the new content.
        _searchMatches.Clear();
        _searchMatchIndex = -1;
        if (SearchStatusText is not null) SearchStatusText.Text = string.Empty;

        switch (mode)
        {
            case "auto":
                AutoDetectAndDisplay(_rawContent);
                break;

            case "xml":
                // A failed parse shows _rawContent unformatted, and the status text stays
                // unchanged.
                ContentBox.Text = TryFormatXml(_rawContent, out var xml) ? xml : _rawContent;
                break;

            case "json":
                ContentBox.Text = TryFormatJson(_rawContent, out var json) ? json : _rawContent;
                break;

            case "hex":
                if (_originalBytes is not null)
                {
                    // LoadCell에서 바이트로 로드한 경우 — 원본 바이트를 다시 포맷(이전 변환으로 훼손된 원시 내용을 쓰지 않음)
                    var (hex, truncated) = FormatBytesAsHex(_originalBytes);
                    ContentBox.Text = hex;
                    if (truncated)
                        ShowTruncationBanner(L.F("CellLens_HexLimited", "처음 {0:N0}바이트만 16진수로 보여요 (전체 {1:N0}바이트)", HexPreviewLimit, _originalBytes.Length));
                }
                else
                {
                    // 텍스트 셀에서 모드를 바꾼 경우 — 표시된 텍스트 대신 원본 값의 원시 내용을 UTF-8 바이트로 헥사 표시
                    var (hex, truncated) = FormatBytesAsHex(System.Text.Encoding.UTF8.GetBytes(_rawContent));
                    ContentBox.Text = hex;
                    if (truncated)
                        ShowTruncationBanner(L.F("CellLens_HexLimited", "처음 {0:N0}바이트만 16진수로 보여요 (전체 {1:N0}바이트)", HexPreviewLimit, System.Text.Encoding.UTF8.GetByteCount(_rawContent)));
                }
                break;

            default:
                ContentBox.Text = _rawContent;
                break;
        }
    }

    /// <summary>
    /// 바이트 배열을 16진수 텍스트로 변환. 너무 큰 값을 그대로 풀어놓으면 UI가 멎을 수 있어
    /// 미리보기 바이트 수를 제한하고, 제한에 걸렸는지도 함께 알려준다.
    /// </summary>
    private static (string text, bool truncated) FormatBytesAsHex(byte[] bytes)
    {
        // Example: 70,000 bytes gives n = 65,536 and truncated = true; 65,536 bytes exactly is not
        // truncated.
        bool truncated = bytes.Length > HexPreviewLimit;
        int n = truncated ? HexPreviewLimit : bytes.Length;
        // About three characters per byte: two hex digits plus a space or line break.
        var sb = new System.Text.StringBuilder(n * 3);
        for (int i = 0; i < n; i++)
        {
            // Sixteen bytes per line; a line break replaces the separator space before each 17th
            // byte.
            if (i > 0 && i % 16 == 0) sb.AppendLine();
            else if (i > 0) sb.Append(' ');
            sb.Append(bytes[i].ToString("X2"));
        }
        return (sb.ToString(), truncated);
    }

    /// <summary>셀 값 일부만 표시되는 상황(16진수 64KB 제한, LONG 잘림 의심)을 사용자에게 알리는 안내 배너를 표시한다.</summary>
    private void ShowTruncationBanner(string text)
    {
        TruncationBannerText.Text = text;
        TruncationBanner.Visibility = Visibility.Visible;
    }

    private void HideTruncationBanner()
    {
        TruncationBanner.Visibility = Visibility.Collapsed;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies what is displayed (formatted or hex), not _rawContent.
            Clipboard.SetText(ContentBox.Text);
            StatusText.Text = L.T("CellLens_Copied", "복사했어요");
        }
        catch (Exception ex)
        {
            StatusText.Text = L.F("CellLens_CopyFailed", "복사 실패 — {0}", ex.Message);
        }
    }

    // 줄바꿈 토글 — ToggleButton은 Checked/Unchecked로 상태를 알린다.
    private void WrapToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (ContentBox is null) return;
        ContentBox.TextWrapping = WrapToggle.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    // Esc는 열린 찾기 바를 먼저 닫고, 없으면 창을 닫는다
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // With the bar open, Esc only closes the search and is marked handled, so the window
            // stays open.
            if (SearchBar.Visibility == Visibility.Visible)
            {
                CloseSearch();
                e.Handled = true;
            }
            else
            {
                Close();
            }
        }
        else if (e.Key == System.Windows.Input.Key.F && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            OpenSearch();
            e.Handled = true;
        }
    }

    private void FindButton_Click(object sender, RoutedEventArgs e) => OpenSearch();

    private void OpenSearch()
    {
        SearchBar.Visibility = Visibility.Visible;
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void CloseSearch()
    {
        SearchBar.Visibility = Visibility.Collapsed;
        _searchMatches.Clear();
        _searchMatchIndex = -1;
        if (SearchStatusText is not null) SearchStatusText.Text = string.Empty;
    }

    private void CloseSearch_Click(object sender, RoutedEventArgs e)
    {
        CloseSearch();
        ContentBox.Focus();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RunSearch();
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift)
                FindPrevious();
            else
                FindNext();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            CloseSearch();
            ContentBox.Focus();
            e.Handled = true;
        }
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();
    private void FindPrev_Click(object sender, RoutedEventArgs e) => FindPrevious();

    /// <summary>SearchBox의 검색어로 ContentBox 텍스트를 훑어 모든 일치 시작 인덱스를 <see cref="_searchMatches"/>에 모으고, 있으면 첫 번째 일치를 선택한다.</summary>
    private void RunSearch()
    {
        _searchMatches.Clear();
        _searchMatchIndex = -1;
        var needle = SearchBox.Text;
        if (string.IsNullOrEmpty(needle))
        {
            SearchStatusText.Text = string.Empty;
            return;
        }

        var haystack = ContentBox.Text;
        int idx = 0;
        // Advancing by found + 1 counts overlapping matches, e.g. "aa" in "aaa" at 0 and 1.
        while (idx <= haystack.Length)
        {
            // Case-insensitive ordinal search on the current ContentBox text, so offsets match
            // what Select uses.
            var found = haystack.IndexOf(needle, idx, StringComparison.OrdinalIgnoreCase);
            if (found < 0) break;
            _searchMatches.Add(found);
            idx = found + 1;
        }

        if (_searchMatches.Count == 0)
        {
            SearchStatusText.Text = L.T("CellLens_Find_NoMatch", "찾는 내용이 없어요");
            return;
        }

        _searchMatchIndex = 0;
        SelectMatch(needle.Length);
    }

    /// <summary>다음 일치로 이동한다(끝까지 가면 처음으로 돌아감).</summary>
    private void FindNext()
    {
        // An empty list may only mean there was no search yet, so search instead of cycling.
        if (_searchMatches.Count == 0) { RunSearch(); return; }
        _searchMatchIndex = (_searchMatchIndex + 1) % _searchMatches.Count;
        SelectMatch(SearchBox.Text.Length);
    }

    /// <summary>이전 일치로 이동한다(처음 이전은 끝으로 돌아감).</summary>
    private void FindPrevious()
    {
        if (_searchMatches.Count == 0) { RunSearch(); return; }
        // Adding Count before the modulo keeps index 0 - 1 from going negative; it wraps to the
        // last match.
        _searchMatchIndex = (_searchMatchIndex - 1 + _searchMatches.Count) % _searchMatches.Count;
        SelectMatch(SearchBox.Text.Length);
    }

    /// <summary>현재 <see cref="_searchMatchIndex"/>의 일치를 ContentBox에서 선택해 보이게 하고 안내 문구를 갱신한다.</summary>
    private void SelectMatch(int length)
    {
        // Guards against stale state after CloseSearch or an empty result.
        if (_searchMatchIndex < 0 || _searchMatchIndex >= _searchMatches.Count) return;
        var start = _searchMatches[_searchMatchIndex];
        ContentBox.Select(start, length);
        ContentBox.Focus();
        SearchStatusText.Text = L.F("CellLens_Find_MatchCount", "{0}/{1}건", _searchMatchIndex + 1, _searchMatches.Count);
    }
}
