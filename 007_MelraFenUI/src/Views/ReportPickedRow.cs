using MelraFen.Core.Report.Picker;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>ReportObjectPicker 의 「선택한 것」 목록 한 줄 — 고른 오브젝트 키와 보이는 글.</summary>
public sealed class ReportPickedRow
{
    public ReportPickedRow(PickKey key) => Key = key;

    public PickKey Key { get; }

    /// <summary>SCHEMA.NAME followed by the kind, in the words of the tree's category rows.</summary>
    public string Text
    {
        get
        {
            var category = PickerCategories.All.FirstOrDefault(c => c.Type == Key.Type);
            var kind = category is null ? Key.Type.ToString() : L.T(category.ResourceKey, category.Fallback);
            return $"{Key.Schema}.{Key.Name} ({kind})";
        }
    }
}

/// <summary>ReportObjectPicker 의 한도.</summary>
public static class PickerLimits
{
    /// <summary>Building from this many picked objects or more is asked about first.</summary>
    public const int BuildConfirmationCount = 300;

    public static bool NeedsBuildConfirmation(int count) => count >= BuildConfirmationCount;
}
