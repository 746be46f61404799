/*
 * Plain data item, not a Message; StartDate and EndDate are strings, not parsed dates, and
 * ActivationsLeft is a 64-bit count.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class Seat
    {
        public string SeatId { get; set; }
        public string SubscriptionName { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public long ActivationsLeft { get; set; }
        public bool IsActivatedOnThisMachine { get; set; }
    }
}
