/*
 * Notification whose Details is an array of LicenseExpiredNotificationDetails.
 */
namespace Unity.Licensing.Ipc.Notifications
{
    public class LicenseExpiredNotification : Notification<LicenseExpiredNotificationDetails[]>
    {
    }
}
