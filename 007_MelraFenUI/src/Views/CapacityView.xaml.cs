/*
 * Holds one row of display strings: a period label and, for each of the Low, Mid, High and VHigh
 * groups, a size, a rows value and a background colour.
 */
using System.Windows.Controls;
using MelraFen.UI.ViewModels;

namespace MelraFen.UI.Views;

public class CapacityRow
{
    public string Period { get; set; } = "";
    public string LowSize { get; set; } = "";
    public string LowRows { get; set; } = "";
    /// <summary>
    /// Each Bg default is fully transparent, with alpha zero in #AARRGGBB form.
    /// </summary>
    public string LowBg { get; set; } = "#00000000";
    public string MidSize { get; set; } = "";
    public string MidRows { get; set; } = "";
    public string MidBg { get; set; } = "#00000000";
    public string HighSize { get; set; } = "";
    public string HighRows { get; set; } = "";
    public string HighBg { get; set; } = "#00000000";
    public string VHighSize { get; set; } = "";
    public string VHighRows { get; set; } = "";
    public string VHighBg { get; set; } = "#00000000";
}
