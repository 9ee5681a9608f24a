namespace MelraFen.Diagrams.Report;

/// <summary>
/// How a bounded render wait ended.
/// </summary>
public enum ErdWaitOutcome
{
    /// <summary>The render finished; the poll reported ready.</summary>
    Ready,

    /// <summary>The render failed terminally; the poll reported a failure.</summary>
    Failed,

    /// <summary>
    /// The window elapsed and no callback was wired (<c>askContinue == null</c>), so nobody
    /// was asked.
    /// </summary>
    TimedOut,

    /// <summary>
    /// The window elapsed and the caller declined to keep waiting.
    /// </summary>
    Stopped,
}

/// <summary>
/// The terminal state of one bounded render wait: an <see cref="ErdWaitOutcome"/>, the last
/// readiness sample, the time waited, and how many times the question was asked.
/// </summary>
/// <param name="Outcome">How the wait ended.</param>
/// <param name="Last">The last sample the poll reported.</param>
/// <param name="Waited">Total time waited, to the <paramref name="Outcome"/> decision.</param>
/// <param name="Asked">How many times <c>askContinue</c> was invoked.</param>
public sealed record ErdWaitResult<T>(ErdWaitOutcome Outcome, T Last, TimeSpan Waited, int Asked);

/// <summary>
/// One readiness sample: whether the render finished, whether it failed terminally, and the raw
/// value so a caller that needs more than the flag reads it from here.
/// </summary>
/// <param name="Ready">The render finished.</param>
/// <param name="Failed">The render failed terminally; it will not become ready.</param>
/// <param name="Value">The raw sample.</param>
public readonly record struct ErdPoll<T>(bool Ready, bool Failed, T Value);

/// <summary>
/// A bounded render wait: poll a readiness sample until it reports ready, the render fails
/// terminally, the window elapses, or the caller stops waiting. The poll and the time source are
/// injected, so it is unit-testable with no browser and no real clock.
/// </summary>
/// <remarks>
/// <para>
/// <b>The window is not a deadline.</b> It restarts each time the caller answers
/// "keep waiting", so a slow-but-progressing render costs one question per window and never
/// aborts out from under a user who asked it to continue.
/// </para>
/// </remarks>
public sealed class ErdRenderWait
{
    private readonly TimeSpan _askAfter;
    private readonly TimeSpan _pollInterval;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Creates a wait. Non-positive timings fall back to 1 s / 100 ms.
    /// </summary>
    public ErdRenderWait(
        TimeSpan askAfter,
        TimeSpan pollInterval,
        Func<DateTime>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // These fallbacks stop a zero window from asking again the moment an answer arrives. They
        // also stop a zero interval from polling with no pause.
        _askAfter = askAfter > TimeSpan.Zero ? askAfter : TimeSpan.FromSeconds(1);
        _pollInterval = pollInterval > TimeSpan.Zero ? pollInterval : TimeSpan.FromMilliseconds(100);
        // The real clock and Task.Delay are used only when nothing is injected.
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _delay = delay ?? (static (span, token) => Task.Delay(span, token));
    }

    /// <summary>
    /// Polls <paramref name="poll"/> every <c>pollInterval</c> until it reports ready,
    /// the render fails terminally, the window elapses, or <paramref name="askContinue"/>
    /// declines.
    /// </summary>
    /// <param name="poll">Takes one readiness sample.</param>
    /// <param name="askContinue">
    /// <c>Async (elapsed, ct)</c> yes/no with an elapsed-time readout; returns whether to keep
    /// waiting (a fresh window on <see langword="true"/>). <c>null</c> is the non-interactive
    /// default: the first elapsed window ends in
    /// <see cref="ErdWaitOutcome.TimedOut"/> rather than asking anyone.
    /// </param>
    public async Task<ErdWaitResult<T>> RunAsync<T>(
        Func<CancellationToken, Task<ErdPoll<T>>> poll,
        Func<TimeSpan, CancellationToken, Task<bool>>? askContinue,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(poll);

        // Waited is always measured from this start, not from the latest window.
        var start = _utcNow();
        var deadline = start + _askAfter;
        var asked = 0;
        Task<bool>? asking = null;
        // Each question gets its own source, so it can be cancelled on exit without cancelling the
        // caller's ct.
        CancellationTokenSource? askCts = null;

        try
        {
            while (true)
            {
                // This check runs on every pass, so cancellation stops the loop even when poll
                // ignores the token.
                ct.ThrowIfCancellationRequested();

                var sample = await poll(ct).ConfigureAwait(true);
                var last = sample.Value;

                // Ready is checked before Failed, so a sample with both flags counts as ready. A
                // finished render also wins over an answer that is already waiting.
                if (sample.Ready)
                {
                    return new ErdWaitResult<T>(ErdWaitOutcome.Ready, last, _utcNow() - start, asked);
                }

                if (sample.Failed)
                {
                    return new ErdWaitResult<T>(ErdWaitOutcome.Failed, last, _utcNow() - start, asked);
                }

                // The caller's answer arrived: keep waiting opens a fresh window; stop ends the
                // wait with the last sample.
                if (asking is not null && asking.IsCompleted)
                {
                    // The task is already complete, so this does not block. A callback that
                    // faulted or was cancelled rethrows here.
                    var keepWaiting = await asking.ConfigureAwait(true);
                    asking = null;
                    askCts?.Dispose();
                    askCts = null;

                    if (!keepWaiting)
                    {
                        return new ErdWaitResult<T>(ErdWaitOutcome.Stopped, last, _utcNow() - start, asked);
                    }

                    // The fresh window starts when the answer is read, not at the old deadline.
                    deadline = _utcNow() + _askAfter;
                }

                // Window elapsed with no callback wired: the non-interactive default ends the
                // wait rather than asking. While a question is already open, an elapsed window
                // asks nothing more.
                if (asking is null && _utcNow() >= deadline)
                {
                    if (askContinue is null)
                    {
                        return new ErdWaitResult<T>(ErdWaitOutcome.TimedOut, last, _utcNow() - start, asked);
                    }

                    // The source is linked to ct, so cancellation by the caller also reaches the
                    // open question.
                    askCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    asked++;
                    asking = askContinue(_utcNow() - start, askCts.Token);

                    // A callback that answers without yielding has nothing to wait on; don't
                    // charge it a poll interval.
                    if (asking.IsCompleted)
                    {
                        // Continuing skips the delay and polls again at once. The answer is read
                        // on the next pass, after that poll.
                        continue;
                    }
                }

                // While the question is open, an answer ends the pause at once rather than after
                // a full poll interval.
                if (asking is null)
                {
                    // With the default delay, cancelling ct throws from here.
                    await _delay(_pollInterval, ct).ConfigureAwait(true);
                }
                else
                {
                    // WhenAny does not throw when the delay is cancelled. The check at the top of
                    // the loop then raises the cancellation.
                    await Task.WhenAny(asking, _delay(_pollInterval, ct)).ConfigureAwait(true);
                }
            }
        }
        finally
        {
            // A wait that ends while the question is open must not leave it open: cancel it.
            if (askCts is not null)
            {
                // Only an unanswered question reaches this point, because an answered one has
                // already cleared askCts.
                askCts.Cancel();
                askCts.Dispose();
            }
        }
    }
}
