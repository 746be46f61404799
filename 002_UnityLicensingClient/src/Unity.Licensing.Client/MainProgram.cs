/*
 * Process entry point. It parses the command line, builds the dependency injection container, logs
 * the arguments, and runs the resolved Program, returning its result as the exit code. Parse
 * problems, context-provider failures and any other exception each map to their own exit code and
 * are written to the console.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using CommandLine;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client
{
    class MainProgram
    {
        static async Task<int> Main(string[] args)
        {
            // Starts as a null logger so the catch blocks can log even when a failure happens
            // before the container exists.
            ILogger<Program> logger = NullLogger<Program>.Instance;
            try
            {
                var parsedOptions = Parser.Default.ParseArguments<Options>(args);
                if(parsedOptions is NotParsed<Options> errors)
                {
                    // The parser reports help and version requests as errors, but they are normal
                    // exits, so 0 is returned.
                    if(errors.Errors.All(err => err is VersionRequestedError || err is HelpRequestedError))
                    {
                        return 0;
                    }

                    Console.WriteLine($"One or more errors occurred while parsing the command line arguments ({string.Join(" ", args)}): {string.Join(", ", errors.Errors)}");
                    return 33;
                }

                if (parsedOptions is not Parsed<Options> parsed )
                {
                    return (int)ExitCode.InternalError;
                }

                var options = parsed.Value;
                // Stores the raw arguments on the options object before it is passed to
                // ConfigureServices.
                options.Args = args;

                var output = Console.Out;

                var services = new ServiceCollection();
                DependencyInjection.ConfigureServices(services, options, output);
                
                // await using disposes the provider asynchronously once RunAsync has finished.
                await using var serviceProvider = DependencyInjection.BuildServiceProviderSafely(services);
                DependencyInjection.SetHttpClientDefaultProxyCredentials(serviceProvider);
                var program = serviceProvider.GetRequiredService<Program>();
                // Falls back to the null logger when no logger is registered.
                logger = serviceProvider.GetService<ILogger<Program>>() ?? logger;
                LogCommandLineArgs(logger, args);
                return (int) await program.RunAsync();
            }
            catch(ContextProviderException ex)
            {
                Console.WriteLine(ex.Message);
                logger.LogError(ex, "Exception caught while creating context provider");
                return (int)ExitCode.EntitlementContextError;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An unexpected error has occured: {ex}");
                logger.LogError(ex, "An unexpected error has occured");
                return (int)ExitCode.InternalError;
            }
        }

        static void LogCommandLineArgs(ILogger<Program> logger, string[] args)
        {
            // Replaces the argument that follows --password or --accessToken. For --username u
            // --password p, the fold builds " --username u --password ******".
            var argsLog = args.Aggregate(string.Empty, (log, arg) => log + (log.EndsWith("--password") || log.EndsWith("--accessToken") ? " ******" : $" {arg}"), result => $"Command line arguments: {result}");
            logger.LogInformation(argsLog);
        }
    }
}
