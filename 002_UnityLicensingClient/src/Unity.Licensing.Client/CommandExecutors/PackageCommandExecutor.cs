/*
 * Runs the package access control list commands of the command-line client. RunAsync picks an
 * action from the options, wraps it in an analytics span, and records the action's exit code,
 * success and error on that span. DownloadAcl initializes the package service and prints the
 * licensed package IDs of the remote list. ShowAcl prints the bundled list, then the local list
 * read from the user's licenses/packages folder. Disposing the executor disposes the package
 * service.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.FileSystem;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.CommandExecutors
{
    internal class PackageCommandExecutor : IExecutor, IDisposable
    {
        private readonly Options m_Options;
        private readonly TextWriter m_Output;
        private readonly IPackageService m_PackageService;

        public PackageCommandExecutor(
            Options opts, 
            TextWriter output,
            IPackageService packageService)
        {
            m_Options = opts;
            m_Output = output;
            m_PackageService = packageService;
        }

        public async Task<ExitCode> RunAsync()
        {
            var (activityName, action) = GetAction(m_Options);

            // Both values are null only when no package option is set. No span is created in that
            // case.
            if (activityName == null && action == null)
                return ExitCode.InvalidArguments;

            using (var activity = LicensingClientAnalytics.ClientCliCommandSpan(activityName!))
            {
                var result = await action!();
                // The ExitCode carried by the Result is recorded on the span and returned as the
                // command's result, even when the Result is a failure.
                activity.SetExitCode((int)result.Value);
                activity.SetIsSuccess(result.Success);
                activity.SetReason(result.Error);

                return result.Value;
            }
        }

        (string?, Func<Task<Result<ExitCode>>>?) GetAction(Options options)
        {
            // ShowACL is tested first, so if both options are set only the show command runs.
            if (options.PackagesShowACL)
            {
                return ("PackagesShowACL", ShowAcl);
            }

            if (options.PackagesDownloadACL)
            {
                return ("PackagesDownloadACL", DownloadAcl);
            }

            return (null, null);
        }
        
        async Task PrintPackageList(EntitlementResolver.Package.Xml.Schema.PackageAccessControlList remotePackageAccessControlList)
        {
            foreach (var package in remotePackageAccessControlList.LicensedPackages)
            {
                await m_Output.WriteLineAsync(package.Id).ConfigureAwait(false);
            }
        }
        
        async Task<bool> VerifyPackageServiceInitialization()
        {
            // The error text from TryInitialize is written to the output so that the user sees why
            // setup failed.
            if (!m_PackageService.TryInitialize(out var error))
            {
                await m_Output.WriteLineAsync(error);
                return false;
            }
            
            return true;
        }
        
        async Task<Result<ExitCode>> DownloadAcl()
        {
            if (!await VerifyPackageServiceInitialization())
            {
                return Result.Fail<ExitCode>("Package service not initialized.", ExitCode.PackageServiceInitializationFailed);
            }
            
            // The remote list is requested with isCustomer set to true. A null list is treated as
            // a failure: it prints a message and maps to PaclDownloadFailed.
            var remotePackageAccessControlList = await m_PackageService.FindRemotePackageAccessControlList(CancellationToken.None, isCustomer: true).ConfigureAwait(false);
            if (remotePackageAccessControlList != null)
            {
                await PrintPackageList(remotePackageAccessControlList).ConfigureAwait(false);
                return Result.Ok(ExitCode.Success);
            }
            
            await m_Output.WriteLineAsync("An error occurred while downloading PACL file.").ConfigureAwait(false);
            return Result.Fail<ExitCode>("An error occurred while downloading PACL file.", ExitCode.PaclDownloadFailed);
        }

        async Task<Result<ExitCode>> ShowAcl()
        {
            // The local list is expected at licenses/packages/packageAccessControlList.xml under
            // UnityPaths.UnityUserDirectory.
            var baseLocation = Path.Combine(UnityPaths.UnityUserDirectory, "licenses", "packages"); 
            var paclFile = Path.Combine(baseLocation, "packageAccessControlList.xml");
            
            await m_Output.WriteLineAsync("LicensedPackages in bundled package access control list:").ConfigureAwait(false);
            // A null bundled list prints only the heading with no IDs, and it does not fail the
            // command.
            var bundledPackageAccessControlList = m_PackageService.GetBundledPackageAccessControlList();
            if (bundledPackageAccessControlList != null)
            {
                await PrintPackageList(bundledPackageAccessControlList).ConfigureAwait(false);
            }

            await m_Output.WriteLineAsync("LicensedPackages in local package access control list:").ConfigureAwait(false);
            // A missing local file fails with PaclFileNotFound after the bundled list has already
            // been printed. A file that exists but yields a null list still returns Success.
            if (!File.Exists(paclFile))
            {
                await m_Output.WriteLineAsync("Local PACL file not found: " + paclFile).ConfigureAwait(false);
                return Result.Fail<ExitCode>("Local PACL file not found", ExitCode.PaclFileNotFound);
            }
            var localPackageAccessControlList = m_PackageService.GetLocalPackageAccessControlList();
            if (localPackageAccessControlList != null)
            {
                await PrintPackageList(localPackageAccessControlList).ConfigureAwait(false);
            }

            return Result.Ok(ExitCode.Success);
        }

        public void Dispose()
        {
            m_PackageService?.Dispose();
        }
    }
}
