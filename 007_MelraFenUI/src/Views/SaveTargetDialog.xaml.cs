using System.Runtime.InteropServices;
using System.Windows;
using MelraFen.Core.Workspace;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>
/// 작업 저장 시, 사용자에게 "어디에 저장할까요?"를 묻는 창.
/// 선택지는 ① '사용자 작업' ② '쿼리편집기 파일'.
/// </summary>
public partial class SaveTargetDialog : Window
{
    /// <summary>버튼에 표시하는 작업명 최대 길이 — 버튼이 화면 폭을 지나치게 차지하지 않게 한다.</summary>
    private const int MaxWorkNameOnButton = 24;

    /// <summary>
    /// 선택 결과. Cancel이면 <see cref="SaveTargetKind.Ask"/>.
    /// (기본값 Ask — 창이 닫히기 전에 내용을 읽는 호출부가 있어도 안전하다: 아무 일도 일어나지 않는다.)
    /// </summary>
    public SaveTargetKind Choice { get; private set; } = SaveTargetKind.Ask;

    /// <summary>"다시 묻지 않기" 체크 여부.</summary>
    public bool RememberChoice => RememberCheck.IsChecked == true;

    /// <param name="targetWorkName">"사용자 작업에 저장" 버튼에 붙일 작업명. null/빈 문자열이면 새 작업 저장을 뜻한다.</param>
    /// <param name="originGone">보고 있던 작업이 쿼리편집기에서 닫혔는지 — true면 안내 문구를 보여준다.</param>
    public SaveTargetDialog(string? targetWorkName, bool originGone)
    {
        InitializeComponent();

        // Null, empty and whitespace-only names all get the new-work label.
        if (string.IsNullOrWhiteSpace(targetWorkName))
        {
            ToWorkText.Text = L.T("Save_Ask_ToWorkNew", "사용자 작업에 저장 (새 작업 만들기)");
        }
        else
        {
            var name = targetWorkName.Trim();
            // Example: a 30-character name shows its first 24 characters plus "…".
            var display = name.Length > MaxWorkNameOnButton ? name[..MaxWorkNameOnButton] + "…" : name;
            ToWorkText.Text = L.F("Save_Ask_ToWorkNamed", "사용자 작업에 저장 — {0}", display);
            if (display != name) ToWorkButton.ToolTip = name;   // 잘렸으면 전체 이름을 툴팁으로
        }

        if (originGone) OriginGoneNotice.Visibility = Visibility.Visible;

        // Focus is set once the window has loaded, so the save-to-work button starts focused.
        Loaded += (_, _) => ToWorkButton.Focus();
    }

    private void ToWork_Click(object sender, RoutedEventArgs e) => Finish(SaveTargetKind.Work);

    private void ToFile_Click(object sender, RoutedEventArgs e) => Finish(SaveTargetKind.File);

    /// <summary>
    /// IsCancel routes Esc here. Closing from the title bar skips this, and Choice keeps its
    /// default of Cancel.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = SaveTargetKind.Ask;
        DialogResult = false;
        Close();
    }

    private void Finish(SaveTargetKind choice)
    {
        Choice = choice;
        // DialogResult may only be set on a window opened with ShowDialog. On any other window it
        // throws.
        DialogResult = true;
        Close();
    }
}
