/*
 * Runs the process at the top level. The constructor stores the injected options, output,
 * configuration, analytics service and executor, then logs the cloud environment, client version
 * and OS. Run blocks on RunAsync. RunAsync opens an analytics span covering the whole process and
 * sends a start event with the arguments and configuration, then hands control to the executor and
 * returns its exit code. Its finally block records that code on the span, disposes the span and
 * shuts analytics down, whether the executor returned or threw.
 */
using CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Platform;
using Unity.Licensing.Logging.Log4Net;

namespace Unity.Licensing.Client
{
    internal class Program
    {
        private readonly Options m_Options;
        private readonly TextWriter m_Output;
        private readonly ILogger<Program> m_Logger;
        private readonly IRunningOptions m_RunningOptions;
        private readonly IServicesConfiguration m_ServicesConfig;
        private readonly LicensingServiceConfiguration m_LicensingConfig;
        /// <summary>
        /// Optional and may be null, so both uses below go through the null-conditional operator.
        /// </summary>
        private readonly AnalyticService m_AnalyticService;
        private readonly IExecutor m_Executor;

        void LogOSVersion()
        {
            m_Logger.LogInformation("Current OS: " + PlatformHelper.RuntimeInfo.OSVersion);
        }

        void LogClientVersion()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            // Only the first informational version attribute is logged. The as-cast yields null
            // instead of throwing, and the check below covers that.
            var informationalAttributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false) as System.Reflection.AssemblyInformationalVersionAttribute[];
            var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            if (informationalAttributes is not null && informationalAttributes.Length > 0)
            {
                var versionTag = "Client product version: " + informationalAttributes[0].InformationalVersion;
                m_Logger.LogInformation(versionTag);
            }

            // Each of the three version lines is skipped when its value is missing, so a run may
            // log fewer than three.
            var version = assembly.GetName()?.Version;
            if (version is not null)
            {
                m_Logger.LogInformation(
                    $"Client assembly version: {version}");
            }

            if (fileInfo.FileVersion is not null)
            {
                m_Logger.LogInformation($"File version: {fileInfo.FileVersion} ({assembly.Location})");
            }
        }

        public IExecutor Executor => m_Executor;

        public Program(
            Options opts, TextWriter consoleOut,
            ILogger<Program> logger,
            IRunningOptions runningOptions,
            IServicesConfiguration servicesConfig,
            LicensingServiceConfiguration licensingServiceConfig,
            IExecutor executor,
            AnalyticService analyticService = null)
        {
            m_Options = opts;
            m_Output = consoleOut;
            m_Logger = logger;
            m_RunningOptions = runningOptions;
            m_ServicesConfig = servicesConfig;
            m_LicensingConfig = licensingServiceConfig;
            m_AnalyticService = analyticService;
            m_Executor = executor;

            // Logging happens in the constructor, so these lines appear once per instance, before
            // Run is called.
            m_Logger.LogInformation("cloudEnvironment: " + runningOptions.CurrentEnvironmentInfo.FullName);
            LogClientVersion();
            LogOSVersion();
            if (opts.DebugMode)
            {
                m_Logger.LogTrace("Debug mode enabled");
            }
        }

        public ExitCode Run()
        {
            // Synchronous entry point that blocks the calling thread until RunAsync completes and
            // returns its exit code.
            return RunAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public virtual async System.Threading.Tasks.Task<ExitCode> RunAsync()
        {
            // The span covers the whole run, and its CorrelationId is logged so log lines can be
            // matched with analytics events.
            using var clientRunningSpan = LicensingClientAnalytics.ClientProcessSpanStart();

            m_Logger.LogInformation("Analytics CorrelationId: " + clientRunningSpan.CorrelationId);
            // Starts as UnknownError so that a throw anywhere before or inside the executor leaves
            // that code for the span and the final return.
            var exitCode = ExitCode.UnknownError;
            try
            {
                // Turns off HttpClient activity propagation before any requests are made. This is
                // a process-wide AppContext switch.
                AppContext.SetSwitch("System.Net.Http.EnableActivityPropagation", false);

                // log client start
                LicensingClientAnalytics.SendClientStartEvent(m_Options.Args, m_ServicesConfig.GetConfigs());

                m_AnalyticService?.ForceFlush().ConfigureAwait(false);

                // A configured licensing service base URL is treated as a closed network. Here it
                // only adds a log line.
                if (m_LicensingConfig.LicensingServiceBaseUrl is not null)
                {
                    m_Logger.LogInformation("Closed network detected.");
                }

                exitCode = await m_Executor.RunAsync();
                return exitCode;
            }
            catch (Exception ex)
            {
                // Only the exception message is reported. Execution then falls through to the
                // final return with UnknownError.
                LicensingClientAnalytics.SendTopApplicationError(ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the span always carries the final code. For
                // example, a throw from the executor leaves UnknownError on it.
                clientRunningSpan.SetExitCode((int)exitCode);
                clientRunningSpan.Dispose();
                m_AnalyticService?.ShutDown();
            }

            return exitCode;
        }
    }
}
