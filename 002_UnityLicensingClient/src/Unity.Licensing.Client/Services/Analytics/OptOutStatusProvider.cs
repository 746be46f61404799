/*
 * Fetches the user's opt-out status through two Genesis client calls. The first gets the user
 * info, and its ForeignKey feeds the second call, which gets the opt-out status. Only when both
 * calls succeed is the status returned as a successful Result. Each failed call, and any
 * exception, yields a failed Result carrying the value false and a message naming the failing
 * step.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services.Analytics
{
    using Infrastructure = Unity.Licensing.Infrastructure;
    /// <inheritdoc cref="IOptOutStatusProvider"/>
    public class OptOutStatusProvider : IOptOutStatusProvider
    {
        private readonly ILogger<OptOutStatusProvider> m_Logger;
        private readonly Genesis.IGenesisClient m_GenesisClient;

        /// <inheritdoc cref="IOptOutStatusProvider"/>
        public OptOutStatusProvider(ILogger<OptOutStatusProvider> logger, Genesis.IGenesisClient genesisClient)
        {
            m_Logger = logger;
            m_GenesisClient = genesisClient;
        }

        /// <inheritdoc/>
        public async Task<Infrastructure.Result<bool>> GetOptOutStatus()
        {
            m_Logger.LogInformation("Getting OptOut status...");

            try
            {
                // Get the users profile so we can obtain their ForeignKey
                var userInfoResult = await m_GenesisClient.GetUserInfo();
                // The second call needs the ForeignKey from this result, so a failure here stops
                // before it.
                if (!userInfoResult.Success)
                    return Infrastructure.Result.Fail<bool>($"An error occured while getting IRSOptOutStatus. [GetUserInfo] Error: {userInfoResult.Error}", false);
                
                // Next, get the users IRSOptOutStatus
                var irsOptOutStatusResult = await m_GenesisClient.GetIrsOptOutStatus(userInfoResult.Value.ForeignKey);
                if (!irsOptOutStatusResult.Success)  
                    return Infrastructure.Result.Fail<bool>($"An error occured while getting IRSOptOutStatus. [GetIRSOptOutStatus] Error: {irsOptOutStatusResult.Error}", false);

                m_Logger.LogDebug("Received value of IRSOptOutStatus is '{IrsOptOutStatus}'", irsOptOutStatusResult.Value.OptOutStatus);
                // The status value is passed through as-is from the second call.
                return Infrastructure.Result.Ok(irsOptOutStatusResult.Value.OptOutStatus);
            }
            catch (Exception ex)
            {
                // An exception from either call is logged and turned into a failed Result, so
                // callers never see it thrown.
                m_Logger.LogWarning("An unhandled exception occured while getting IRSOptOutStatus. Exception: {Message}", ex.Message);
                return Infrastructure.Result.Fail<bool>($"Exception: {ex.Message}", false);
            }
        }
    }
}
