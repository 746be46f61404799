/*
 * Details payload usable as TDetails of a Notification: group, product, update type and reason
 * strings.
 */
namespace Unity.Licensing.Ipc.Notifications
{
    public class LicenseUpdateNotificationDetails
    {
        public string EntitlementGroupId { get; set; }
        public string ProductName { get; set; }
        public string UpdateType { get; set; }
        public string Reason { get; set; }
    }
}
