// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// CompletionList: a ListBox over the caller's CompletionData, filtered by the typed text, with the best
// match selected; RequestInsertion asks the owning window to insert the selected entry.

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public class CompletionList : ContentControl
{
    private readonly ICollectionView _view;
    private string _filter = string.Empty;

    public CompletionList()
    {
        CompletionData = new ObservableCollection<ICompletionData>();
        _view = CollectionViewSource.GetDefaultView(CompletionData);
        _view.Filter = o => o is ICompletionData d && Matches(d, _filter);

        ListBox = new ListBox
        {
            ItemsSource = _view,
            ItemTemplate = CreateItemTemplate(),
            MaxHeight = 300,
            MinWidth = 180,
        };
        var itemStyle = new Style(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(ICompletionData.Description))));
        ListBox.ItemContainerStyle = itemStyle;
        ListBox.MouseDoubleClick += (_, e) =>
        {
            if (SelectedItem != null)
                RequestInsertion(e);
        };
        Content = ListBox;
    }

    /// <summary>Raised by <see cref="RequestInsertion"/>.</summary>
    public event EventHandler? InsertionRequested;

    /// <summary>The entries; the caller fills it.</summary>
    public IList<ICompletionData> CompletionData { get; }

    internal ListBox ListBox { get; }

    public ICompletionData? SelectedItem
    {
        get => ListBox.SelectedItem as ICompletionData;
        set => ListBox.SelectedItem = value;
    }

    /// <summary>Asks for the selected entry to be inserted.</summary>
    public void RequestInsertion(EventArgs e) => InsertionRequested?.Invoke(this, e);

    /// <summary>
    /// Shows the entries containing <paramref name="text"/> (all entries when none does) and selects the best:
    /// an entry starting with the text before one merely containing it, then the higher priority.
    /// </summary>
    public void SelectItem(string text)
    {
        _filter = text ?? string.Empty;
        if (_filter.Length > 0 && !CompletionData.Any(d => Matches(d, _filter)))
            _filter = string.Empty;
        _view.Refresh();

        ICompletionData? best = null;
        var bestRank = (-1, double.MinValue);
        foreach (var item in _view.Cast<ICompletionData>())
        {
            var rank = (item.Text.StartsWith(text ?? string.Empty, StringComparison.OrdinalIgnoreCase) ? 1 : 0, item.Priority);
            if (rank.CompareTo(bestRank) > 0)
            {
                best = item;
                bestRank = rank;
            }
        }
        SelectedItem = best;
        if (best != null)
            ListBox.ScrollIntoView(best);
    }

    /// <summary>Moves the selection by <paramref name="delta"/> entries (clamped).</summary>
    internal void MoveSelection(int delta)
    {
        var count = ListBox.Items.Count;
        if (count == 0)
            return;
        var index = Math.Clamp(ListBox.SelectedIndex < 0 ? 0 : ListBox.SelectedIndex + delta, 0, count - 1);
        ListBox.SelectedIndex = index;
        ListBox.ScrollIntoView(ListBox.SelectedItem);
    }

    private static bool Matches(ICompletionData data, string text)
        => text.Length == 0 || data.Text.Contains(text, StringComparison.OrdinalIgnoreCase);

    private static DataTemplate CreateItemTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var image = new FrameworkElementFactory(typeof(Image));
        image.SetBinding(Image.SourceProperty, new Binding(nameof(ICompletionData.Image)));
        image.SetValue(Image.WidthProperty, 16.0);
        image.SetValue(Image.HeightProperty, 16.0);
        image.SetValue(Image.MarginProperty, new Thickness(0, 0, 4, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ICompletionData.Content)));
        panel.AppendChild(image);
        panel.AppendChild(content);
        return new DataTemplate { VisualTree = panel };
    }
}
