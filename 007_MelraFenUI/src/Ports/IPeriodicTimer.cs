/*
 * Disposable periodic timer that can be started, stopped and queried for running state.
 */
using System;

namespace MelraFen.UI.Ports;

/// <summary>Periodic timer instance.</summary>
public interface IPeriodicTimer : IDisposable
{
    bool IsRunning { get; }
    void Start();
    void Stop();
}
