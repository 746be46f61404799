/*
 * Runs a named-pipe server that serves several clients at once, each on its own server stream
 * instance. Start either clears or rejects a leftover pipe, then launches the first listening task
 * and blocks until that task has created its stream. Each listening task waits for one client and
 * starts the next listener before serving it, so one instance is normally always waiting. The
 * tasks share a connection counter, a pipe-number sequence, a map of active connections and one
 * cancellation source. Dispose cancels that source, waits briefly for the tasks to end and
 * disposes any connections still registered.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    public abstract class MultiClientPipeServerBase : IDisposable
    {
        /// <summary>
        /// Used as both the incoming and the outgoing buffer size of every server stream instance,
        /// in bytes.
        /// </summary>
        private const int k_PipeServerBufferSize = 16384;
        
        private readonly string m_PipeName;
        private readonly IPipeHandlerFactory m_PipeHandlerFactory;
        private readonly int m_MaxConnections;
        private readonly string m_IpcServerType;

        /// <summary>
        /// Incremented once per listening task, so each task gets a distinct number for logs and
        /// for the m_ActiveConnections key. It starts at 0, so the first task is #1.
        /// </summary>
        private long m_PipeNumber = 0L;
        /// <summary>
        /// Counts running StartServerTaskAsync calls, including the one only waiting for a client,
        /// not just served clients. It is changed only through Interlocked.
        /// </summary>
        private int m_ConnectionCount;
        protected abstract string GetDefaultPipeName { get; }

        protected abstract PipeDirection PipeDirection { get; }

        /// <summary>
        /// For example, on 8 logical processors this raises the pool minimum to 400 worker threads
        /// and 8 I/O completion threads. It runs once, before first use of the type.
        /// </summary>
        static MultiClientPipeServerBase()
        {
            // since this server will perform long-running process handling incoming IPC requests
            // we must increase the number of concurrent thread in the ThreadPool since the server
            // can be dealing with multiple interactive shell
            ThreadPool.SetMinThreads(50 * Environment.ProcessorCount, Environment.ProcessorCount);
        }

        protected ILogger Log { get; }

        /// <summary>
        /// Start blocks on this until a listening task has created its stream or has ended. Both
        /// the ready path and the finally block set it, and it is never reset.
        /// </summary>
        private readonly ManualResetEvent m_WaitingForConnection = new(false);
        
        /// <summary>
        /// Keyed by pipe number. This lets DisposeServer reach connections whose tasks did not
        /// finish within its timeout.
        /// </summary>
        private ConcurrentDictionary<long, PipeConnection> m_ActiveConnections =
            new ConcurrentDictionary<long, PipeConnection>();

        /// <summary>
        /// CompareExchange with equal comparand and value is an atomic read that never changes the
        /// field.
        /// </summary>
        internal int ConnectionCount => Interlocked.CompareExchange(ref m_ConnectionCount, 0, 0);

        /// <summary>
        /// One source for the whole server. Every listening task receives its token, and an
        /// IOException in any task cancels it for all of them.
        /// </summary>
        internal CancellationTokenSource m_CancelServer = new CancellationTokenSource();

        /// <summary>
        /// For example, maxConnections 20 is stored as 21, which is both the instance limit given
        /// to each server stream and the threshold checked after a client connects. A
        /// whitespace-only name also raises ArgumentNullException.
        /// </summary>
        protected MultiClientPipeServerBase(
            ILogger logger,
            string pipeName,  
            IPipeHandlerFactory pipeHandlerFactory, 
            int maxConnections = 20)
        {
            var type = this.GetType();
            Log = logger;
            m_IpcServerType = type.Name;
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }
            if (pipeHandlerFactory == null)
            {
                throw new ArgumentNullException(nameof(pipeHandlerFactory));
            }
            if (maxConnections <= 0)
            {
                throw new ArgumentException("maxConnections should be greater than 0");
            }
            m_PipeName = pipeName;
            m_PipeHandlerFactory = pipeHandlerFactory;
            //In normal server yield to Unity we add an extra.
            m_MaxConnections = maxConnections + 1;
        }

        /// <summary>
        /// Both events are raised synchronously on the serving task: one before the handler's
        /// request loop and one after it. An exception thrown by a subscriber reaches the general
        /// catch in StartServerTaskAsync.
        /// </summary>
        public event EventHandler<IPipeHandler>? PipeConnected;
        public event EventHandler<IPipeHandler>? PipeDisconnected;

        internal void OnPipeConnected(IPipeHandler pipeHandler) => PipeConnected?.Invoke(this, pipeHandler);

        internal void OnPipeDisconnected(IPipeHandler pipeHandler) => PipeDisconnected?.Invoke(this, pipeHandler);

        
        /// <summary>
        /// Clients can connect only after this is called. It returns only once the first listening
        /// task has signalled, so by then a stream exists or that task has already ended.
        /// </summary>
        public void Start()
        {
            Log.LogInformation("Starting named pipe server (on thread: {CurrentThreadManagedThreadId})",
                Environment.CurrentManagedThreadId);
            var pipeFullpath = PlatformHelper.GetPipeFullPath(m_PipeName);
            var pipeAlreadyOpened = PlatformHelper.PipeIsAlreadyOpened(m_PipeName);

            // Sharing violation is raised in windows 
            if (PlatformHelper.RuntimeInfo.IsWindows && pipeAlreadyOpened)
                throw new InvalidOperationException("Named pipe " + m_PipeName +
                                                    " already exists");
            
            // On other platforms, a leftover pipe file at the path is deleted first. If the delete
            // throws, the warning check still runs and the exception then propagates out of Start.
            if (!PlatformHelper.RuntimeInfo.IsWindows)
            {
                try
                {
                    File.Delete(pipeFullpath);
                }
                finally
                {
                    if (File.Exists(pipeFullpath))
                    {
                        Log.LogWarning("{PipeName} still exists after delete attempt", m_PipeName);
                    }
                }
            }

            ListenToConnection(m_CancelServer.Token); 
            m_WaitingForConnection.WaitOne();
            
            Log.LogInformation("Named pipe server started");
            LicensingClientAnalytics.SendIpcStartListeningEvent(m_IpcServerType, this.IsOnPrimaryChannel());
        }

        public bool IsOnPrimaryChannel()
        {
            return m_PipeName.Equals(GetDefaultPipeName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The started task is neither stored nor awaited, so exceptions rethrown by
        /// StartServerTaskAsync are not observed here.
        /// </summary>
        private void ListenToConnection(CancellationToken token)
        {
            // Implementation Note: if multiple pipe servers work with each other, watch out it does not block.
            Task.Factory.StartNew(async () =>
                    { await StartServerTaskAsync(token); }, token, TaskCreationOptions.LongRunning, TaskScheduler.Current)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Each call serves at most one client. The counter is raised before the stream exists, so
        /// a task that is only listening already counts.
        /// </summary>
        internal async Task StartServerTaskAsync(CancellationToken token)
        {
            Interlocked.Increment(ref m_ConnectionCount);

            long localPipeNumber = Interlocked.Increment(ref m_PipeNumber);
            try
            {
                // The instance limit is m_MaxConnections. Per the IOException catch below, a
                // failure here is logged as the server limit being reached.
                var namedPipeServerStream = new NamedPipeServerStream(
                    pipeName: PlatformHelper.GetServerPipePath(m_PipeName), // the pipe name
                    direction: PipeDirection,
                    m_MaxConnections, // the maximum allowed number of instance
                    transmissionMode: PipeTransmissionMode.Byte, // pipes are written are byte by byte (instead of message)
                    options:
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, // the operation will not block the process
                    k_PipeServerBufferSize, // the number of bytes used by the pipe as incoming buffer
                    k_PipeServerBufferSize // the number of bytes used by the pipe as outgoing buffer
                );
                await using (namedPipeServerStream)
                {
                    m_WaitingForConnection.Set(); // tells we are ready to receive requests
                    Log.LogInformation("Waiting for a connection (pipe #{LocalPipeNumber})", localPipeNumber);

                    try
                    {
                        await namedPipeServerStream.WaitForConnectionAsync(token);
                    }
                    catch (Exception ex)
                    {
                        // A wait failure that is not a shutdown starts a replacement listener
                        // after a short delay. During shutdown the task simply ends.
                        if (!token.IsCancellationRequested)
                        {
                            Log.LogError(ex,
                                "An error occurred while waiting for a connection (pipe #{LocalPipeNumber}). Will continue listening for new connections",
                                localPipeNumber);
                            LicensingClientAnalytics.SendIpcError(
                                $"An error occurred while waiting for a connection: {ex.Message}", 
                                new Dictionary<string, object>()
                                {
                                    ["pipeNumber"] = localPipeNumber
                                });
                            await Task.Delay(10, token); //used for cancellation, do not remove.
                            ListenToConnection(token);
                        }

                        return;
                    }

                    // A client that connects while cancellation is requested is dropped without
                    // being served.
                    if (token.IsCancellationRequested)
                    {
                        Log.LogInformation("Shutting down (pipe #{LocalPipeNumber})", localPipeNumber);
                        return;
                    }

                    // With the default 20 (stored as 21) and 20 clients already served, this task
                    // is the 21st counted, so the client is disconnected and a fresh listener
                    // replaces it. With 19 served, the count is 20 and the client is accepted.
                    if (ConnectionCount >= m_MaxConnections)
                    {
                        Log.LogWarning(
                            "Maximum connection reach {ConnectionCount}. Disconnect and Closing (pipe #{LocalPipeNumber})",
                            ConnectionCount, localPipeNumber);
                        LicensingClientAnalytics.SendIpcError(
                            $"Maximum connection reach {ConnectionCount}", 
                            new Dictionary<string, object>()
                            {
                                ["pipeNumber"] = localPipeNumber
                            });
                        namedPipeServerStream.Disconnect();
                        namedPipeServerStream.Close();
                        ListenToConnection(token);
                        return;
                    }

                    // The next listener starts before this client is served, so new clients can
                    // connect while this one is busy. That new task raises the counter as well.
                    ListenToConnection(token);

                    // The connection and the analytics span are both disposed when the method
                    // leaves this scope, after the request loop returns.
                    using var connection = m_PipeHandlerFactory.CreatePipeHandler(namedPipeServerStream);
                    using var _ = LicensingClientAnalytics.IpcConnectionSpan(ConnectionCount,
                        connection.Handler.PipeContext.SessionId, m_IpcServerType);
                    {
                        // Keeps the span's context in step with changes to the handler's context
                        // during the session.
                        connection.Handler.PipeContext.OnPipeContextUpdated += _.UpdateIpcContext;
                        
                        // Pipe numbers are unique, so this acts as an add. The entry is removed
                        // again in the finally block.
                        m_ActiveConnections.AddOrUpdate(
                            localPipeNumber,
                            key => connection,
                            (key, old) => connection);
                        
                        OnPipeConnected(connection.Handler);
                        
                        Log.LogInformation("A new client is connecting (pipe #{LocalPipeNumber})", localPipeNumber);
                        
                        // Awaited until the handler stops accepting requests. For
                        // PipeHandler-based handlers, this happens on client disconnect,
                        // cancellation or stream failure, because that loop catches its own
                        // exceptions.
                        await connection.Handler.StartAcceptRequests(token);

                        Log.LogInformation("Connection closed (pipe #{LocalPipeNumber})", localPipeNumber);
                         
                        OnPipeDisconnected(connection.Handler);
                    }
                }
            }
            catch (IOException ex)
            {
                // An IOException stops the whole server. Cancelling the shared source makes the
                // other tasks wind down, and the rethrow ends this task.
                Log.LogError(ex, "PipeServer limit has reached. Max permitted={MaxConnections}", m_MaxConnections);
                Log.LogError("The server will close");
                m_CancelServer.Cancel();
                throw;
            }
            catch (OperationCanceledException)
            {
                // Reached, for example, when the delay before re-listening is cancelled, and
                // treated as a normal shutdown.
                Log.LogInformation("Server shutting down: aborting connection (pipe #{LocalPipeNumber})",
                    localPipeNumber);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Unhandled exception occurred (pipe #{LocalPipeNumber}); aborting connection",
                    localPipeNumber);
                // Aggregate exceptions are flattened so each inner error is reported separately
                // before the rethrow.
                if (ex is AggregateException ae)
                {
                    foreach (var innerException in ae.Flatten().InnerExceptions)
                    {
                        LicensingClientAnalytics.SendIpcError($"{innerException.Message}, {innerException.Source}", null);
                    }
                }
                else
                {
                    LicensingClientAnalytics.SendIpcError($"{ex.Message}", null); 
                }
                throw;
            }
            finally
            {
                // Setting the event here as well means Start cannot wait forever if this task
                // failed before creating its stream. The decrement is what lets DisposeServer's
                // wait finish.
                m_WaitingForConnection.Set();
                Interlocked.Decrement(ref m_ConnectionCount);
                // Rejected, cancelled or failed connections were never registered, so removal
                // yields null and the null-conditional dispose skips them.
                m_ActiveConnections.TryRemove(localPipeNumber, out var removed);
                removed?.Dispose();
            }
        }

        private void DisposeServer()
        {
            Log.LogInformation("Named pipe server is shutting down (thread: {CurrentThreadManagedThreadId})",
                Environment.CurrentManagedThreadId);
            
            if (!m_CancelServer.IsCancellationRequested)
            {
                m_CancelServer.Cancel();
            }
            
            // Gives the tasks up to two seconds to end after cancellation. If they do not, every
            // connection still in the map is disposed directly.
            if (!SpinWait.SpinUntil(() => m_ConnectionCount == 0, TimeSpan.FromSeconds(2)))
            {
                Log.LogWarning("Timed-out waiting for connections to close. Now disposing open pipes");
                m_ActiveConnections.Values.ToList().ForEach(x=>x.Dispose());
            }
            
            Log.LogInformation("Named pipe server has shutdown");
            
            // Disposed last, after the wait, because running tasks read this token and set this
            // event.
            m_CancelServer.Dispose();
            m_WaitingForConnection.Dispose();
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path does nothing, so only an explicit Dispose shuts the server down.
            if (!disposing)
            {
                return;
            }
            DisposeServer();
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        ~MultiClientPipeServerBase()
        {
            Dispose(disposing: false);
        }
    }
}
