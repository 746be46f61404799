/*
 * Process exit codes of the licensing client, one per failing command or startup stage, with 0
 * meaning success.
 */
namespace Unity.Licensing.Client
{
    /// <summary>
    /// The process exit codes of the licensing client.
    /// </summary>
    /// <remarks>33 is reserved for command-line parse errors (returned as a literal by MainProgram).</remarks>
    public enum ExitCode
    {
        /// <summary>
        /// Every member has an explicit value from 0 to 36 with no duplicates. The process reports
        /// only the number, so changing a value changes what a script reading the exit code sees.
        /// </summary>
        Success = 0,
        InvalidArguments = 1,
        InvalidCredentials = 2,
        OrgIdMissing = 3,
        PaclDownloadFailed = 4,
        EntitlementContextError = 5,
        ReplicationServiceInitializationFailed = 6,
        OrchestratorInitializationFailed = 7,
        FloatingServiceInitializationFailed = 8,
        PackageServiceInitializationFailed = 9,
        AccessTokenInitializationFailed = 10,
        MultiClientPipeServerStartFailed = 11,
        GenerateLicenseActivationFailed = 12,
        SyncEntitlementsFailed = 13,
        NoValidEntitlementFound = 14,
        UpdateLicenseFailed = 15,
        GetSeatsFailed = 16,
        SeatsUpdateFailed = 17,
        GetEntitlementsFailed = 18,
        AcquireLicenseFailed = 19,
        RenewLeaseFailed = 20,
        ReturnLeaseFailed = 21,
        LicenseBorrowNotSupported = 22,
        LicenseBorrowFailed = 23,
        InvalidUserInput = 24,
        MachineContextNotRegistered = 25,
        UlfActivationFailed = 26,
        UlfUpdateFailed = 27,
        UlfReturnFailed = 28,
        ActivateSessionFailed = 29,
        DestroySessionFailed = 30,
        PaclFileNotFound = 31,
        LicenseBorrowNotAllowed = 32,
        /// <summary>
        /// Numbering resumes at 34 so that no member collides with the literal 33.
        /// </summary>
        InstanceAlreadyRunning = 34,
        InternalError = 35,
        UnknownError = 36,
    }
}
