using System;

namespace MelraFen.UI;

/// <summary>Host that exposes the currently selected text.</summary>
public interface ISelectionSourceHost
{
    /// <summary>
    /// A delegate, so the selection is read on each call, not cached.
    /// </summary>
    Func<string> SelectedTextProvider { get; set; }
    void OnSelectionChanged();
}
