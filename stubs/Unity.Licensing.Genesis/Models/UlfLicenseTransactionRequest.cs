// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
namespace Unity.Licensing.Genesis.Models
{
    /// <summary>
    /// Starts a ULF activation for a Personal licence or for a Pro licence with its serial.
    /// </summary>
    public class UlfLicenseTransactionRequest
    {
        public string LicenseType { get; set; }
        public string SerialNumber { get; set; }

        public static UlfLicenseTransactionRequest ForPersonalLicense()
        {
            return new UlfLicenseTransactionRequest { LicenseType = "personal" };
        }

        public static UlfLicenseTransactionRequest ForProLicense(string serial)
        {
            return new UlfLicenseTransactionRequest { LicenseType = "pro", SerialNumber = serial };
        }
    }
}
