/*
 * Registers the licensing client's services in a Microsoft.Extensions.DependencyInjection
 * collection and picks which set to add from the parsed command-line options. ConfigureServices
 * always adds the shared services first: options, logging, layered JSON configuration, file
 * system, permissions, context provider and analytics. It then returns after adding what a single
 * command executor needs or, when no command flag is set, falls through to ConfigureLicenseServer,
 * which wires the pipe servers, audits and periodic services. Typed HTTP clients get analytics and
 * logging message handlers, and some get a transient-error retry. Several helpers add the same
 * service more than once; a single resolution uses the last descriptor added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Polly;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.CommandExecutors;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Communication.Notifications;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Infrastructure;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Analytics;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.Genesis;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.FileSystem;
using Unity.Licensing.Ipc;
using Unity.Licensing.Logging.Log4Net;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Platform.Permissions;
using Unity.ProxyHelper;
using FileSystem = Unity.Licensing.Platform.FileSystem.FileSystem;
using JsonSerializer = Unity.Licensing.Ipc.JsonSerializer;

namespace Unity.Licensing.Client
{
    public static class DependencyInjection
    {
        /// <summary>
        /// Uses a default ServiceProviderOptions, so scope validation and validate-on-build stay
        /// off. A missing dependency therefore only surfaces when the service that needs it is
        /// first resolved, not when the provider is built.
        /// </summary>
        public static ServiceProvider BuildServiceProviderSafely(this IServiceCollection services)
        {
            var opts = new ServiceProviderOptions();
            return services.BuildServiceProvider(opts);
        }

        /// <summary>
        /// Adds what every mode needs before ConfigureServices adds the mode-specific services.
        /// RunningOptions is built eagerly from the options because AddLogging needs its
        /// file-watcher flag now, before any provider exists. The same instance is then registered
        /// as the IRunningOptions singleton.
        /// </summary>
        internal static IServiceCollection ConfigureSharedServices(this IServiceCollection services, TextWriter consoleOut, Options options)
        {
            IRunningOptions runningOptions = new RunningOptions(options.DisableFileWatcher, options.CloudEnvironment);

            // Registration order inside this chain does not matter for resolution, because factory
            // lambdas run only when a service is first requested. For example,
            // AddContextProvider's factory asks for ClientContextConfiguration, which
            // AddClientConfiguration registers further down the chain.
            return services
                    .AddSingleton(options)
                    .AddSingleton(runningOptions)
                    .AddSingleton<TextWriter>(consoleOut)
                    .AddLogging(options.DebugMode, runningOptions)
                    .AddSingleton<ICredentials, ProxyHelperCredentials>()
                    .AddContextProvider()
                    .AddSingleton<GetCurrentUtcDateTime>(_ => IFileSystem.DefaultGetCurrentUtcDateTime)
                    .AddSingleton<IFileSystem, FileSystem>()
                    .AddSingleton<IPlatformPermissionService, PlatformPermissionService>()
                    .AddPermissionService()
                    .AddSingleton<IRuntimeInfo, RuntimeInfo>()
                    .AddClientConfiguration()
                    .AddCertificateStore()
                    .AddLicensingClientAnalytics()
                    .AddTransient<Program>()
                ;
        }

        /// <summary>
        /// Default mode, used when no command flag is set. It registers PipeServerExecutor as the
        /// IExecutor together with everything the pipe controllers and background services resolve.
        /// AddGenesisLicensingService is reached three times here: directly, through
        /// AddManualLicenseActivationService and through AddLicensePeriodicUpdateService. Each call
        /// adds an equivalent factory, and the last one wins.
        /// </summary>
        public static IServiceCollection ConfigureLicenseServer(this IServiceCollection services, Options opts)
        {
            return services.AddTransient<IExecutor, PipeServerExecutor>()
                .AddServiceConfiguration()
                .AddFloatingLicensingService()
                .AddGenesisClientWithLogging()
                .AddPackageService()
                .AddEntitlementResolverProvider()
                .AddEntitlementAudits()
                .AddReplicationService()
                .AddSingleton<ILicenseLoader, LicenseLoader>()
                .AddSingleton<IReturnEntitlementGroupService, ReturnEntitlementGroupService>()
                .AddGenesisLicensingService()
                .AddLicenseFileCleaner()
                .AddLicensingOrchestrator()
                .AddPackageEnforcer()
                .AddMultiClientPipeServer()
                .AddManualLicenseActivationService()
                .AddNotificationsPipeServer()
                .AddLicensePeriodicUpdateService()
                .AddOptOutConfigPeriodicUpdateService();
        }

        /// <summary>
        /// The flags are tested in a fixed order and the first true one decides the whole
        /// registration. For example, with both ExecuteLicensingCommand and ShowContext set, only
        /// LicensingCommandExecutor is registered and ShowContext is ignored. If no flag is set,
        /// the server services are registered.
        /// </summary>
        public static IServiceCollection ConfigureServices(this IServiceCollection services, Options opts, TextWriter consoleOut)
        {
            services.ConfigureSharedServices(consoleOut, opts);

            // Licensing commands pass addConsoleLogger, so each HTTP exchange with the floating
            // licensing service is also echoed through HttpConsoleHandler.
            if (opts.ExecuteLicensingCommand)
                return services
                    .AddFloatingLicensingService(addConsoleLogger: true)
                    .AddReplicationService()
                    .AddEntitlementResolverProvider()
                    .AddGenesisLicensingService()
                    .AddTransient<IExecutor, LicensingCommandExecutor>();

            if (opts.ExecutePackageCommand)
                return services
                    .AddPackageService(addConsoleLogger: true)
                    .AddTransient<IExecutor, PackageCommandExecutor>();

            if (opts.ShowContext)
                return services
                    .AddServiceConfiguration()
                    .AddTransient<IExecutor, ShowContextCommandExecutor>();

            if (opts.ExecuteGenesisLicensingCommand)
                return services
                    .AddServiceConfiguration()
                    .AddEntitlementResolverProvider()
                    .AddGenesisLicensingService()
                    .AddGenesisClientWithLogging()
                    .AddTransient<IExecutor, GenesisLicensingCommandExecutor>();

            if (opts.ExecuteLicenseActivationCommand)
                return services
                    .AddServiceConfiguration()
                    .AddManualLicenseActivationService()
                    .AddEntitlementResolverProvider()
                    .AddGenesisLicensingService()
                    .AddGenesisClientWithLogging()
                    .AddTransient<IExecutor, ManualLicenseActivationCommandExecutor>();

            if (opts.SyncEntitlements)
                return services
                    .AddFloatingLicensingService(addConsoleLogger: true)
                    .AddReplicationService()
                    .AddTransient<IExecutor, SyncEntitlementsCommandExecutor>();

            // Either entitlement flag selects the same executor; this registration does not tell
            // the two apart.
            if (opts.ShowEntitlements || opts.ShowAllEntitlements)
                return services
                    .AddServiceConfiguration()
                    .AddEntitlementResolverProvider()
                    .AddTransient<IExecutor, ShowEntitlementsCommandExecutor>();

            // No command flag matched, so the process runs as the long-lived license server.
            return services.ConfigureLicenseServer(opts);
        }

        /// <summary>
        /// Must be called on a built provider that has IConfiguration registered, since
        /// GetService's result is used without a check. The key defaults to false when absent. When
        /// it is true, the registered ICredentials instance is assigned to HttpClient.DefaultProxy,
        /// a process-wide static. This affects every HttpClient that uses the default proxy, not
        /// only the ones registered here.
        /// </summary>
        public static void SetHttpClientDefaultProxyCredentials(this IServiceProvider provider)
        {
            if (provider.GetService<IConfiguration>().GetValue("enableProxyAutoconfig", false))
            {
                HttpClient.DefaultProxy.Credentials = provider.GetRequiredService<ICredentials>();
            }
        }

        /// <summary>
        /// The IConfiguration singleton is built lazily on first resolution and needs IFileSystem,
        /// IRunningOptions and an ILoggerFactory to be registered already.
        /// ClientConfigurationLoader is registered both as a singleton and as a typed HTTP client
        /// for IConfigurationLoader; the later typed-client descriptor is the one resolved, with a
        /// 5-second timeout. The analytics handler is added first, so it wraps the logging handler.
        /// </summary>
        public static IServiceCollection AddClientConfiguration(this IServiceCollection services)
        {
            services
                .AddSingleton<IConfiguration>(p => BuildClientConfiguration(p.GetService<IFileSystem>(), p.GetService<IRunningOptions>(), p.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(DependencyInjection).FullName)))
                .AddTransient<LoggingHttpHandler<ClientConfigurationLoader>>()
                .AddTransient<AnalyticHttpHandler<ClientConfigurationLoader>>()
                .AddSingleton<IServicesConfiguration, ServicesConfiguration>()
                .AddSingleton<ClientContextConfiguration>()
                .AddSingleton<IBatchedRemoteAuditServiceConfiguration, BatchedRemoteAuditServiceConfiguration>()
                .AddSingleton<IConfigurationLoader, ClientConfigurationLoader>()
                .AddHttpClient<IConfigurationLoader, ClientConfigurationLoader>(client => { client.Timeout = TimeSpan.FromSeconds(5); })
                .AddHttpMessageHandler<AnalyticHttpHandler<ClientConfigurationLoader>>()
                .AddHttpMessageHandler<LoggingHttpHandler<ClientConfigurationLoader>>();

            return services;
        }

        public static IConfigurationBuilder AddClientConfiguration(this IConfigurationBuilder configurationBuilder, IFileSystem fileSystem, IRunningOptions runningOptions, ILogger logger)
        {
            // Runs before the sources are added, with an empty JSON object as the default content,
            // so the existence check in ShouldReloadConfig for the user file happens after this
            // call.
            fileSystem.EnsureFile(UnityPaths.UserServicesConfigurationFile, "{}");

            if (runningOptions.DisableFileWatcher)
            {
                logger.LogInformation("Auto reload of license and config files on changed event is disabled");
            }

            // Sources added later override earlier ones for the same key. The order is cached
            // remote file for the current environment, then the machine services file, then the
            // user services file, then the in-memory currentEnvironment entry. For example, if the
            // machine and user files both set a key, the user value is used. The cached remote
            // file's reload depends only on the watcher flag and skips the Linux existence check.
            string currentEnvironmentConfigurationFile = UnityPaths.GetCachedRemoteServicesConfigurationFilePath(runningOptions.CurrentEnvironmentInfo.Name);
            var result = configurationBuilder
                .AddJsonFile(currentEnvironmentConfigurationFile, optional: true, reloadOnChange: !runningOptions.DisableFileWatcher)
                .AddJsonFile(UnityPaths.ServicesConfigurationFile, optional: true, reloadOnChange: ShouldReloadConfig(UnityPaths.ServicesConfigurationFile, runningOptions.DisableFileWatcher))
                .AddJsonFile(UnityPaths.UserServicesConfigurationFile, optional: true, reloadOnChange: ShouldReloadConfig(UnityPaths.UserServicesConfigurationFile, runningOptions.DisableFileWatcher))
                .AddInMemoryCollection(new Dictionary<string, string>
                {
                    { "currentEnvironment", runningOptions.CurrentEnvironmentInfo.FullName },
                })
                .SetFileLoadExceptionHandler(context =>
                {
                    // Null-conditional access lets a failure with no exception or inner exception
                    // still produce a message, with those parts left empty.
                    var exceptionMessage = "Exception: " + context.Exception?.Message + ", error:" + context.Exception?.InnerException?.Message;
                    var errMessage = "Loading of config failed, File:" + context.Provider.Source.Path + ", " + exceptionMessage;
                    logger.LogWarning(errMessage);
                    Console.WriteLine(errMessage);
                    LicensingClientAnalytics.SendConfigurationError(context.Provider.Source.Path, exceptionMessage);
                    // Setting Ignore lets Build continue without the failing file instead of
                    // throwing. The remaining sources still load, and the file's keys fall back to
                    // the lower layers.
                    context.Ignore = true;
                });

            // Any non-empty value enables this. The key set here is the one the analytics setup
            // maps to Analytics::IsDisabled.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TestingEnvironment")))
            {
                //this will prevent reading the value of analytics-related keys from config files, but will not override a value set from code
                result.AddInMemoryCollection(new Dictionary<string, string>(
                    new[]
                    {
                        new KeyValuePair<string, string>("licensingDisableAnalytics", "true"),
                    }));
            }

            return result;
        }

        /// <summary>
        /// Adds the analytics and then the logging handler to the Genesis HTTP client, so the
        /// analytics handler is the outer one. Both handler types are registered as transient, as
        /// IHttpClientFactory builds a fresh handler chain per pipeline.
        /// </summary>
        public static IServiceCollection AddGenesisClientWithLogging(this IServiceCollection services)
        {
            services
                .AddTransient<LoggingHttpHandler<GenesisClient>>()
                .AddTransient<AnalyticHttpHandler<GenesisClient>>()
                .AddGenesisClientFromConfig()
                .ConfigureGenesisHttpClient(builder =>
                    builder
                        .AddHttpMessageHandler<AnalyticHttpHandler<GenesisClient>>()
                        .AddHttpMessageHandler<LoggingHttpHandler<GenesisClient>>()
                );

            return services;
        }

        public static IServiceCollection AddCertificateStore(this IServiceCollection services)
        {
            return services.AddSingleton<ILicensePublicKeyCertificateStore, LicensePublicKeyCertificateStore>();
        }

        /// <summary>
        /// Configure analytics
        /// </summary>
        public static IServiceCollection AddLicensingClientAnalytics(this IServiceCollection services)
        {
            // Computed once, when services are registered, from the entry assembly's file version
            // info. It is sent in the common header of every analytics event in this process.
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            // Created once per registration, so every analytics event from the process shares it.
            // It is passed both as a header string and through WithCorrelationId.
            var correlationId = ActivityTraceId.CreateRandom();
            // Precedence is: the user-agent environment variable if it exists at all (?? only
            // checks for null, so an empty value still wins). Otherwise, a fixed build-machine
            // string when the build-machine variable equals "1", ignoring case. Otherwise, the
            // product name from the assembly. For example, with the first variable unset and the
            // second set to "1", the fixed build-machine string is used.
            var userAgent = Environment.GetEnvironmentVariable("UNITY_LICENSING_USER_AGENT") ?? (Environment.GetEnvironmentVariable("UNITY_THISISABUILDMACHINE")?.Equals("1", StringComparison.OrdinalIgnoreCase) ?? false ? "CI.Unity.BuildMachine" : Unity.Licensing.Platform.CommonUtils.GetProductAndVersionFromAssembly().Item1);

            // Setup analytics 
            services.AddAnalytics(
                    (builder, p) => builder
                        .WithSourceName("Licensing.Client")
                        .WithConfiguration(new ConfigurationBuilder()
                            .AddConfigurationToMappedKey(new MappedKeyConfigurationSource(p.GetService<IConfiguration>())
                                .AddMapping("licensingDisableAnalytics", "Analytics::IsDisabled")
                                .AddMapping("optOutAnalyticsCache", "Analytics::OptOut")
                            ).Build()
                        )
                        .WithCommonHeader(new Dictionary<string, string>
                        {
                            { "version", version },
                            { "userAgent", userAgent },
                            { "licensingClientProtocolVersion", IpcConst.Version.ToString() },
                            { "machineId", new MachineIdGenerator(p.GetService<IRuntimeInfo>()).GetMachineId(p.GetService<IContextProvider>()) },
                            { "platform", RuntimeInformation.RuntimeIdentifier },
                            { "environment", p.GetService<IRunningOptions>().CurrentEnvironmentInfo.FullName },
                            { "correlationId", correlationId.ToString() },
                        })
                        .WithCorrelationId(correlationId)
                        .WithBagDataToInclude(new HashSet<string>
                        {
                            "productAgent",
                            "operation",
                            "externalCorrelationId",
                        })
                        .WithOptOutExemptList(new HashSet<string>
                        {
                            "licensing.client.clientStarted.v1",
                            "licensing.client.ipcStartListening.v1",
                            "licensing.client.clientRunning.v1",
                            "licensing.client.ipcConnection.v2",
                            "licensing.client.ipcRequest.v1",
                            "licensing.client.cliCommand.v1",
                            "licensing.client.error.v1",
                            "licensing.client.backgroundTask.v1",
                            "licensing.client.entitlementGroupLoaded.v2",
                            "licensing.client.entitlementGrant.v2",
                        })
                ).AddSingleton<IOptOutStatusProvider>(
                p => new OptOutStatusProvider(
                    p.GetService<ILogger<OptOutStatusProvider>>(),
                    p.GetRequiredService<IGenesisClientFactory>().CreateFromTokenCache()
                )
            );

            // The analytics configuration maps licensingDisableAnalytics and optOutAnalyticsCache
            // from the app IConfiguration onto the analytics keys, so changes in the layered files
            // reach analytics. The opt-out status provider is built from
            // IGenesisClientFactory.CreateFromTokenCache via GetRequiredService. Resolving
            // IOptOutStatusProvider therefore throws unless that factory is registered in the
            // current mode.
            return services;
        }

        /// <summary>
        /// The client timeout is read from LicensingServiceConfiguration each time the factory
        /// configures a client. The transient error policy covers HttpRequestException, 5xx and 408
        /// responses and retries twice, after 100 ms and after 1 s, so one call makes at most three
        /// attempts. The policy handler is added first, so each retry passes through the analytics
        /// and logging handlers again.
        /// </summary>
        public static IServiceCollection AddFloatingLicensingService(this IServiceCollection services, bool addConsoleLogger = false)
        {
            var clientBuilder = services
                .AddSingleton<LicensingServiceConfiguration>()
                .AddTransient<LoggingHttpHandler<FloatingLicensingService>>()
                .AddTransient<AnalyticHttpHandler<FloatingLicensingService>>()
                .AddHttpClient<IFloatingLicensingService, FloatingLicensingService>((serviceProvider, client) =>
                    {
                        client.Timeout = serviceProvider.GetService<LicensingServiceConfiguration>().LicensingServiceTimeout;
                    })
                .AddTransientHttpErrorPolicy(builder => builder.WaitAndRetryAsync(new[]
                {
                    TimeSpan.FromMilliseconds(100),
                    TimeSpan.FromSeconds(1),
                }))
                .AddHttpMessageHandler<AnalyticHttpHandler<FloatingLicensingService>>()
                .AddHttpMessageHandler<LoggingHttpHandler<FloatingLicensingService>>();

            // The console handler is added last, so it is innermost and sees every retry attempt
            // separately. It is registered as transient because the factory creates a fresh
            // handler instance per pipeline.
            if (addConsoleLogger)
            {
                services.AddTransient<HttpConsoleHandler>();
                clientBuilder.AddHttpMessageHandler<HttpConsoleHandler>();
            }

            return services;
        }

        /// <summary>
        /// Uses the same two-step retry and handler order as the floating licensing client but sets
        /// no timeout, so HttpClient's default of 100 seconds applies. It also pulls in the general
        /// service configuration and the packages XML reader with its schema validator.
        /// </summary>
        public static IServiceCollection AddPackageService(this IServiceCollection services, bool addConsoleLogger = false)
        {
            var clientBuilder = services
                .AddServiceConfiguration()
                .AddSingleton<PackageServiceConfiguration>()
                .AddTransient<AnalyticHttpHandler<PackageService>>()
                .AddTransient<LoggingHttpHandler<PackageService>>()
                .AddSingleton<PackagesXmlSchemaValidator>()
                .AddSingleton<IPackagesXmlReader, PackagesXmlReader>()
                .AddHttpClient<IPackageService, PackageService>()
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    //auto-redirection is needed for S3 download
                    AllowAutoRedirect = true,
                })
                .AddTransientHttpErrorPolicy(builder => builder.WaitAndRetryAsync(new[]
                {
                    TimeSpan.FromMilliseconds(100),
                    TimeSpan.FromSeconds(1),
                }))
                .AddHttpMessageHandler<AnalyticHttpHandler<PackageService>>()
                .AddHttpMessageHandler<LoggingHttpHandler<PackageService>>();

            if (addConsoleLogger)
            {
                services.AddTransient<HttpConsoleHandler>();
                clientBuilder.AddHttpMessageHandler<HttpConsoleHandler>();
            }

            return services;
        }

        public static IServiceCollection AddNoopPackageService(this IServiceCollection services)
        {
            return services.AddSingleton<IPackageService, NoopPackageService>();
        }

        /// <summary>
        /// Unlike the floating and package clients, the replication client gets no retry policy and
        /// no explicit timeout.
        /// </summary>
        public static IServiceCollection AddReplicationService(this IServiceCollection services)
        {
            services.AddReplicationServiceClient();

            return services.AddSingleton<ReplicationServiceConfiguration>();
        }

        /// <summary>
        /// Returns the IHttpClientBuilder rather than the collection, so callers can add further
        /// handlers or policies to the replication client.
        /// </summary>
        public static IHttpClientBuilder AddReplicationServiceClient(this IServiceCollection services)
        {
            return services
                .AddTransient<AnalyticHttpHandler<ReplicationService>>()
                .AddTransient<LoggingHttpHandler<ReplicationService>>()
                .AddHttpClient<IReplicationService, ReplicationService>()
                .AddHttpMessageHandler<AnalyticHttpHandler<ReplicationService>>()
                .AddHttpMessageHandler<LoggingHttpHandler<ReplicationService>>();
        }

        /// <summary>
        /// Called from many helpers, so the same descriptors pile up. Both repeats use the same
        /// implementation type, so a single resolution still gets one equivalent singleton.
        /// </summary>
        public static IServiceCollection AddServiceConfiguration(this IServiceCollection services)
        {
            services.AddSingleton<LicensingServiceConfiguration>();
            services.AddSingleton<LicensingClientConfiguration>();
            return services;
        }

        public static IServiceCollection AddLicenseFileCleaner(this IServiceCollection services)
        {
            return services.AddSingleton<InactiveLicenseFileCleaner>();
        }

        public static IServiceCollection AddLicensingOrchestrator(this IServiceCollection services)
        {
            services.AddSingleton<ILicensingOrchestrator, LicensingOrchestrator>();

            return services;
        }

        /// <summary>
        /// GetService returns null for ClientContextConfiguration if AddClientConfiguration was not
        /// registered, and that null is passed on to the factory.
        /// </summary>
        public static IServiceCollection AddContextProvider(this IServiceCollection services)
        {
            services.AddSingleton<IContextProvider>(
                p => ContextProviderFactory.CreateInstance(p.GetRequiredService<ILoggerFactory>(),
                p.GetService<ClientContextConfiguration>())
            );

            return services;
        }

        public static IServiceCollection AddPackageEnforcer(this IServiceCollection services)
        {
            services.AddSingleton<IPackageEnforcer, PackageEnforcer>();

            return services;
        }

        public static IServiceCollection AddNoopPackageEnforcer(this IServiceCollection services)
        {
            services.AddSingleton<IPackageEnforcer, NoopPackageEnforcer>();

            return services;
        }

        /// <summary>
        /// LicenseFilesMapper is transient, so each consumer gets its own instance; the validator
        /// and provider are shared singletons.
        /// </summary>
        public static IServiceCollection AddEntitlementResolverProvider(this IServiceCollection services)
        {
            services.AddTransient<LicenseFilesMapper>();
            services.AddSingleton<IContextValidator, ContextValidator>();
            services.AddSingleton<IEntitlementResolverProvider, EntitlementResolverProvider>();

            return services;
        }

        /// <summary>
        /// The client is chosen in order: an access token wins, then a username with a password,
        /// then the token cache. For example, a username with a null password falls through to the
        /// token cache. ActivatorUtilities fills GenesisLicensingService's remaining constructor
        /// parameters from the provider and uses genesisClient for the matching one. Options must
        /// be registered, as it is dereferenced unchecked.
        /// </summary>
        public static IServiceCollection AddGenesisLicensingService(this IServiceCollection services)
        {
            return services.AddSingleton<IGenesisLicensingService>(p =>
            {
                var options = p.GetService<Options>();

                IGenesisClient genesisClient = null;
                var clientFactory = p.GetService<IGenesisClientFactory>();
                if (options.AccessToken != null)
                {
                    genesisClient = clientFactory.CreateFromToken(options.AccessToken);
                }
                else if (options.Username != null && options.Password != null)
                {
                    genesisClient = clientFactory.CreateFromLogin(options.Username, options.Password);
                }
                else
                {
                    genesisClient = clientFactory.CreateFromTokenCache();
                }

                // These services need use dependency injection
                return ActivatorUtilities.CreateInstance<GenesisLicensingService>(p, genesisClient);
            });
        }

        /// <summary>
        /// In modes that call this after ConfigureSharedServices, this IRuntimeInfo registration
        /// comes last. A single resolution then returns the PlatformHelper.RuntimeInfo instance
        /// rather than the RuntimeInfo type registered by the shared services.
        /// IPlatformPermissionService is re-added with the same implementation.
        /// </summary>
        public static IServiceCollection AddManualLicenseActivationService(this IServiceCollection services)
        {
            services.AddGenesisLicensingService();
            services.AddSingleton<IXmlLicenseActivationRequestGenerator, XmlLicenseActivationRequestGenerator>();
            services.AddSingleton<ILicenseActivationRequestWriter, XmlLicenseActivationRequestWriter>();
            services.AddSingleton<IRuntimeInfo>(PlatformHelper.RuntimeInfo);
            services.AddSingleton<IPlatformPermissionService, PlatformPermissionService>();
            services.AddSingleton<IStreamWriterFactory, XmlWriter>();
            services.AddSingleton<IManualLicenseActivationService, ManualLicenseActivationService>();
            return services;
        }

        /// <summary>
        /// ControllerMapper is scoped, and the provider captured by its factory is the scope that
        /// created it. So every controller built for a message receives scoped services from that
        /// same scope. pipeContext is passed only to controllers whose constructors take it;
        /// ActivatorUtilities matches it by type.
        /// </summary>
        public static IServiceCollection AddMultiClientPipeServer(this IServiceCollection services)
        {
            services
                .AddScoped<IControllerMapper, ControllerMapper>(provider => new ControllerMapper((messageType, pipeContext) =>
                {
                    // Matching is exact and case-sensitive on the message type name. Each
                    // versioned name, such as UpdateLicenseRequestV2, maps to its own controller.
                    // An unrecognised type yields null, which the mapper's consumer has to handle.
                    return messageType switch
                    {
                        "BorrowLicenseRequest" => ActivatorUtilities.CreateInstance<BorrowLicenseController>(provider),
                        "HandshakeRequest" => ActivatorUtilities.CreateInstance<HandshakeController>(provider, pipeContext),
                        "EntitlementsRequest" => ActivatorUtilities.CreateInstance<EntitlementsController>(provider, pipeContext),
                        "AccessTokenRequest" => ActivatorUtilities.CreateInstance<AccessTokenController>(provider),
                        "GetSeatsRequest" => ActivatorUtilities.CreateInstance<GetSeatsController>(provider),
                        "ActivationManagementRequest" => ActivatorUtilities.CreateInstance<ActivationManagementController>(provider),
                        "ULFActivationRequest" => ActivatorUtilities.CreateInstance<ULFActivationController>(provider),
                        "UpdateLicenseRequest" => ActivatorUtilities.CreateInstance<UpdateLicenseController>(provider, pipeContext),
                        "UpdateLicenseRequestV2" => ActivatorUtilities.CreateInstance<UpdateLicenseControllerV2>(provider, pipeContext),
                        "ReturnLicenseRequest" => ActivatorUtilities.CreateInstance<ReturnLicenseController>(provider, pipeContext),
                        "ReturnBorrowRequest" => ActivatorUtilities.CreateInstance<ReturnBorrowController>(provider, pipeContext),
                        "ManualLicenseActivationRequest" => ActivatorUtilities.CreateInstance<ManualLicenseActivationController>(provider),
                        "AlfGenerationRequest" => ActivatorUtilities.CreateInstance<AlfGenerationController>(provider),
                        "EntitlementDetailsRequest" => ActivatorUtilities.CreateInstance<EntitlementDetailsController>(provider, pipeContext),
                        "ReturnEntitlementGroupRequest" => ActivatorUtilities.CreateInstance<ReturnEntitlementGroupController>(provider),
                        "ReturnEntitlementGroupRequestV2" => ActivatorUtilities.CreateInstance<ReturnEntitlementGroupControllerV2>(provider),
                        "EntitlementGroupsDetailsRequest" => ActivatorUtilities.CreateInstance<EntitlementGroupsDetailsController>(provider),
                        "LicenseImportRequest" => ActivatorUtilities.CreateInstance<LicenseImportController>(provider),
                        "SerialNumberValidationRequest" => ActivatorUtilities.CreateInstance<SerialValidationController>(provider),
                        "FeatureStatusRequest" => ActivatorUtilities.CreateInstance<FeatureStatusController>(provider),
                        _ => null,
                    };
                }))
                .AddTransient<ISerializer, JsonSerializer>()
                .AddSingleton<ScopedPipeHandlerFactory<ApiPipeHandler>>()
                .AddSingleton<IMultiClientPipeServerFactory<MultiClientPipeServer>, MultiClientPipeServerFactory>();

            // The serializer is transient, while the handler factory and the server factory are
            // singletons shared for the process lifetime.
            return services;
        }

        /// <summary>
        /// The notification hub is one process-wide singleton, so every notifications pipe server
        /// built by this factory shares it.
        /// </summary>
        public static IServiceCollection AddNotificationsPipeServer(this IServiceCollection services)
        {
            return services.AddSingleton<INotificationHub, NotificationHub>()
                    .AddSingleton<ScopedPipeHandlerFactory<NotificationsPipeHandler>>()
                    .AddSingleton<IMultiClientPipeServerFactory<NotificationsPipeServer>, NotificationsPipeServerFactory>()
                ;
        }

        /// <summary>
        /// Building immediately means the JSON files are read, and the load-failure handler may
        /// fire, at the moment IConfiguration is first resolved.
        /// </summary>
        private static IConfigurationRoot BuildClientConfiguration(IFileSystem fileSystem, IRunningOptions runningOptions, ILogger logger)
        {
            return new ConfigurationBuilder()
                .AddClientConfiguration(fileSystem, runningOptions, logger)
                .Build();
        }

        /// <summary>
        /// Passes only the file-watcher flag on, so logging setup does not depend on the rest of
        /// the running options.
        /// </summary>
        public static IServiceCollection AddLogging(this IServiceCollection services, bool debugMode, IRunningOptions runningOptions)
            => services.AddLogging(debugMode, runningOptions.DisableFileWatcher);

        public static IServiceCollection AddLogging(this IServiceCollection services, bool debugMode, bool disableFileWatcher)
        {
            return services.AddLogging(
                logging =>
                {
                    // Removes the default providers, so output goes only to the log4net targets
                    // added below.
                    logging.ClearProviders();
                    // The rolling file is always written; the colored console target is added only
                    // in debug mode.
                    logging.AddLog4Net(
                        log4Net =>
                        {
                            log4Net.WithRollingFile(Logging.LogFilePath, "%utcdate{yyyy-MM-dd HH:mm:ss.fff} - [%6property{pid}] - [%6thread] - %-5level - [%logger] %message%newline", 10, 5);
                            if (debugMode)
                            {
                                log4Net.WithColoredConsole("%d{HH:mm:ss.fff} %-5level [%logger] %message%newline");
                            }
                        }
                    );

                    // With the watcher disabled, the machine-wide rules file is read once with no
                    // reload. Otherwise the user rules file is used and reloaded when it changes.
                    var loggingRulesFilePath = disableFileWatcher ? UnityPaths.LogConfigurationFile : UnityPaths.UserLogConfigurationFile;
                    logging.AddConfiguration(new ConfigurationBuilder()
                        .AddJsonFile(loggingRulesFilePath, optional: true, reloadOnChange: !disableFileWatcher)
                        .SetFileLoadExceptionHandler(context =>
                        {
                            // A broken rules file is skipped rather than failing startup, leaving
                            // only the code-level minimum level and filters in force.
                            context.Ignore = true;
                            Console.WriteLine($"An error occured while reading the logging rules file ({loggingRulesFilePath}): {context.Exception}");
                        })
                        .Build());

                    // Debug mode lowers the minimum to Trace; otherwise Information and above is
                    // logged.
                    logging.SetMinimumLevel( debugMode ? LogLevel.Trace : LogLevel.Information);

                    if(!debugMode)
                    {
                        // Outside debug mode, HttpClient category logs below Warning are dropped,
                        // so per-request information from the HTTP client factory does not fill
                        // the log.
                        logging.AddFilter("System.Net.Http.HttpClient", LogLevel.Warning);
                    }
                }
            );
        }

        /// <summary>
        /// BatchAuditPublisher is registered as a singleton and then as a typed HTTP client; the
        /// typed-client descriptor comes last and is the one resolved. Only the logging handler is
        /// attached to that client.
        /// </summary>
        public static IServiceCollection AddEntitlementAudits(this IServiceCollection services)
        {
            services.AddSingleton<BatchedRemoteAuditService>();
            services.AddSingleton<BatchedRemoteAuditService.BatchAuditPublisher>();
            services.AddTransient<LoggingHttpHandler<BatchedRemoteAuditService.BatchAuditPublisher>>();
            services.AddHttpClient<BatchedRemoteAuditService.BatchAuditPublisher>()
                .AddHttpMessageHandler<LoggingHttpHandler<BatchedRemoteAuditService.BatchAuditPublisher>>();

            return services.AddSingleton<IAuditService>(serviceProvider =>
            {
                // Built directly from IServicesConfiguration instead of resolving the registered
                // IBatchedRemoteAuditServiceConfiguration, so this is a separate instance used
                // only for the validity check.
                var auditServicesConfiguration = new BatchedRemoteAuditServiceConfiguration(serviceProvider.GetService<IServicesConfiguration>());
                // Uses its own log4net repository and file, so audit lines stay out of the main
                // client log.
                var loggerAuditService = new LoggerAuditService(new Log4NetProviderBuilder(Logging.AuditRepositoryName)
                        .WithRollingFile(Logging.AuditFilePath,
                            "%utcdate{yyyy-MM-dd HH:mm:ss.fff} %message%newline", 10, 5)
                        .ToLoggerFactory()
                        .CreateLogger<LoggerAuditService>()
                );

                // Without a valid remote configuration, auditing is file-only and
                // BatchedRemoteAuditService is never resolved.
                if (!auditServicesConfiguration.IsValid)
                {
                    return loggerAuditService;
                }

                var compositeAuditServiceLogger = serviceProvider.GetService<ILogger<CompositeAuditService>>();
                var batchedAuditService = serviceProvider.GetService<BatchedRemoteAuditService>();
                var auditServices = new IAuditService[] { loggerAuditService, batchedAuditService };
                // With a valid configuration, each audit goes to both the local file service and
                // the batched remote service, in that array order.
                return new CompositeAuditService(compositeAuditServiceLogger, auditServices);
            });
        }

        /// <summary>
        /// The permission helper is created once through the factory and shared as a singleton by
        /// PermissionService.
        /// </summary>
        public static IServiceCollection AddPermissionService(this IServiceCollection services)
        {
            return services.AddSingleton<IPermissionHelperFactory, PermissionHelperFactory>()
                .AddSingleton<IPermissionHelper>(p => p.GetService<IPermissionHelperFactory>().Create())
                .AddSingleton<IPermissionService>(p => new PermissionService(
                    p.GetService<IFileSystem>(),
                    p.GetService<IPermissionHelper>(),
                    p.GetService<ILogger<PermissionService>>()
                ));
        }

        /// <summary>
        /// Re-adds the service configuration, entitlement resolver and Genesis licensing service,
        /// so this helper works even if the caller has not already registered them.
        /// </summary>
        public static IServiceCollection AddLicensePeriodicUpdateService(this IServiceCollection services)
        {
            return services.AddServiceConfiguration()
                .AddEntitlementResolverProvider()
                .AddGenesisLicensingService()
                .AddSingleton<ILicenseOfflineValidityEndingPeriodicNotifierService, LicenseOfflineValidityEndingPeriodicNotifierService>()
                .AddSingleton<ILicensePeriodicUpdateService, LicensePeriodicUpdateService>();
        }

        /// <summary>
        /// The updater targets the same user services file that AddClientConfiguration layers last
        /// among the JSON sources. When that file's reload is enabled, changes made to it are
        /// picked up by IConfiguration.
        /// </summary>
        public static IServiceCollection AddOptOutConfigPeriodicUpdateService(this IServiceCollection services)
        {
            return services.AddSingleton<IOptOutConfigPeriodicUpdateService>(serviceProvider =>
                new OptOutConfigPeriodicUpdateService(
                    serviceProvider.GetService<ILogger<OptOutConfigPeriodicUpdateService>>(),
                    serviceProvider.GetService<IOptOutStatusProvider>(),
                    new JsonConfigFileUpdater(UnityPaths.UserServicesConfigurationFile, serviceProvider.GetService<IFileSystem>())));
        }

        /// <summary>
        /// Returns false when reloading is disabled, and on Linux when the file is missing;
        /// otherwise true. For example, on Linux with the watcher enabled and the machine services
        /// file absent, the result is false, so a file created later is not seen until the
        /// configuration is rebuilt.
        /// </summary>
        private static bool ShouldReloadConfig(string configurationFilePath, bool disableReload = false)
        {
            if (disableReload) return false;

            // On Linux, watching a configuration file that does not exist yet is not supported
            if (PlatformHelper.RuntimeInfo.IsLinux && !File.Exists(configurationFilePath)) return false;

            return true;
        }
    }
}
