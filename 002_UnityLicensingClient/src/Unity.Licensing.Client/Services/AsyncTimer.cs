using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Represents a timer that calls Invoke after each delay. Returns Never as a delay value to stop.
    /// </summary>
    public sealed class AsyncTimer : IDisposable
    {
        /// <summary>
        /// The timer state.
        /// </summary>
        public enum TimerState
        {
            Created,
            Started,
            Stopping,
            Stopped,
            Disposed,
        }

        /// <summary>
        /// A handler that returns this value ends the loop and leaves the timer Stopped.
        /// </summary>
        public static readonly TimeSpan Never = Timeout.InfiniteTimeSpan;

        private readonly Func<CancellationToken, Task<TimeSpan>> m_Handler;
        private CancellationTokenSource m_CancellationTokenSource;

        private volatile TimerState m_State;
        private readonly object m_TimerStateLock = new();

        /// <summary>
        /// Creates instance of AsyncTimer class.
        /// </summary>
        /// <param name="handler">A handler that returns a delay value to wait until the next invocation.</param>
        public AsyncTimer(Func<CancellationToken, Task<TimeSpan>> handler)
        {
            m_State = TimerState.Created;
            m_Handler = handler;
        }

        public TimerState State => m_State;

        /// <summary>
        /// Starts the timer.
        /// </summary>
        /// <param name="firstRunDelay"></param>
        public void Start(TimeSpan? firstRunDelay = null)
        {
            CancellationToken cancelToken;
            // The loop uses the token captured here, so a later Restart's new source cannot revive
            // an old loop.
            lock (m_TimerStateLock)
            {
                if (m_State == TimerState.Disposed)
                {
                    throw new ObjectDisposedException(nameof(AsyncTimer));
                }

                if (m_State == TimerState.Started)
                {
                    throw new InvalidOperationException("Timer is already started");
                }

                m_State = TimerState.Started;

                // Cancelling the previous source ends any loop still running from an earlier
                // start.
                m_CancellationTokenSource?.Cancel();
                m_CancellationTokenSource?.Dispose();
                m_CancellationTokenSource = new CancellationTokenSource();
                cancelToken = m_CancellationTokenSource.Token;
            }

            // .Run has no overload with Task<Task<TResult>> signature that allows action to be awaited asynchronously,
            // so converting to Task
            Task.Run(async () =>
            {
                try
                {
                    // Without a delay the handler runs immediately.
                    if (firstRunDelay != null)
                    {
                        await Task.Delay(firstRunDelay.Value, cancelToken);
                    }

                    while (!cancelToken.IsCancellationRequested)
                    {
                        // Each delay is counted from the end of the handler, and invocations
                        // within one start never overlap.
                        var delay = await m_Handler(cancelToken);

                        if (delay == Never)
                        {
                            // Written without the lock; m_State is volatile, so State readers see
                            // it.
                            m_State = TimerState.Stopped;
                            return;
                        }

                        await Task.Delay(delay, cancelToken);
                    }
                }
                catch (Exception) when (!cancelToken.IsCancellationRequested)
                {
                    // A failing handler stops the timer, so that it can be started again
                    m_State = TimerState.Stopped;
                }
            });
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void Stop()
        {
            lock (m_TimerStateLock)
            {
                // Acts only in the Started state. After the handler returns Never, the state is
                // Stopped and Stop does nothing.
                if (m_State == TimerState.Disposed || m_State != TimerState.Started)
                {
                    return;
                }

                // Stopping is replaced before the lock is released, although readers of State
                // outside the lock may see it briefly.
                m_State = TimerState.Stopping;
                m_CancellationTokenSource?.Cancel();
                m_State = TimerState.Stopped;
            }
        }

        /// <summary>
        /// Restarts timer asynchronously.
        /// </summary>
        public void Restart(TimeSpan? firstRunDelay = null)
        {
            lock (m_TimerStateLock)
            {
                if (m_State == TimerState.Disposed)
                {
                    throw new ObjectDisposedException(nameof(AsyncTimer));
                }

                if (m_State == TimerState.Started)
                {
                    m_State = TimerState.Stopping;
                    m_CancellationTokenSource.Cancel();
                    m_State = TimerState.Stopped;
                }
            }

            Start(firstRunDelay);
        }

        /// <summary>
        /// Stops timer and releases used resources.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose returns here. Otherwise the timer is stopped first and only then
            // marked Disposed, and its token source is released.
            lock (m_TimerStateLock)
            {
                if (m_State == TimerState.Disposed)
                {
                    return;
                }
            }

            Stop();

            lock (m_TimerStateLock)
            {
                m_State = TimerState.Disposed;
                m_CancellationTokenSource?.Dispose();
            }
        }
    }
}
