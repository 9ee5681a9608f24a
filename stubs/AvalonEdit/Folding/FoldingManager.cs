// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// FoldingManager: keeps the folding regions of one TextArea, as a folding strategy last proposed them,
// ordered by start offset. The TextBox the stand-in editor is built on shows every line, so the regions
// are kept but nothing is collapsed on screen.

using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

public class FoldingManager
{
    private readonly List<NewFolding> _foldings = new();

    private FoldingManager()
    {
    }

    /// <summary>Creates a manager for the text area.</summary>
    public static FoldingManager Install(TextArea textArea)
    {
        ArgumentNullException.ThrowIfNull(textArea);
        return new FoldingManager();
    }

    /// <summary>Drops every region of the manager.</summary>
    public static void Uninstall(FoldingManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        manager._foldings.Clear();
    }

    /// <summary>Replaces the regions with <paramref name="newFoldings"/>; regions at or after
    /// <paramref name="firstErrorOffset"/> (when not negative) are dropped.</summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        ArgumentNullException.ThrowIfNull(newFoldings);
        _foldings.Clear();
        foreach (var folding in newFoldings.OrderBy(f => f.StartOffset))
        {
            if (firstErrorOffset >= 0 && folding.StartOffset >= firstErrorOffset)
                break;
            _foldings.Add(folding);
        }
    }
}
