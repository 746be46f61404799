/*
 * Details payload usable as TDetails of a Notification; EndDate is a string, not a parsed date.
 */
namespace Unity.Licensing.Ipc.Notifications
{
    public class LicenseExpiredNotificationDetails
    {
        public string EntitlementGroupId { get; set; }
        public string ProductName { get; set; }
        public string Reason { get; set; }
        public string EndDate { get; set; }
    }
}
