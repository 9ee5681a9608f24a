/*
 * Holds one editable column of a table design and tracks whether it differs from the column it was
 * loaded from. The Original* values are fixed at creation, and the other properties hold the
 * current edits. Each edit setter raises a change for its own property and then for DiffBadge, so
 * a bound badge is re-read every time any tracked value changes. A row whose OriginalName is null
 * counts as new rather than modified.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

public class ColumnEditRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the edited values; a brand-new row starts with empty text, false flags
    /// and a data type of VARCHAR2.
    /// </summary>
    private bool _isPk;
    private bool _isNotNull;
    private string _defaultVal = "";
    private string _comments = "";
    /// <summary>
    /// Snapshot of the loaded column; these values are init-only, so they stay fixed while the
    /// current values are edited.
    /// </summary>
    public string? OriginalName    { get; init; }
    public string? OriginalDataType { get; init; }
    public string? OriginalLength  { get; init; }
    public string? OriginalScale   { get; init; }
    public bool? OriginalIsNotNull { get; init; }
    public string? OriginalDefaultVal { get; init; }
    public string? OriginalComments { get; init; }
    public bool? OriginalIsPk      { get; init; }

    public bool IsPk
    {
        get => _isPk;
        set { _isPk = value; OnPC(); OnPC(nameof(DiffBadge)); }
    }
    /// <summary>
    /// Same pattern as the other setters: raise the property's own change, then DiffBadge.
    /// </summary>
    public string ColumnName { get => _columnName; set { _columnName = value; OnPC(); OnPC(nameof(DiffBadge)); } }
    public string DataType   { get => _dataType;   set { _dataType = value;   OnPC(); OnPC(nameof(DiffBadge)); } }
    public string Length     { get => _length;      set { _length = value;     OnPC(); OnPC(nameof(DiffBadge)); } }
    public string Scale      { get => _scale;       set { _scale = value;      OnPC(); OnPC(nameof(DiffBadge)); } }
    public bool IsNotNull
    {
        get => _isNotNull;
        set { _isNotNull = value; OnPC(); OnPC(nameof(DiffBadge)); }
    }
    public string DefaultVal
    {
        get => _defaultVal;
        set { _defaultVal = value; OnPC(); OnPC(nameof(DiffBadge)); }
    }
    public string Comments
    {
        get => _comments;
        set { _comments = value; OnPC(); OnPC(nameof(DiffBadge)); }
    }

    private string _columnName = "";
    private string _dataType = "VARCHAR2";
    private string _length = "", _scale = "";

    public string DiffBadge
    {
        get
        {
            // A null OriginalName marks a row with no loaded original, so it gets the new-row text
            // from L.T before any comparison is made.
            if (OriginalName == null) return L.T("Des_Diff_New", "신규");
            if (!IsModifiedFromOriginal()) return "";
            return L.T("Des_Diff_Modified", "수정");
        }
    }

    /// <summary>
    /// A null original counts as empty text or false. For example, OriginalLength null with Length
    /// "" is unchanged, but Length "10" is modified. ColumnName is compared without a fallback
    /// because OriginalName is known to be non-null here.
    /// </summary>
    private bool IsModifiedFromOriginal() =>
        ColumnName != OriginalName ||
        DataType != (OriginalDataType ?? "") ||
        Length != (OriginalLength ?? "") ||
        Scale != (OriginalScale ?? "") ||
        IsNotNull != (OriginalIsNotNull ?? false) ||
        DefaultVal != (OriginalDefaultVal ?? "") ||
        Comments != (OriginalComments ?? "") ||
        IsPk != (OriginalIsPk ?? false);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no argument is given.
    /// </summary>
    private void OnPC([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
