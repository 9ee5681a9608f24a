/*
 * Nine display states for a tool view, from idle through failure, cancellation and unavailability.
 */
namespace MelraFen.UI.ViewModels.Tools;

public enum ViewState
{
    Idle,
    Loading,
    HasData,
    Empty,
    NotPermitted,
    Unknown,
    Failed,
    Canceled,
    Unavailable
}
