/*
 * Two lifecycle states for a connection: active or retiring.
 */
namespace MelraFen.UI.ViewModels;

public enum ConnectionLifeState
{
    Active,
    Retiring
}
