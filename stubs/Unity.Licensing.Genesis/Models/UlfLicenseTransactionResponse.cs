// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
namespace Unity.Licensing.Genesis.Models
{
    public class UlfLicenseTransactionResponse
    {
        public ResponseTransaction Transaction { get; set; }
    }
}
