/*
 * Creates a periodic timer that calls an async callback at a given interval.
 */
using System;
using System.Threading.Tasks;

namespace MelraFen.UI.Ports;

/// <summary>Periodic timer.</summary>
public interface ITimerFactory
{
    IPeriodicTimer CreatePeriodic(TimeSpan interval, Func<Task> onTick);
}
