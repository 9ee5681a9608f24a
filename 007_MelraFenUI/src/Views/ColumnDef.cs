/*
 * Holds one table column's definition for a designer DataGrid. Name and LogicalName raise
 * PropertyChanged only when the new value differs from the stored one. The other properties are
 * plain auto-properties with defaults (VARCHAR2, length "100"), so setting them in code does not
 * notify a bound view.
 */
using System.ComponentModel;

namespace MelraFen.UI.Views;

/// <summary>컬럼 정의 (설계기 DataGrid 바인딩).</summary>
public class ColumnDef : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }

    private string _name = "";

    /// <summary>컬럼 물리명 (physical).</summary>
    public string Name
    {
        get => _name;
        // The inequality guard keeps an assignment of the same string from raising a redundant
        // PropertyChanged event.
        set { if (_name != value) { _name = value; Notify(nameof(Name)); } }
    }
    private string _logicalName = "";

    /// <summary>컬럼 약어(logical).</summary>
    public string LogicalName
    {
        get => _logicalName;
        set { if (_logicalName != value) { _logicalName = value; Notify(nameof(LogicalName)); } }
    }
    /// <summary>
    /// Precision is kept as a string, so values such as "10,2" pass through unparsed.
    /// </summary>
    public string DataType { get; set; } = "VARCHAR2";
    public string LengthPrecision { get; set; } = "100";
    public bool PrimaryKey { get; set; }
    public bool NotNull { get; set; }
    public string DefaultValue { get; set; } = "";
    public string Comment { get; set; } = "";
}
