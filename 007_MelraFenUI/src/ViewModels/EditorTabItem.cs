using CommunityToolkit.Mvvm.ComponentModel;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// 編輯器分頁的基底類別
/// <para>
/// TabControl（View）綁定的就是這個類型。
/// </para>
/// </summary>
public abstract partial class EditorTabItem : BaseViewModel
{
    [ObservableProperty]
    private string _title = string.Empty;

    /// <summary>
    /// Observable, so bound views update as soon as the tab gains or loses unsaved changes.
    /// </summary>
    [ObservableProperty]
    private bool _isDirty;

    /// <summary>
    /// 這個分頁對應的工作區工作 id；沒有對應時為 null。
    /// </summary>
    public string? WorkspaceWorkId { get; set; }

    /// <summary>
    /// 這個分頁是不是「工具分頁」（不連到資料庫的分頁）。
    /// </summary>
    public abstract bool IsToolTab { get; }
}
