/*
 * Declares the command line options the parser binds into and groups them into command families
 * through four computed flags. Args is not an option; Main fills it with the raw arguments after
 * parsing. Boolean switches default to false, and the string and nullable options are null when
 * absent, so a null check tells whether one was given.
 */
using System.Collections.Generic;
using System;
using CommandLine;

namespace Unity.Licensing.Client
{
    public class Options
    {
        /// <summary>
        /// These values equal the option names of syncEntitlements, activate-all, deactivate-all,
        /// activate-ulf, update-ulf and return-ulf, so each pair must be changed together.
        /// </summary>
        public const string SyncEntitlementsArgument = "syncEntitlements";
        public const string ActivateAllArgument = "activate-all";
        public const string DeactivateAllArgument = "deactivate-all";
        public const string ActivateUlfArgument = "activate-ulf";
        public const string UpdateUlfArgument = "update-ulf";
        public const string ReturnUlfArgument = "return-ulf";

        /// <summary>
        /// Starts as an empty array rather than null, so reading it before Main assigns the raw
        /// arguments does not fail.
        /// </summary>
        public IEnumerable<string> Args { get; set; } = Array.Empty<string>();

        [Option("debug", Default = false, HelpText = "Enable debug logging (in file and console)")]
        public bool DebugMode { get; set; }

        [Option("disable-file-watcher", Default = false, HelpText = "Disable license and config files reload on change event")]
        public bool DisableFileWatcher { get; set; }

        /// <summary>
        /// The three show options and syncEntitlements are not part of any of the four command
        /// flags at the end of the class.
        /// </summary>
        [Option("showContext", Default = false, HelpText = "Display all context values used to describe the identity of the current user (and exit).")]
        public bool ShowContext { get; set; }

        [Option("showEntitlements", Default = false, HelpText = "List all entitlements granted to the current user and their properties (and exit).")]
        public bool ShowEntitlements { get; set; }

        [Option("showAllEntitlements", Default = false, HelpText = "List all entitlements known on this machine and their properties, regardless of whether they are granted to the current user (and exit).")]
        public bool ShowAllEntitlements { get; set; }

        /// <summary>
        /// Has no help text or default; as an IEnumerable it can take several values.
        /// </summary>
        [Option("license")]
        public IEnumerable<string> LicenseFiles { get; set; }

        [Option("syncEntitlements", Default = false, HelpText = "Perform entitlement replication from server (and exit).")]
        public bool SyncEntitlements { get; set; }

        // This parameter starts the client in server mode with the given name.
        private string m_NamedPipe;

        /// <summary>
        /// Reading this never gives null: an unset value is replaced by the default pipe name on
        /// first read and kept from then on. Being init-only, it is set only during object
        /// initialisation.
        /// </summary>
        [Option("namedPipe", HelpText = "Listen for entitlement requests on the given named pipe.")]
        public string NamedPipe
        {
            get => m_NamedPipe ??= MultiClientPipeServer.DefaultPipeName;
            init => m_NamedPipe = value;
        }

        /// <summary>
        /// Hidden options are left out of the generated help screen but are still accepted. This
        /// one counts toward ExecuteGenesisLicensingCommand.
        /// </summary>
        [Option("get-access-token", Default = false, Hidden = true, HelpText = "Get access token from Genesis. Must be used with --username, --password, and --cloudEnvironment")]
        public bool GetAccessToken { get; set; }

        /// <summary>
        /// The only short name in the class, so -c and --cloudEnvironment set the same value.
        /// </summary>
        [Option('c', "cloudEnvironment", Hidden = true, HelpText = "Set environment used as a url suffix for remote calls.")]
        public string CloudEnvironment { get; set; }

        /// <summary>
        /// Nullable so that absence (null) differs from any day count. Any given value, even 0,
        /// makes ExecuteLicensingCommand true.
        /// </summary>
        [Option("borrow-license", Hidden = true, Default = null, HelpText = "Acquire or renew a borrow license lease for the specified number of days.")]
        public int? BorrowLicense { get; set; }

        [Option("acquire-floating", Default = false, HelpText = "Acquire floating license lease.")]
        public bool AcquireLicense { get; set; }

        /// <summary>
        /// Any non-null token, even an empty string, counts as a request in
        /// ExecuteLicensingCommand. The same holds for return-floating and return-borrow.
        /// </summary>
        [Option("renew-floating", Default = null, HelpText = "Renew floating license lease with the given token.")]
        public string RenewLease { get; set; }

        [Option("return-floating", Default = null, HelpText = "Return floating license lease with the given token.")]
        public string ReturnLease { get; set; }

        [Option("return-borrow", Hidden = true, Default = null, HelpText = "Return a borrowed license before the expiration date.")]
        public string ReturnBorrow { get; set; }

        [Option("showRemoteEntitlements", Default = false, HelpText = "Show available entitlements from remote (cloud or licensing server.")]
        public bool ShowRemoteEntitlements { get; set; }

        [Option("activateSession", Default = false, HelpText = "Activate a licensing session for a given organization of the user.")]
        public bool ActivateSession { get; set; }

        [Option("destroySession", Default = false, HelpText = "Destroy the license session associated to the given guid.")]
        public bool DestroySession { get; set; }

        /// <summary>
        /// SessionId and Organization are not part of any command flag; they only supply data to
        /// other commands.
        /// </summary>
        [Option("sessionId", Default = null, HelpText = "A license session id.")]
        public string SessionId { get; set; }

