/*
 * Declares the client's cloud licensing calls: activation and seat management, entitlement licence
 * refresh, and the ULF licence cycle of activate, update and return. It also covers ALF generation
 * and serial validation. The asynchronous calls return a result with a code, while GenerateAlf is
 * synchronous and returns a stream result.
 */
using System.IO;
using System.Threading.Tasks;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Licensing;

/// <summary>
/// Licensing operations done with Unity's cloud services (Genesis): seats, entitlement licenses and ULF licenses.
/// </summary>
public interface IGenesisLicensingService
{
    Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request);

    Task<ResultWithCode<string>> UpdateEntitlementLicenseFile();

    Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request);

    Result<Stream> GenerateAlf(string unityVersion = "2017.2.0");

    Task<ResultWithCode<string>> ActivateUlfLicense(string serial = null, string unityVersion = "2017.2.0");

    Task<ResultWithCode<string>> UpdateUlfLicense();

    Task<ResultWithCode<string>> ReturnUlfLicense();

    Task<ResultWithCode> ValidateSerialNumber(string serial, string unityVersion = "2017.2.0");
}
