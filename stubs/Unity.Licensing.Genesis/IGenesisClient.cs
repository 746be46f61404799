// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
using System.IO;
using System.Threading.Tasks;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Calls of the Genesis cloud service, made for one signed-in user.
    /// </summary>
    public interface IGenesisClient
    {
        Task<Result<UserInfo>> GetUserInfo();
        Task<Result<UserIRSOptStatus>> GetIrsOptOutStatus(string userId);
        Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request);
        Task<ResultWithCode<Stream>> UpdateLicenses(UpdateLicenseRequest request);
        Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request);
        Task<ResultWithCode<LicenseResponse>> SendLicenseData(Stream license, LicenseCommand command, string txId);
        Task<ResultWithCode<UlfLicenseTransactionResponse>> BeginUlfLicenseTransaction(UlfLicenseTransactionRequest request, string txId);
        Task<ResultWithCode<Stream>> GetUlfLicense(Stream license, LicenseCommand command, string txId, string rxId);
    }
}
