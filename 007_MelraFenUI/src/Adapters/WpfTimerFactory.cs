/*
 * Creates periodic timers that run an async callback through a DispatcherTimer on the current
 * thread's dispatcher. A new timer starts stopped. It skips any tick that arrives while the
 * previous callback's task is still pending, so callbacks never overlap. Disposing stops the timer
 * and detaches its handler.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelraFen.UI.Ports;

namespace MelraFen.UI.Adapters;

/// <summary>
/// Factory that produces objects via component.
/// </summary>
public sealed class WpfTimerFactory : ITimerFactory
{
    public IPeriodicTimer CreatePeriodic(TimeSpan interval, Func<Task> onTick) =>
        new DispatcherPeriodicTimer(interval, onTick);

    private sealed class DispatcherPeriodicTimer : IPeriodicTimer
    {
        private readonly DispatcherTimer _timer;
        private readonly Func<Task> _onTick;
        /// <summary>
        /// Set while a callback is awaited, so ticks that arrive meanwhile are dropped rather than
        /// queued.
        /// </summary>
        private bool _busy;

        public DispatcherPeriodicTimer(TimeSpan interval, Func<Task> onTick)
        {
            _onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += OnTick;
        }

        public bool IsRunning => _timer.IsEnabled;

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();

        private async void OnTick(object? sender, EventArgs e)
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                // ConfigureAwait(true) resumes on the dispatcher, so _busy is cleared on the
                // thread that reads it.
                await _onTick().ConfigureAwait(true);
            }
            finally
            {
                _busy = false;
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
        }
    }
}
