// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
namespace Unity.Licensing.Genesis.Models
{
    /// <summary>
    /// A seat the user may activate; the dates are ISO 8601 texts.
    /// </summary>
    public class Seat
    {
        public string SeatId { get; set; }
        public string SubscriptionName { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public long ActivationsLeft { get; set; }
    }
}
