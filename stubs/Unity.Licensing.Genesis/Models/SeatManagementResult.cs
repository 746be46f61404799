// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
namespace Unity.Licensing.Genesis.Models
{
    /// <summary>
    /// Outcome of activating or deactivating one seat.
    /// </summary>
    public class SeatManagementResult
    {
        public string SeatId { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode <= 299;
    }
}
