/*
 * Builds an in-app help viewer. At construction every catalog topic is turned into a display
 * record with localized section, title and body text, its body parsed into styled blocks and its
 * images loaded from embedded resources. Topics are grouped by section through a
 * CollectionViewSource, and the first is selected when any exist. Block styling comes from shared
 * frozen brushes and fonts. The panel asks its host to close it through CloseRequested rather than
 * closing itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelraFen.Core.Help;
using MelraFen.UI.Help;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>
/// 도움말 본문을 앱 안에서 보여 주는 패널.
/// </summary>
public sealed partial class HelpViewerPanel : UserControl
{
    /// <summary>
    /// Pack URI base for images built into the UI assembly as resources; TryLoadImage appends the
    /// file name.
    /// </summary>
    private const string PackPrefix = "pack://application:,,,/MelraFen.UI;component/Resources/Help/";

    private static Brush FrozenBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // Freezing makes the brush read-only, so the one static instance can be shared by every
        // block and used from any thread.
        brush.Freeze();
        return brush;
    }

    private static readonly Brush WarningBg     = FrozenBrush(0x28, 0xB3, 0x26, 0x1E);
    private static readonly Brush WarningBorder = FrozenBrush(0xFF, 0xB3, 0x26, 0x1E);
    private static readonly Brush CautionBg     = FrozenBrush(0x28, 0xC9, 0x8A, 0x00);
    private static readonly Brush CautionBorder = FrozenBrush(0xFF, 0xC9, 0x8A, 0x00);
    private static readonly Brush NoteBg        = FrozenBrush(0x20, 0x00, 0x67, 0xC0);
    private static readonly Brush NoteBorder    = FrozenBrush(0xFF, 0x00, 0x67, 0xC0);
    private static readonly Brush Transparent   = Brushes.Transparent;

    private static readonly FontFamily CodeFont = new("Cascadia Code, Consolas, D2Coding, Consolas");
    private static readonly FontFamily BodyFont = new("Segoe UI");

    public event System.EventHandler? CloseRequested;

    public HelpViewerPanel()
    {
        InitializeComponent();

        var lang = LocalizationManager.Current;

        var views = new List<HelpTopicView>();
        foreach (var topic in HelpCatalog.Topics)
        {
            var images = new List<ImageSource>();
            foreach (var baseFile in topic.ImageFiles)
            {
                var img = LoadImage(baseFile, lang);
                if (img is not null) images.Add(img);
            }

            // Text is resolved once here, so each record keeps the language that was current when
            // the panel was built.
            var blocks = BuildBlocks(HelpBodyMarkup.Parse(L.T(topic.BodyKey, topic.BodyFallback)));

            views.Add(new HelpTopicView(
                Section:    L.T(topic.SectionKey, topic.SectionFallback),
                Title:      L.T(topic.TitleKey, topic.TitleFallback),
                Blocks:     blocks,
                Images:     images));
        }

        var cvs = new CollectionViewSource { Source = views };
        // Grouping on the record's Section property lets the topic list show a header for each
        // section.
        cvs.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
        TopicList.ItemsSource = cvs.View;

        if (views.Count > 0) TopicList.SelectedIndex = 0;
    }

    private static IReadOnlyList<HelpBlockView> BuildBlocks(IReadOnlyList<HelpBlock> blocks)
    {
        var result = new List<HelpBlockView>(blocks.Count);
        foreach (var block in blocks)
        {
            switch (block.Kind)
            {
                case HelpBlockKind.Steps:
                    int n = 1;
                    // n is captured by the lambda and starts again at 1 for each Steps block, so
                    // the lines "Open" and "Run" become "1. Open\n2. Run".
                    var ordered = string.Join("\n", block.Lines.Select(line => $"{n++}. {line}"));
                    result.Add(new HelpBlockView(null, ordered, Transparent, Transparent, BodyFont, null));
                    break;
                case HelpBlockKind.Code:
                    // Code keeps its line breaks and uses the monospaced font list, while the
                    // other block kinds are joined into one paragraph.
                    result.Add(new HelpBlockView(null, string.Join("\n", block.Lines), Transparent, Transparent, CodeFont, null));
                    break;
                case HelpBlockKind.Warning:
                    // Callout blocks get a tinted background, a matching border and a label drawn
                    // in the border colour.
                    result.Add(new HelpBlockView(L.T("Help_Markup_Warning_Label", "경고"), string.Join(" ", block.Lines), WarningBg, WarningBorder, BodyFont, WarningBorder));
                    break;
                case HelpBlockKind.Caution:
                    result.Add(new HelpBlockView(L.T("Help_Markup_Caution_Label", "주의"), string.Join(" ", block.Lines), CautionBg, CautionBorder, BodyFont, CautionBorder));
                    break;
                case HelpBlockKind.Note:
                    result.Add(new HelpBlockView(L.T("Help_Markup_Note_Label", "참고"), string.Join(" ", block.Lines), NoteBg, NoteBorder, BodyFont, NoteBorder));
                    break;
                default:
                    // Any kind not listed above is shown as plain body text with its lines joined
                    // by spaces.
                    result.Add(new HelpBlockView(null, string.Join(" ", block.Lines), Transparent, Transparent, BodyFont, null));
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns null when all three attempts fail, and the constructor then leaves that image out of
    /// the topic.
    /// </summary>
    private static ImageSource? LoadImage(string baseFile, string lang)
    {
        // 1) 시스템 언어 이미지; 2) 한국어 폴백; 3) 파일명 그대로.
        return TryLoadImage(HelpImageSelector.WithLanguage(baseFile, lang))
            ?? TryLoadImage(HelpImageSelector.WithLanguage(baseFile, "ko"))
            ?? TryLoadImage(baseFile);
    }

    private static ImageSource? TryLoadImage(string file)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new System.Uri(PackPrefix + file, System.UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so a missing resource throws here and
            // becomes null, which drives the fallback chain in LoadImage. Full loading also allows
            // the bitmap to be frozen.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The panel only raises the event and leaves it to the host to decide what closing means.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, System.EventArgs.Empty);

    private sealed record HelpTopicView(string Section, string Title, IReadOnlyList<HelpBlockView> Blocks, IReadOnlyList<ImageSource> Images);

    private sealed record HelpBlockView(
        string? Label,
        string Text,
        Brush Background,
        Brush BorderBrush,
        FontFamily FontFamily,
        Brush? LabelForeground)
    {
        /// <summary>
        /// Fixed sizes are exposed as properties so bindings can read them like the record's other
        /// fields.
        /// </summary>
        public double LabelFontSize => 12;
        public double TextFontSize => 13;
    }
}
