using System;
using System.Threading.Tasks;

namespace MelraFen.UI.Ports;

/// <summary>
/// Abstraction for posting to the UI thread/action.
/// </summary>
public interface IUiDispatcher
{
    bool IsOnUiThread { get; }
    /// <summary>
    /// Post does not wait; InvokeAsync returns a task callers can await.
    /// </summary>
    void Post(Action action);
    Task InvokeAsync(Action action);
}
