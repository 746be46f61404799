/*
 * Borrows a license lease for a requested number of days through the licensing orchestrator. Day
 * counts below 1 are rejected with 400 before the orchestrator is called. Otherwise the
 * orchestrator's result code is passed through, with its error text on failure or a message naming
 * the day count on success.
 */
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class BorrowLicenseController : Controller<BorrowLicenseRequest>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;

        public BorrowLicenseController(ILicensingOrchestrator orchestrator)
        {
            m_Orchestrator = orchestrator;
        }

        public override Response HandleRequest(BorrowLicenseRequest licenseRequest)
        {
            if (licenseRequest.Days < 1)
            {
                return new BorrowLicenseResponse
                {
                    ResponseCode = 400,
                    ResponseStatus = $"Cannot borrow license for {licenseRequest.Days} days. Must be a valid number over 0."
                };
            }

            // The asynchronous borrow call is waited on synchronously because HandleRequest must
            // return a Response directly.
            var leaseResult = m_Orchestrator.BorrowLicenseLease(licenseRequest.Days, null)
                .ConfigureAwait(false).GetAwaiter().GetResult();

            if (!leaseResult.Success)
            {
                return new BorrowLicenseResponse
                {
                    ResponseCode = leaseResult.Code,
                    ResponseStatus = leaseResult.Error
                };
            }

            return new BorrowLicenseResponse
            {
                ResponseCode = leaseResult.Code,
                ResponseStatus = $"Successfully borrowed license for {licenseRequest.Days} days"
            };
        }
    }
}
