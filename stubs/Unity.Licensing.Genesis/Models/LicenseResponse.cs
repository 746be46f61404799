// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
namespace Unity.Licensing.Genesis.Models
{
    /// <summary>
    /// Answer to a ULF licence request: the id of the server-side transaction.
    /// </summary>
    public class LicenseResponse
    {
        public string Rx { get; set; }
    }
}
