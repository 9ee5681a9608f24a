/*
 * Abstract base that gives view models property-change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelraFen.UI.ViewModels;

public abstract class BaseViewModel : ObservableObject
{
    protected BaseViewModel() { }
}
