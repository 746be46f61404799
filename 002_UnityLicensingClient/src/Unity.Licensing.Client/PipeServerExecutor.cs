/*
 * Runs the client as a long-lived named-pipe server. RunAsync first takes a global mutex named
 * after the pipe, so only one instance serves it. It then initializes the orchestrator, where a
 * failure ends the run, and starts the periodic license, expiry-notification, opt-out and package
 * services. Next it starts a request server on the pipe name and a notification server on that
 * name plus "-notifications", then blocks on m_ShouldExit until ExitProgram sets it. Connect and
 * disconnect events on the request server keep a count: reaching zero arms the auto-shutdown
 * timer, and a new connection disarms it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Unity.Licensing.Client.Communication;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Unity.Licensing.Platform;
using Timer = System.Timers.Timer;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Communication.Notifications;
using System.Threading.Tasks;
using Unity.Licensing.Client.Services.Analytics;
using Unity.Licensing.Client.Services.Package;

namespace Unity.Licensing.Client
{
    internal class PipeServerExecutor : IExecutor
    {
        // Used for flagging when the program should exit
        readonly ManualResetEvent m_ShouldExit = new(false);

        // Used for flagging when the program has started up
        readonly ManualResetEvent m_Started = new(false);

        /// <summary>
        /// Set just before the thread starts waiting, so callers can wait on it to know both pipe
        /// servers are running.
        /// </summary>
        public WaitHandle Started => m_Started;

        /// <summary>
        /// Calls ExitProgram when it elapses. It also serves as the lock object guarding the
        /// connection count.
        /// </summary>
        Timer m_ExitTimer;

        internal MultiClientPipeServer m_Server;

        internal NotificationsPipeServer m_NotificationServer;

        readonly TextWriter m_Output;
        readonly ILogger<PipeServerExecutor> m_Logger;
        readonly LicensingClientConfiguration m_LicensingClientConfiguration;
        readonly ILicensingOrchestrator m_Orchestrator;
        readonly ILicensePeriodicUpdateService m_PeriodicUpdateService;
        readonly ILicenseOfflineValidityEndingPeriodicNotifierService m_LicenseExpirationNotifierService;
        readonly IOptOutConfigPeriodicUpdateService m_OptOutConfigUpdateScheduler;
        readonly IPackageService m_PackageService;
        readonly IPackageEnforcer m_PackageEnforcer;

        readonly IMultiClientPipeServerFactory<MultiClientPipeServer> m_ServerFactory;
        readonly IMultiClientPipeServerFactory<NotificationsPipeServer> m_NotificationServerFactory;
        readonly string m_PipeName;
        readonly bool m_DisableAutoShutdown;

        /// <summary>
        /// Number of connected request-pipe clients. It changes only inside the m_ExitTimer lock.
        /// </summary>
        int m_ConnectionCount;

        public PipeServerExecutor(Options opts,
            TextWriter consoleOut,
            ILogger<PipeServerExecutor> logger,
            LicensingClientConfiguration licensingClientConfiguration,
            ILicensingOrchestrator orchestrator,
            ILicensePeriodicUpdateService periodicUpdateService,
            ILicenseOfflineValidityEndingPeriodicNotifierService licenseExpirationNotifierService,
            IOptOutConfigPeriodicUpdateService optOutConfigUpdateScheduler,
            IPackageService packageService,
            IPackageEnforcer packageEnforcer,
            IMultiClientPipeServerFactory<MultiClientPipeServer> serverFactory,
            IMultiClientPipeServerFactory<NotificationsPipeServer> notificationServerFactory
        )
        {
            m_Output = consoleOut;
            m_Logger = logger;
            m_LicensingClientConfiguration = licensingClientConfiguration;
            m_Orchestrator = orchestrator;
            m_PeriodicUpdateService = periodicUpdateService;
            m_LicenseExpirationNotifierService = licenseExpirationNotifierService;
            m_OptOutConfigUpdateScheduler = optOutConfigUpdateScheduler;
            m_PackageService = packageService;
            m_PackageEnforcer = packageEnforcer;

            m_ServerFactory = serverFactory;
            m_NotificationServerFactory = notificationServerFactory;
            m_PipeName = opts.NamedPipe;

            m_DisableAutoShutdown = opts.DisableAutoShutdown;

            // Block the thread until this is hit
            m_ShouldExit.Reset();

            // Timer to start the auto shutdown timeout after the last client disconnects
            m_ExitTimer = new Timer();
            // Elapsed fires on a thread-pool thread. ExitProgram only sets the event, which
            // releases the wait in RunAsync.
            m_ExitTimer.Elapsed += (sender, args) => { ExitProgram(); };
            // Stays disabled until the last client disconnects. TryStartExitTimer sets its
            // Interval.
            m_ExitTimer.Enabled = false;
        }

        public async Task<ExitCode> RunAsync()
        {
            // The mutex is held for the whole run and released when RunAsync returns, including on
            // each early return below.
            using var globalMutex = new GlobalMutex(m_Logger, m_PipeName);
            if (!globalMutex.MutexAcquired)
            {
                m_Logger.LogError("Failed to acquire global mutex {PipeName}.\nAnother instance of Unity.Licensing.Client is already running.", m_PipeName);
                m_Output.WriteLine("Failed to acquire global mutex " + m_PipeName + ".\nAnother instance of Unity.Licensing.Client is already running.");
                return ExitCode.InstanceAlreadyRunning;
            }

            // Setting Cancel to true keeps Ctrl+C from ending the process at once, so the wait
            // returns normally and the finally cleanup runs.
            Console.CancelKeyPress += (sender, args) =>
            {
                args.Cancel = true;
                ExitProgram();
            };

            // On failure this returns before any service or server starts and outside the try, so
            // the finally cleanup does not run.
            if (!m_Orchestrator.TryInitialize(out var orchestratorInitializationError))
            {
                m_Output.WriteLine(orchestratorInitializationError);
                return ExitCode.OrchestratorInitializationFailed;
            }

            m_PeriodicUpdateService.StartLicenseWatch();
            m_LicenseExpirationNotifierService.Start();
            m_OptOutConfigUpdateScheduler.Start();
            // A package service initialization error is only logged. The run continues and the
            // enforcer's periodic updates still start.
            if (!m_PackageService.TryInitialize(out var error))
            {
                m_Logger.LogError("An error occurred while initializing PACL: " + error);
            }
            m_PackageEnforcer.StartPeriodicUpdates();

            // Makes the rest of the method, including the blocking WaitOne, run as a continuation
            // instead of synchronously inside the caller's call.
            await Task.Yield();

            try
            {
                var pipeName = m_PipeName;
                var notificationPipeName = pipeName + "-notifications";

                // If creating or starting either server throws, the catch returns
                // MultiClientPipeServerStartFailed and the finally disposes whichever servers were
                // assigned.
                m_Server = m_ServerFactory.Create(pipeName, 20);

                m_NotificationServer = m_NotificationServerFactory.Create(notificationPipeName, 20);

                var newFullPipeName = PlatformHelper.GetPipeFullPath(pipeName);

                m_Output.WriteLine("Starting IPC server.");
                // Only request-server connections are counted, so notification-pipe clients do not
                // affect auto shutdown.
                m_Server.PipeConnected += (sender, pipeHandler) => OnClientConnected(sender, pipeHandler);
                m_Server.PipeDisconnected += (sender, pipeHandler) => OnClientDisconnected(sender, pipeHandler);
                m_Server.Start();

                m_NotificationServer.Start();

                m_Output.WriteLine("Waiting for clients to connect on " + newFullPipeName + ", press Ctrl-C to exit.");

                m_Started.Set();

                try
                {
                    //Block the thread while we wait
                    m_ShouldExit.WaitOne(); //Eventually, this will hit a .Set() via requests from the client or via Ctrl+C.
                }
                catch (ThreadInterruptedException)
                {
                }

                // Reached after ExitProgram sets the event or the waiting thread is interrupted.
                // Both count as a normal exit.
                return ExitCode.Success;
            }

            catch (Exception e)
            {
                m_Logger.LogError(e, "An unexpected error has occurred while running the pipe server");
                m_Output.WriteLine(e.Message);
                return ExitCode.MultiClientPipeServerStartFailed;
            }
            finally
            {
                m_Server?.Dispose();
                m_NotificationServer?.Dispose();
                m_Orchestrator.Dispose();
                m_PackageEnforcer.Dispose();
                m_PeriodicUpdateService.Dispose();
                m_ExitTimer.Dispose();
                m_Output.WriteLine("Shut down.");
            }
        }

        void OnClientConnected(object sender, IPipeHandler pipeHandler)
        {
            // Shares the lock with OnClientDisconnected, so a connect that stops the timer cannot
            // interleave with a disconnect that starts it.
            lock (m_ExitTimer)
            {
                Interlocked.Increment(ref m_ConnectionCount);
                // Stop Timer
                StopExitTimer();
            }
        }

        /// <summary>
        /// Used for internal unit tests.
        /// </summary>
        public MultiClientPipeServer Server => m_Server;

        void OnClientDisconnected(object sender, IPipeHandler pipeHandler)
        {
            lock (m_ExitTimer)
            {
                // Only the drop to zero arms the timer. With two clients, the first disconnect
                // leaves 1 and does nothing, and the second leaves 0 and starts it.
                if (Interlocked.Decrement(ref m_ConnectionCount) == 0)
                {
                    var message = TryStartExitTimer() ? "Starting licensing client's exit timer" : "Auto shutdown is disabled";
                    m_Logger.LogInformation("{AutoShutdownMessage}", message);
                }
            }
        }

        /// <summary>
        /// Setting the event again has no further effect. The first Set is what releases the wait
        /// in RunAsync.
        /// </summary>
        public void ExitProgram()
        {
            m_ShouldExit.Set();
        }

        /// <summary>
        /// Starts the exit timer if auto shutdown is enabled.
        /// </summary>
        /// <returns>True if timer is started</returns>
        public bool TryStartExitTimer()
        {
            // Returns false, with no timer armed, when auto shutdown was disabled by option or the
            // configured timeout is negative.
            if (m_DisableAutoShutdown)
            {
                return false;
            }

            var timeout = m_LicensingClientConfiguration.AutoShutdownMs;

            if (timeout < 0)
            {
                m_Logger.LogInformation("{AutoShutdownMs} is a negative value. Disabling auto shutdown", timeout);
                return false;
            }

            // After the negative check this means a zero timeout. The program exits at once
            // instead of arming the timer, because System.Timers.Timer rejects an Interval of
            // zero.
            if (Math.Abs(timeout) < 0.001)
            {
                ExitProgram();
                return true;
            }

            // For example, AutoShutdownMs = 60000 exits one minute after the last client
            // disconnects, unless a new client connects first and the timer is disabled.
            m_ExitTimer.Interval = timeout;
            m_ExitTimer.Enabled = true;
            return true;
        }

        public void StopExitTimer()
        {
            // Disabling cancels the pending elapse, and re-enabling later starts the full interval
            // again.
            m_ExitTimer.Enabled = false;
        }
    }
}