        [Option("organization", Default = null, HelpText = "The user's organization.")]
        public string Organization { get; set; }

        /// <summary>
        /// MainProgram masks the value after --accessToken as ****** when it logs the arguments.
        /// </summary>
        [Option("accessToken", Default = null, HelpText = "Optional access token used to request license server API. If token is not provided, accessToken file from Hub will be used instead.")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Unlike the password, the user name is written to the log as given.
        /// </summary>
        [Option("username", Default = null, HelpText = "Optional user name used to request license server API. Must be used with --password")]
        public string Username { get; set; }

        /// <summary>
        /// MainProgram masks the value after --password as ****** when it logs the arguments.
        /// </summary>
        [Option("password", Default = null, HelpText = "Optional password used to request license server API. Must be used with --username")]
        public string Password { get; set; }

        [Option("activate-all", Default = false, HelpText = "Activate all subscriptions assigned to the user on the current machine. Must be used with --accessToken or --username and --password.")]
        public bool ActivateAll { get; set; }

        /// <summary>
        /// Not part of any command flag; it only changes how activate-all behaves.
        /// </summary>
        [Option("include-personal", Default = false, HelpText = "Fallback to Personal Edition if no seats are assigned to the user with --activate-all.")]
        public bool IncludePersonal { get; set; }

        [Option("deactivate-all", Default = false, HelpText = "Deactivate all subscriptions assigned to the user on the current machine. Must be used with --accessToken or --username and --password.")]
        public bool DeactivateAll { get; set; }

        /// <summary>
        /// Not part of any command flag; it changes how the client runs rather than selecting a
        /// command.
        /// </summary>
        [Option("disable-auto-shutdown", Default = false, HelpText = "Disable licensing client's auto shutdown. Default value is false.")]
        public bool DisableAutoShutdown { get; set; }

        [Option("packages-download-acl", Default = false, HelpText = "Download list of packages access control list.")]
        public bool PackagesDownloadACL { get; set; }

        [Option("packages-show-acl", Default = false, HelpText = "Show list of packages access control list.")]
        public bool PackagesShowACL { get; set; }

        [Option("generate-activation-request", Default = false, HelpText = "Generate license activation request file.")]
        public bool GenerateActivationFile { get; set; }

        /// <summary>
        /// The activation folder, product name, product version and file path options are not part
        /// of any flag; they only qualify the two activation request commands.
        /// </summary>
        [Option("activation-folder-path", Default = null, HelpText = "Folder path to generate license activation request file in.")]
        public string ActivationFolderPath { get; set; }

        [Option("activation-product-name", Default = null, HelpText = "Product name for license activation request.")]
        public string ActivationProductName { get; set; }

        [Option("activation-product-version", Default = null, HelpText = "Product version for license activation request.")]
        public string ActivationProductVersion { get; set; }

        [Option("generate-alf-request", Default = false, HelpText = "Generate license request for offline/manual activation of the Unity_lic.ulf (use  with --activation-product-name and --activation-file-path)")]
        public bool GenerateAlfFile { get; set; }

        [Option("activation-file-path", Default = null, HelpText = "File path to generate license activation request file in.")]
        public string ActivationFilePath { get; set; }

        [Option("update-license", Default = false, HelpText = "Update Unity license file on the current machine. Must be used with --accessToken or --username and --password.")]
        public bool UpdateLicense { get; set; }

        [Option("show-seats", Default = false, HelpText = "List all subscriptions that are assigned to the current user. This command must be used with --accessToken or --username and --password. " +
                                                             "Optionally, --organization can be used with this command to filter the results for a given organization. The output will indicate whether the subscription is already activated on the current machine or not.")]
        public bool ShowSeats { get; set; }

        [Option("activate-ulf", Default = false, HelpText = "Acquire Unity ULF license file. Add --serial parameter to activate a PRO license")]
        public bool ActivateUlf { get; set; }

        /// <summary>
        /// Not part of any flag; it only qualifies activate-ulf.
        /// </summary>
        [Option("serial", Default = null, HelpText = "The serial number to activate a PRO ULF license file")]
        public string Serial { get; set; }

        [Option("update-ulf", Default = false, HelpText = "Update Unity ULF license file")]
        public bool UpdateUlf { get; set; }

        [Option("return-ulf", Default = false, HelpText = "Return Unity ULF license file")]
        public bool ReturnUlf { get; set; }
        
        /// <summary>
        /// True when any session, lease or borrow command is requested; the nullable options count
        /// as soon as they are non-null. For example, --return-floating abc alone sets ReturnLease
        /// to abc and makes this true.
        /// </summary>
        public bool ExecuteLicensingCommand => DestroySession || ActivateSession || ShowRemoteEntitlements ||
            BorrowLicense != null || RenewLease != null || ReturnLease != null || ReturnBorrow != null || AcquireLicense;

        /// <summary>
        /// Covers the account-based commands: license update, bulk activation and deactivation,
        /// seat listing, the three ULF commands and access token retrieval.
        /// </summary>
        public bool ExecuteGenesisLicensingCommand => UpdateLicense || ActivateAll || DeactivateAll || ShowSeats || ActivateUlf || UpdateUlf || ReturnUlf || GetAccessToken;

        /// <summary>
        /// These four flags are computed independently, so one command line can make several of
        /// them true at once.
        /// </summary>
        public bool ExecutePackageCommand => PackagesDownloadACL || PackagesShowACL;

        public bool ExecuteLicenseActivationCommand => GenerateActivationFile || GenerateAlfFile;
    }
}
