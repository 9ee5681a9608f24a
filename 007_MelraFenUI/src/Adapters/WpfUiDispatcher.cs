/*
 * Implements the UI-thread port over a WPF Dispatcher, offering a thread check, fire-and-forget
 * posting, and an awaitable invoke.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelraFen.UI.Ports;

namespace MelraFen.UI.Adapters;

/// <summary>
/// WPF component for display.
/// </summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfUiDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public bool IsOnUiThread => _dispatcher.CheckAccess();

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // BeginInvoke queues the action and returns at once, even when called on the UI thread.
        _dispatcher.BeginInvoke(action);
    }

    public Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _dispatcher.InvokeAsync(action).Task;
    }
}
