namespace Unity.Licensing.Client.Services;

/// <summary>
/// Used to run a function async at timed intervals. The function runs on a
/// ThreadPool thread and returns a delay for the next execution. The 'next execution'
/// timer starts when the passed function returns.
/// </summary>
/// <seealso href="https://stackoverflow.com/a/53452731"/>
internal class Scheduler : IDisposable
{
    public static readonly TimeSpan Never = Timeout.InfiniteTimeSpan;
    private readonly TimeSpan m_DefaultDueTime;

    private readonly Func<Task<TimeSpan>> m_Ticker;
    private readonly Timer m_Timer;
    private bool m_Disposed;

    /// <summary>
    /// Create a scheduler with a ticker function and the time the first execution
    /// of the passed function should occur.
    /// </summary>
    /// <param name="ticker">The function to be run.</param>
    /// <param name="dueTime">The time the first execution should occur.</param>
    public Scheduler(Func<Task<TimeSpan>> ticker, TimeSpan dueTime)
    {
        m_Ticker = ticker;
        m_DefaultDueTime = dueTime;
        m_Disposed = false;
        // The timer starts stopped (due and period infinite), so OnTick cannot run before m_Timer
        // is assigned. The infinite period makes each run one-shot: the next run is set only after
        // the ticker returns, so runs never overlap.
        m_Timer = new Timer(OnTick, null, Never, Never);
        // A dueTime of Never disposes the timer here at once, and the ticker never runs.
        Schedule(dueTime);
    }

    private void Schedule(TimeSpan dueTime)
    {
        // Locking on m_Timer keeps a reschedule from a pool thread from racing with Dispose.
        lock (m_Timer)
        {
            // Do not reschedule execution any more
            if (dueTime == Never)
            {
                m_Timer.Dispose();
                m_Disposed = true;
                return;
            }
            // Once disposed, Change would throw ObjectDisposedException, so a tick that finishes
            // after Dispose is dropped.
            if (!m_Disposed)
            {
                m_Timer.Change(dueTime, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>
    /// No exception reaches this async void, because OnTickAsync turns every ticker failure into a
    /// delay.
    /// </summary>
    private async void OnTick(object state)
    {
        Schedule(await OnTickAsync(state));
    }

    private async Task<TimeSpan> OnTickAsync(object state)
    {
        try
        {
            return await m_Ticker();
        }
        catch (Exception)
        {
            // A failing ticker is retried after the first delay. For example, with a dueTime of 5
            // minutes, a throw means the next try comes 5 minutes later.
            return m_DefaultDueTime;
        }
    }

    public void Dispose()
    {
        lock (m_Timer)
        {
            if (!m_Disposed)
            {
                m_Timer.Dispose();
                m_Disposed = true;
            }
        }
    }
}
