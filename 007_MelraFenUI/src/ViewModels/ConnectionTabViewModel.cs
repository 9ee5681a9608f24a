/*
 * Holds the observable state of one connection tab that views bind to, tied to a session id fixed
 * at construction. Fields marked ObservableProperty become generated change-notifying properties,
 * which is why the class is partial. The object repository is not set by the constructor, so it
 * stays null until a caller assigns it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.Core.Connection;
using System.Collections.ObjectModel;

namespace MelraFen.UI.ViewModels;

public partial class ConnectionTabViewModel : BaseViewModel, ISessionScopedRepositoryHolder
{
    [ObservableProperty]
    private bool _isProduction;

    [ObservableProperty]
    private ConnectionLifeState _lifeState;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _colorKey = string.Empty;

    [ObservableProperty]
    private string _label = string.Empty;

    /// <summary>
    /// Starts as "DirectFields" until another input method is assigned.
    /// </summary>
    [ObservableProperty]
    private string _inputMethod = "DirectFields";

    [ObservableProperty]
    private ObservableCollection<ObjectTreeNode> _objectTree = new();

    /// <summary>
    /// A separate collection instance from ObjectTree, so the filtered view can be rebuilt without
    /// changing the full tree.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ObjectTreeNode> _filteredObjectTree = new();

    [ObservableProperty]
    private ObservableCollection<string> _availableSchemas = new();

    [ObservableProperty]
    private string _selectedSchema = string.Empty;

    [ObservableProperty]
    private string _currentSchema = string.Empty;

    public ConnectionTabViewModel(Guid sessionId)
    {
        SessionId = sessionId;
    }

    public Guid SessionId { get; }

    public IObjectRepository? ObjectRepo { get; set; }
}
